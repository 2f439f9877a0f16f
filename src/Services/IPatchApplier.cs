using System;
using System.Threading.Tasks;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services;

/// <summary>
/// Interface for applying patches
/// </summary>
public interface IPatchApplier
{
    /// <summary>
    /// The returned bool reports whether the patch was applied.
    /// </summary>
    Task<bool> ApplyPatchAsync(DownloadItem patchItem, LauncherConfig config, IProgress<long>? progress = null);
}
