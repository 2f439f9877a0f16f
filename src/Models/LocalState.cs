/*
 * A JSON-serializable record pairing a manifest with an optional ETag and a DateTime stamp.
 */
using System;
using System.Text.Json.Serialization;

namespace Dubbing_Studio.Models;

public class LocalState
{
    [JsonPropertyName("manifest")]
    public Manifest Manifest { get; set; } = new();
    
    [JsonPropertyName("etag")]
    public string? ETag { get; set; }
    
    [JsonPropertyName("appliedAtUtc")]
    public DateTime AppliedAtUtc { get; set; }
}
