/*
 * Maps one file record of the manifest JSON: its relative path, full size and SHA-256, plus
 * optional compression and patch fields.
 */
using System.Text.Json.Serialization;

namespace Dubbing_Studio.Models
{
    public class FileEntry
    {
        [JsonPropertyName("path")]
        public string Path { get; set; } = string.Empty;
        
        [JsonPropertyName("size")]
        public long Size { get; set; }
        
        /// <summary>
        /// Compared case-insensitively with the uppercase hex digest computed locally.
        /// </summary>
        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = string.Empty;
        
        [JsonPropertyName("url")]
        public string? Url { get; set; }
        
        [JsonPropertyName("compressed")]
        public bool? Compressed { get; set; }
        
        [JsonPropertyName("compression")]
        public string? Compression { get; set; }
        
        [JsonPropertyName("compressedSize")]
        public long? CompressedSize { get; set; }
        
        /// <summary>
        /// The planner offers a patch only when PatchFrom, PatchUrl, PatchSha256 and PatchSize are
        /// all present. PatchFrom is compared with the installed version the patch must start from.
        /// </summary>
        [JsonPropertyName("patchFrom")]
        public string? PatchFrom { get; set; }
        
        [JsonPropertyName("patchUrl")]
        public string? PatchUrl { get; set; }
        
        [JsonPropertyName("patchSha256")]
        public string? PatchSha256 { get; set; }
        
        [JsonPropertyName("patchSize")]
        public long? PatchSize { get; set; }
        
        [JsonPropertyName("patchCompression")]
        public string? PatchCompression { get; set; }
    }
}
