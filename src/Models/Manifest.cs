/*
 * A JSON manifest holding a version string, a file list and a signature. The defaults are empty
 * rather than null when keys are absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dubbing_Studio.Models;

public class Manifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;
    
    [JsonPropertyName("files")]
    public List<FileEntry> Files { get; set; } = new();
    
    [JsonPropertyName("signature")]
    public string Signature { get; set; } = string.Empty;
}
