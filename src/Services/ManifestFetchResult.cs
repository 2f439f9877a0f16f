/*
 * Carries a manifest fetch outcome: a not-modified flag, the manifest, and its ETag.
 */
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services
{
    public class ManifestFetchResult
    {
        public bool IsNotModified { get; set; }
        public Manifest? Manifest { get; set; }
        public string? ETag { get; set; }
    }
}
