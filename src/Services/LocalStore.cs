using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services
{
    /// <summary>
    /// Owns the launcher's on-disk layout under "Dubbing Studio Files" next to the executable: app,
    /// packages, state, keys and staging.
    /// </summary>
    public class LocalStore : ILocalStore
    {
        private readonly ILogger _logger;
        private readonly string _baseDirectory;
        private readonly string _configPath;
        private readonly string _localStatePath;

        public LocalStore(ILogger logger)
        {
            _logger = logger;
            _baseDirectory = Path.Combine(AppContext.BaseDirectory, "Dubbing Studio Files");
            _configPath = Path.Combine(_baseDirectory, "state", "config.json");
            _localStatePath = Path.Combine(_baseDirectory, "state", "local.manifest");
        }

        /// <summary>
        /// Missing, unreadable or malformed config never throws; any of these yields a fresh
        /// default LauncherConfig.
        /// </summary>
        public async Task<LauncherConfig> LoadConfigAsync()
        {
            try
            {
                if (File.Exists(_configPath))
                {
                    var json = await File.ReadAllTextAsync(_configPath);
                    var config = JsonSerializer.Deserialize<LauncherConfig>(json);
                    if (config != null)
                    {
                        _logger.LogInfo("Loaded launcher config from file");
                        return config;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to load config: {ex.Message}");
            }

            _logger.LogInfo("Using default launcher config");
            return new LauncherConfig();
        }

        public async Task SaveConfigAsync(LauncherConfig config)
        {
            try
            {
                await EnsureDirectoriesAsync();
                    // Directories are created before writing, since WriteFileAtomicallyAsync
                    // assumes the state folder exists.
                    var json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });

                await WriteFileAtomicallyAsync(_configPath, json);
                _logger.LogInfo("Saved launcher config");
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to save config: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Returns null rather than throwing when the file is absent or unreadable, so callers
        /// treat both as "nothing installed".
        /// </summary>
        public async Task<LocalState?> LoadLocalStateAsync()
        {
            try
            {
                if (File.Exists(_localStatePath))
                {
                    var json = await File.ReadAllTextAsync(_localStatePath);
                    var state = JsonSerializer.Deserialize<LocalState>(json);
                    if (state != null)
                    {
                        // Assumes a deserialized state has a non-null Manifest; a null Manifest
                        // throws here and falls into the catch, returning null.
                        _logger.LogInfo($"Loaded local state: version {state.Manifest.Version}, ETag {state.ETag}");
                        return state;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to load local state: {ex.Message}");
            }

            _logger.LogInfo("No local state found");
            return null;
        }

        public async Task SaveLocalStateAsync(LocalState state)
        {
            try
            {
                await EnsureDirectoriesAsync();
                    var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });

                await WriteFileAtomicallyAsync(_localStatePath, json);
                _logger.LogInfo($"Saved local state: version {state.Manifest.Version}, ETag {state.ETag}");
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to save local state: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Synchronous despite the Task return; Directory.CreateDirectory is a no-op for an
        /// existing folder.
        /// </summary>
        public async Task EnsureDirectoriesAsync()
        {
            var directories = new[]
            {
                Path.Combine(_baseDirectory, "app"),
                Path.Combine(_baseDirectory, "packages"),
                Path.Combine(_baseDirectory, "state"),
                Path.Combine(_baseDirectory, "keys")
            };

            foreach (var dir in directories)
            {
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                    _logger.LogDebug($"Created directory: {dir}");
                }
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Keeps the first keepCount folders in descending version order; names that are not
        /// versions sort last.
        /// </summary>
        public async Task CleanupOldPackagesAsync(int keepCount)
        {
            try
            {
                var packagesDir = Path.Combine(_baseDirectory, "packages");
                if (!Directory.Exists(packagesDir))
                    return;

                var packageDirs = Directory.GetDirectories(packagesDir)
                    .Select(d => new DirectoryInfo(d))
                    .OrderByDescending(d => Version.TryParse(d.Name.Split('+')[0], out var v) ? v : new Version()) // Sort by version (newest first)
                    .ToList();

                // Keep the newest packages, delete the rest
                var toDelete = packageDirs.Skip(keepCount).ToList();
                foreach (var dir in toDelete)
                {
                    // A folder that fails to delete is logged and skipped so the remaining ones
                    // are still tried.
                    try
                    {
                        Directory.Delete(dir.FullName, true);
                        _logger.LogInfo($"Deleted old package: {dir.Name}");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning($"Failed to delete old package {dir.Name}: {ex.Message}");
                    }
                }

                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to cleanup old packages: {ex.Message}");
            }
        }

        public string GetAppPath() => Path.Combine(_baseDirectory, "app");
        public string GetPackagesPath(string version) => Path.Combine(_baseDirectory, "packages", version, "app");

        /// <summary>
        /// Creates only the staging base; the GUID subfolder returned is not created, so each
        /// caller gets a fresh, non-clashing path to create.
        /// </summary>
        public string GetStagingPath()
        {
            // Return a unique staging path for this operation
            var stagingBaseDir = Path.Combine(_baseDirectory, "staging");
            if (!Directory.Exists(stagingBaseDir))
            {
                Directory.CreateDirectory(stagingBaseDir);
                _logger.LogDebug($"Created staging directory: {stagingBaseDir}");
            }

            return Path.Combine(stagingBaseDir, Guid.NewGuid().ToString());
        }

        /// <summary>
        /// Best-effort: every failure is written to the console and swallowed, and the app is never
        /// failed by cleanup.
        /// </summary>
        public void CleanupTempFiles()
        {
            try
            {
                var stagingBaseDir = Path.Combine(_baseDirectory, "staging");

                // Clean up old staging directories
                if (Directory.Exists(stagingBaseDir))
                {
                    // Deletes every staging folder, so this must not run while another operation
                    // is still using its staging path.
                    var stagingDirs = Directory.GetDirectories(stagingBaseDir);
                    foreach (var stagingDir in stagingDirs)
                    {
                        try
                        {
                            Directory.Delete(stagingDir, true);
                        }
                        catch (Exception ex)
                        {
                            // Log but continue cleanup
                            Console.WriteLine($"Failed to delete staging directory {stagingDir}: {ex.Message}");
                        }
                    }

                    // Remove the staging base directory if it's empty
                    try
                    {
                        // The base is removed only if everything inside it was deleted.
                        if (Directory.GetDirectories(stagingBaseDir).Length == 0 && 
                            Directory.GetFiles(stagingBaseDir).Length == 0)
                        {
                            Directory.Delete(stagingBaseDir);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Failed to delete empty staging directory: {ex.Message}");
                    }
                }

                // Clean up any leftover .partial files from old downloads
                var packagesDir = Path.Combine(_baseDirectory, "packages");
                if (Directory.Exists(packagesDir))
                {
                    var partialFiles = Directory.GetFiles(packagesDir, "*.partial", SearchOption.AllDirectories);
                    foreach (var partialFile in partialFiles)
                    {
                        try
                        {
                            File.Delete(partialFile);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Failed to delete partial file {partialFile}: {ex.Message}");
                        }
                    }
                }

                // Also clean up any .tmp files that might be left over
                var allTmpFiles = Directory.GetFiles(_baseDirectory, "*.tmp", SearchOption.AllDirectories);
                foreach (var tmpFile in allTmpFiles)
                {
                    try
                    {
                        File.Delete(tmpFile);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Failed to delete tmp file {tmpFile}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Log but don't throw - this is cleanup, shouldn't fail the app
                Console.WriteLine($"Error during cleanup: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes to a sibling .tmp file then renames over the target, so a crash mid-write leaves
        /// the old file intact instead of a truncated one.
        /// </summary>
        private async Task WriteFileAtomicallyAsync(string filePath, string content)
        {
            var tempPath = filePath + ".tmp";
            await File.WriteAllTextAsync(tempPath, content, Encoding.UTF8);
            File.Move(tempPath, filePath, true); // Overwrite if exists
        }
    }
}
