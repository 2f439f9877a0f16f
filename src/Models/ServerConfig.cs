/*
 * Settings read from JSON, where every scalar is nullable so an absent key can be told apart from
 * a set value. YankedVersions instead defaults to an empty list. IConfigProvider.MergeConfigs
 * combines these settings with a LauncherConfig.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dubbing_Studio.Models;

public class ServerConfig
{
    [JsonPropertyName("minLauncherVersion")]
    public string? MinLauncherVersion { get; set; }
    
    [JsonPropertyName("recommendedChannel")]
    public string? RecommendedChannel { get; set; }
    
    [JsonPropertyName("downloadMode")]
    public string? DownloadMode { get; set; }
    
    [JsonPropertyName("yankedVersions")]
    public List<string> YankedVersions { get; set; } = new();
    
    [JsonPropertyName("forceUpgrade")]
    public bool? ForceUpgrade { get; set; }
    
    [JsonPropertyName("releaseNotesUrl")]
    public string? ReleaseNotesUrl { get; set; }
    
    [JsonPropertyName("baseUrl")]
    public string? BaseUrl { get; set; }
}
