/*
 * Launcher settings that serialize with System.Text.Json under camelCase names. The property
 * initializers supply defaults whenever a key is missing from the JSON. Retry settings are nested
 * under "retry" as their own object.
 */
using System.Text.Json.Serialization;

namespace Dubbing_Studio.Models;

public class LauncherConfig
{
    [JsonPropertyName("channel")]
    public string Channel { get; set; } = "stable";
    
    [JsonPropertyName("platform")]
    public string Platform { get; set; } = "auto";
    
    [JsonPropertyName("downloadMode")]
    public string DownloadMode { get; set; } = "media";
    
    [JsonPropertyName("maxParallelDownloads")]
    public int MaxParallelDownloads { get; set; } = 4;
    
    [JsonPropertyName("connectionTimeoutSec")]
    public int ConnectionTimeoutSec { get; set; } = 15;
    
    [JsonPropertyName("readWriteTimeoutSec")]
    public int ReadWriteTimeoutSec { get; set; } = 120;
    
    /// <summary>
    /// The initializer covers a missing "retry" key. An explicit "retry": null in the JSON still
    /// sets this property to null.
    /// </summary>
    [JsonPropertyName("retry")]
    public RetryConfig Retry { get; set; } = new RetryConfig();
    
    [JsonPropertyName("keepPackages")]
    public int KeepPackages { get; set; } = 2;
    
    [JsonPropertyName("language")]
    public string Language { get; set; } = "en-US";
    
    [JsonPropertyName("patchThresholdPercent")]
    public int PatchThresholdPercent { get; set; } = 60;
}

public class RetryConfig
{
    [JsonPropertyName("maxRetries")]
    public int MaxRetries { get; set; } = 8;
    
    [JsonPropertyName("baseDelayMs")]
    public int BaseDelayMs { get; set; } = 800;
    
    [JsonPropertyName("maxDelayMs")]
    public int MaxDelayMs { get; set; } = 12000;
}
