using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Dubbing_Studio.Services
{
    /// <summary>
    /// Creates, removes and inspects directory links; on Windows it shells out to cmd.exe (mklink,
    /// rmdir, dir), on other platforms it uses symbolic link APIs.
    /// </summary>
    public class JunctionManager : IJunctionManager
    {
        private readonly ILogger _logger;

        public JunctionManager(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Creates a junction point at the specified path pointing to the target path.
        /// </summary>
        /// <param name="junctionPath">Path where the junction should be created</param>
        /// <param name="targetPath">Target path that the junction will point to</param>
        public async Task CreateJunctionAsync(string junctionPath, string targetPath)
        {
            try
            {
                // Remove existing junction if it exists
                if (Directory.Exists(junctionPath))
                {
                    // Directory.Exists is true for an existing link as well as a real folder, so
                    // whatever sits at the path is removed first; mklink fails if the path already
                    // exists.
                    await DeleteJunctionAsync(junctionPath);
                }

                _logger.LogInfo($"Creating junction: {junctionPath} -> {targetPath}");

                // Create the junction using mklink command
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Both paths are quoted into a cmd.exe command line, so a quote or percent
                    // sign would break out of the quoting or trigger variable expansion; rejecting
                    // them keeps the arguments literal.
                    EnsureShellSafePath(junctionPath);
                    EnsureShellSafePath(targetPath);

                    using var process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = "cmd.exe",
                            Arguments = $"/c mklink /J \"{junctionPath}\" \"{targetPath}\"",
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true
                        }
                    };

                    process.Start();
                    // Output is redirected but only read after exit, so a child writing more than
                    // the pipe buffer could block before exiting; mklink and rmdir write little.
                    await process.WaitForExitAsync();

                    if (process.ExitCode != 0)
                    {
                        // Only stderr is read, and only on failure, so the exception carries the
                        // cmd.exe error text.
                        var error = await process.StandardError.ReadToEndAsync();
                        throw new InvalidOperationException($"Failed to create junction: {error}");
                    }
                }
                else
                {
                    // For non-Windows platforms, use symbolic links
                    Directory.CreateSymbolicLink(junctionPath, targetPath);
                }

                _logger.LogInfo($"Successfully created junction: {junctionPath} -> {targetPath}");
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to create junction {junctionPath} -> {targetPath}: {ex.Message}");
                // Logged here and rethrown, so callers still see the original exception.
                throw;
            }
        }

        /// <summary>
        /// Deletes a junction point at the specified path.
        /// </summary>
        /// <param name="junctionPath">Path of the junction to delete</param>
        public async Task DeleteJunctionAsync(string junctionPath)
        {
            try
            {
                if (!Directory.Exists(junctionPath))
                {
                    // A missing path counts as already deleted, which lets CreateJunctionAsync
                    // call this without checking first.
                    return; // Nothing to delete
                }

                _logger.LogInfo($"Deleting junction: {junctionPath}");

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // rmdir without /s removes only the link entry, not the target's contents; a
                    // non-empty real folder here makes rmdir fail instead of wiping it.
                    EnsureShellSafePath(junctionPath);

                    using var process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = "cmd.exe",
                            Arguments = $"/c rmdir \"{junctionPath}\"",
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true
                        }
                    };

                    process.Start();
                    await process.WaitForExitAsync();

                    if (process.ExitCode != 0)
                    {
                        var error = await process.StandardError.ReadToEndAsync();
                        throw new InvalidOperationException($"Failed to delete junction: {error}");
                    }
                }
                else
                {
                    // For non-Windows platforms, just delete the symbolic link
                    Directory.Delete(junctionPath);
                }

                _logger.LogInfo($"Successfully deleted junction: {junctionPath}");
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to delete junction {junctionPath}: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Checks if a path is a junction point.
        /// </summary>
        /// <param name="path">Path to check</param>
        /// <returns>True if the path is a junction, false otherwise</returns>
        public bool IsJunction(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    return false;
                }

                // On Windows any reparse point counts, so symbolic directory links also return
                // true, not only junctions.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Check if it's a reparse point (junction)
                    var dirInfo = new DirectoryInfo(path);
                    return (dirInfo.Attributes & FileAttributes.ReparsePoint) != 0;
                }
                else
                {
                    // For non-Windows platforms, check if it's a symbolic link
                    var target = Directory.ResolveLinkTarget(path, true);
                    return target != null;
                }
            }
            catch
            {
                // Any access or I/O error is reported as "not a junction" rather than thrown.
                return false;
            }
        }

        /// <summary>
        /// Gets the target path of a junction point.
        /// </summary>
        /// <param name="junctionPath">Path of the junction</param>
        /// <returns>Target path or null if not a junction</returns>
        public string? GetJunctionTarget(string junctionPath)
        {
            try
            {
                if (!IsJunction(junctionPath))
                {
                    return null;
                }

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Checked before the path goes onto the cmd.exe line, as in
                    // CreateJunctionAsync.
                    EnsureShellSafePath(junctionPath);

                    // Use dir command to get junction target: listing the parent folder shows the
                    // junction itself as "<JUNCTION>     name [target]"
                    var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(junctionPath));
                    var marker = $" {Path.GetFileName(fullPath)} [";
                    using var process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = "cmd.exe",
                            Arguments = $"/c dir /AL \"{Path.GetDirectoryName(fullPath)}\"",
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true
                        }
                    };

                    process.Start();
                    // The output is read before waiting, so a long listing cannot fill the pipe and
                    // block dir. Synchronous, unlike the async methods above, so this blocks the
                    // calling thread until dir finishes.
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    if (process.ExitCode == 0)
                    {
                        // Parse output to find target path
                        // This is a simplified implementation
                        var lines = output.Split('\n');
                        foreach (var line in lines)
                        {
                            if (line.Contains("<JUNCTION>") && line.Contains(marker))
                            {
                                // Takes the text between the name and the closing bracket as the
                                // target; if no line carries the marker the method falls through
                                // to null.
                                var parts = line.Split(new[] { marker }, StringSplitOptions.None);
                                if (parts.Length > 1)
                                {
                                    return parts[1].Trim().TrimEnd(']');
                                }
                            }
                        }
                    }
                }
                else
                {
                    // For non-Windows platforms, resolve the symbolic link
                    return Directory.ResolveLinkTarget(junctionPath, true)?.FullName;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Null passes unchecked; only the quote and percent characters are rejected.
        /// </summary>
        private static void EnsureShellSafePath(string path)
        {
            if (path != null && path.IndexOfAny(new[] { '"', '%' }) >= 0)
            {
                throw new ArgumentException($"Path contains characters that are not allowed: {path}");
            }
        }
    }
}
