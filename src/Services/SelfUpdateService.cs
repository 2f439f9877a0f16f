/*
 * Compares the server's minimum launcher version with this assembly's version and, only when the
 * minimum is higher, downloads the platform's launcher, swaps it in under the same file name and
 * starts it with this process's arguments. The running file is touched only after the download is
 * complete on disk. The movedAside flag tells RestoreLauncher whether the rename had already
 * happened when an exception reached the catch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services
{
    /// <summary>
    /// Replaces the running launcher when the server requires a newer one. Windows lets a running
    /// executable be renamed but not overwritten, so the old file is moved aside to ".old" and
    /// deleted by the next run.
    /// </summary>
    public class SelfUpdateService : ISelfUpdateService
    {
        private const string ExeName = "Dubbing Studio.exe";

        private readonly ILogger _logger;
        private readonly ILocalStore _localStore;
        private readonly IConfigProvider _configProvider;
        private readonly IHttpClient _httpClient;
        private readonly IPlatformDetector _platformDetector;
        private readonly string _baseUrl;

        public SelfUpdateService(ILogger logger, ILocalStore localStore, IConfigProvider configProvider, IHttpClient httpClient, IPlatformDetector platformDetector)
        {
            _logger = logger;
            _localStore = localStore;
            _configProvider = configProvider;
            _httpClient = httpClient;
            _platformDetector = platformDetector;
            // Read once here, so setting DS_LAUNCHER_BASE_URL later does not change this instance;
            // without the variable a built-in address is used.
            _baseUrl = Environment.GetEnvironmentVariable("DS_LAUNCHER_BASE_URL") ?? "https://updates.example";
        }

        /// <summary>
        /// True means the new launcher was started and this process should exit; every failure is
        /// logged and returns false so the run goes on with the current launcher.
        /// </summary>
        public async Task<bool> CheckAndUpdateAsync()
        {
            var exePath = Path.Combine(AppContext.BaseDirectory, ExeName);
            var oldPath = exePath + ".old";
            var newPath = exePath + ".new";
            var movedAside = false;

            try
            {
                // This runs before any version check, so even a run that skips the update clears
                // the old file. If the delete throws, the catch returns false and no check is
                // made.
                if (File.Exists(oldPath))
                {
                    File.Delete(oldPath);
                    _logger.LogInfo($"Deleted launcher left by the previous update: {oldPath}");
                }

                var config = await _localStore.LoadConfigAsync();
                var serverConfig = await _configProvider.FetchServerConfigAsync(config);
                if (string.IsNullOrEmpty(serverConfig?.MinLauncherVersion))
                {
                    _logger.LogInfo("No minimum launcher version from server, self-update skipped");
                    return false;
                }

                var currentVersion = typeof(SelfUpdateService).Assembly.GetName().Version;
                var minVersion = Version.Parse(serverConfig.MinLauncherVersion);
                if (minVersion <= currentVersion)
                {
                    _logger.LogInfo($"Launcher {currentVersion} meets minimum {minVersion}, no self-update");
                    return false;
                }

                var platform = string.IsNullOrEmpty(config.Platform) || config.Platform == "auto"
                    ? _platformDetector.DetectPlatform()
                    : config.Platform;
                var url = $"{_baseUrl}/api/launcher/self?platform={platform}";
                _logger.LogInfo($"Launcher {currentVersion} is below minimum {minVersion}, downloading {url}");

                // Both streams are disposed before the renames below, because an open handle on
                // the .new file would make the move fail; a failed download leaves the running exe
                // untouched.
                using (var stream = await _httpClient.DownloadStreamAsync(url))
                using (var file = File.Create(newPath))
                {
                    await stream.CopyToAsync(file);
                }

                // The running exe is renamed aside first, since it cannot be overwritten in place,
                // and then the new file takes its name. movedAside is set in between, so if the
                // second move fails the restore still moves .old back.
                File.Move(exePath, oldPath);
                movedAside = true;
                File.Move(newPath, exePath);

                var startInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    UseShellExecute = false,
                    WorkingDirectory = AppContext.BaseDirectory
                };
                // Index 0 is the program path, so [1..] passes only the remaining arguments to the
                // new launcher.
                foreach (var arg in Environment.GetCommandLineArgs()[1..])
                {
                    startInfo.ArgumentList.Add(arg);
                }
                Process.Start(startInfo);

                _logger.LogInfo("New launcher started, this instance will exit");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError($"Launcher self-update failed: {ex.Message}");
                RestoreLauncher(exePath, oldPath, newPath, movedAside);
                return false;
            }
        }

        /// <summary>
        /// Has its own catch, so a failing restore is only logged and the caller still gets false.
        /// Overwrite is needed because the new launcher may already occupy exePath when
        /// Process.Start threw. A .new file is left behind when the download or the first move
        /// failed.
        /// </summary>
        private void RestoreLauncher(string exePath, string oldPath, string newPath, bool movedAside)
        {
            try
            {
                if (movedAside)
                {
                    File.Move(oldPath, exePath, true);
                    _logger.LogInfo("Restored the previous launcher");
                }
                if (File.Exists(newPath))
                {
                    File.Delete(newPath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to restore the previous launcher: {ex.Message}");
            }
        }
    }
}
