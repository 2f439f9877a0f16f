/*
 * Local storage contract covering load and save of LauncherConfig and LocalState, directory setup,
 * pruning of old packages down to a count, path lookups, and temp-file cleanup.
 */
using System.Threading.Tasks;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services;

public interface ILocalStore
{
    Task<LauncherConfig> LoadConfigAsync();
    Task SaveConfigAsync(LauncherConfig config);
    Task<LocalState> LoadLocalStateAsync();
    Task SaveLocalStateAsync(LocalState state);
    Task EnsureDirectoriesAsync();
    Task CleanupOldPackagesAsync(int keepCount);
    string GetAppPath();
    string GetPackagesPath(string version);
    string GetStagingPath();
    void CleanupTempFiles();
}
