/*
 * Fetches the server's launcher settings for a resolved platform and merges them into the local
 * launcher configuration. Both methods resolve the platform the same way: an empty or "auto" value
 * is replaced by the detector's result. FetchServerConfigAsync returns null instead of throwing
 * when the fetch fails, and MergeConfigs accepts that null. Callers can therefore fetch and then
 * merge without a separate error path.
 */
using System;
using System.Threading.Tasks;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services
{
    public class ConfigProvider : IConfigProvider
    {
        private readonly IHttpClient _httpClient;
        private readonly ILogger _logger;
        private readonly IPlatformDetector _platformDetector;
        private readonly string _baseUrl;

        public ConfigProvider(IHttpClient httpClient, ILogger logger, IPlatformDetector platformDetector)
        {
            _httpClient = httpClient;
            _logger = logger;
            _platformDetector = platformDetector;
            // This reads the same environment variable as the CDN strategy but falls back to a
            // different host.
            _baseUrl = Environment.GetEnvironmentVariable("DS_LAUNCHER_BASE_URL") ?? "https://db.launcher.example";
        }

        public async Task<ServerConfig?> FetchServerConfigAsync(
            LauncherConfig config,
            Action<string>? progressCallback = null)
        {
            try
            {
                // Determine platform (auto-detect if set to "auto" or empty)
                var platform = string.IsNullOrEmpty(config.Platform) || config.Platform == "auto"
                    ? _platformDetector.DetectPlatform()
                    : config.Platform;

                _logger.LogInfo($"Detected platform: {platform}");
                _logger.LogInfo($"Platform info: {_platformDetector.GetPlatformInfo()}");

                // An unsupported platform is only logged, and the request still goes ahead.
                if (!_platformDetector.IsPlatformSupported())
                {
                    _logger.LogWarning($"Platform {platform} is not officially supported. Supported platforms: {string.Join(", ", _platformDetector.GetSupportedPlatforms())}");
                }

                // Construct launcher config URL with platform
                var launcherConfigUrl = $"{_baseUrl}/api/launcher/config?platform={platform}";
                
                _logger.LogInfo($"Fetching server config from {launcherConfigUrl}");

                var response = await _httpClient.GetAsync(launcherConfigUrl, null, null, null, progressCallback);
                // A non-success status throws here and lands in the catch below, so it yields null
                // just like a network or parse failure.
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync();
                // A JSON body that is literally null deserializes to null, which is returned
                // without the success log.
                var serverConfig = System.Text.Json.JsonSerializer.Deserialize<ServerConfig>(json);

                if (serverConfig != null)
                {
                    _logger.LogInfo($"Successfully fetched server config");
                }

                return serverConfig;
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"Failed to fetch server config: {ex.Message}");
                return null; // Non-critical, launcher can work with defaults
            }
        }

        /// <summary>
        /// Builds a fresh LauncherConfig, so localConfig is never modified. Only DownloadMode can
        /// come from the server, and only when both serverConfig and its DownloadMode are non-null.
        /// For example, a local "cdn" with a null server value stays "cdn". Every other setting is
        /// copied from localConfig, and the platform is resolved again, so "auto" becomes the
        /// detected platform.
        /// </summary>
        public LauncherConfig MergeConfigs(
            LauncherConfig localConfig,
            ServerConfig? serverConfig)
        {
            // Determine platform (auto-detect if needed)
            var platform = string.IsNullOrEmpty(localConfig.Platform) || localConfig.Platform == "auto"
                ? _platformDetector.DetectPlatform()
                : localConfig.Platform;

            // Create new config with filled-in values
            var mergedConfig = new LauncherConfig
            {
                Channel = localConfig.Channel,
                Platform = platform,
                DownloadMode = serverConfig?.DownloadMode ?? localConfig.DownloadMode,
                MaxParallelDownloads = localConfig.MaxParallelDownloads,
                ConnectionTimeoutSec = localConfig.ConnectionTimeoutSec,
                ReadWriteTimeoutSec = localConfig.ReadWriteTimeoutSec,
                Retry = localConfig.Retry,
                KeepPackages = localConfig.KeepPackages,
                Language = localConfig.Language,
                PatchThresholdPercent = localConfig.PatchThresholdPercent
            };

            _logger.LogInfo($"Merged configs: platform={mergedConfig.Platform}, downloadMode={mergedConfig.DownloadMode}");

            return mergedConfig;
        }
    }
}
