/*
 * Builds a download request for a manifest entry that has no URL of its own when the config is in
 * api mode, and returns the response body as a stream. The request goes to the launcher API under
 * a base URL taken from DS_LAUNCHER_BASE_URL, or a built-in default when that variable is unset,
 * with the channel, platform and escaped entry path as query values.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services
{
    /// <summary>
    /// Download strategy used in "api" mode for entries that carry no URL of their own.
    /// </summary>
    public class ApiDownloadStrategy : IDownloadStrategy
    {
        private readonly IHttpClient _httpClient;
        private readonly ILogger _logger;
        private readonly string _baseUrl;

        public string Name => "api";

        public ApiDownloadStrategy(IHttpClient httpClient, ILogger logger)
        {
            _httpClient = httpClient;
            _logger = logger;
            // The variable is read once at construction, so changing it later does not affect this
            // instance.
            _baseUrl = Environment.GetEnvironmentVariable("DS_LAUNCHER_BASE_URL") ?? "https://updates.example";
        }

        public bool CanHandle(FileEntry file, LauncherConfig config)
        {
            // Entries with their own URL are left to the presigned strategy.
            return config.DownloadMode == "api" && string.IsNullOrEmpty(file.Url);
        }

        public async Task<Stream> DownloadFileAsync(FileEntry file, string destinationPath, LauncherConfig config, long? rangeStart = null, long? rangeEnd = null, IProgress<long>? progress = null)
        {
            // EscapeDataString also escapes slashes, so a nested entry path stays inside the path
            // value. Channel and platform are inserted as they are.
            var downloadUrl = $"{_baseUrl}/api/launcher/download?channel={config.Channel}&platform={config.Platform}&path={Uri.EscapeDataString(file.Path)}";

            _logger.LogInfo($"Downloading {file.Path} from API: {downloadUrl}");

            try
            {
                return await _httpClient.DownloadStreamAsync(downloadUrl, rangeStart, rangeEnd);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to download {file.Path} from API: {ex.Message}");
                // The exception is rethrown after logging, so the caller's retry loop still sees
                // the failure.
                throw;
            }
        }
    }
}
