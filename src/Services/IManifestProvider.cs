/*
 * Contract for fetching a manifest, passing the previous ETag, which may be null.
 */
using System;
using System.Threading.Tasks;

namespace Dubbing_Studio.Services;

public interface IManifestProvider
{
    Task<ManifestFetchResult> FetchManifestAsync(string? etag, Models.LauncherConfig config, Action<string>? progressCallback = null);
}
