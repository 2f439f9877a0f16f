/*
 * Contract for checking whether paths lie under OneDrive roots and for handling a base directory
 * found there.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dubbing_Studio.Services;

public interface IOneDriveGuard
{
    bool IsPathInOneDrive(string path);
    List<string> TryGetOneDriveRoots();
    Task<bool> CheckAndHandleAsync(string baseDir);
}
