/*
 * Builds a download address for a manifest file under a CDN base address and returns the HTTP
 * response stream, optionally for a byte range. CanHandle accepts a file only in "cdn" mode and
 * only when the file has no URL of its own.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Dubbing_Studio.Services
{
    public class CdnDownloadStrategy : IDownloadStrategy
    {
        private readonly IHttpClient _httpClient;
        private readonly ILogger _logger;
        private readonly string _cdnBaseUrl;

        public string Name => "cdn";

        public CdnDownloadStrategy(IHttpClient httpClient, ILogger logger)
        {
            _httpClient = httpClient;
            _logger = logger;
            // The base address comes from DS_LAUNCHER_BASE_URL when it is set, the same variable
            // ConfigProvider reads, and stays fixed for the object's lifetime.
            _cdnBaseUrl = Environment.GetEnvironmentVariable("DS_LAUNCHER_BASE_URL") ?? "https://cdn.launcher.example";
        }

        public bool CanHandle(Models.FileEntry file, Models.LauncherConfig config)
        {
            // CDN strategy handles files when download mode is CDN and no direct URL is available
            return config.DownloadMode == "cdn" && string.IsNullOrEmpty(file.Url);
        }

        public async Task<Stream> DownloadFileAsync(
            Models.FileEntry file,
            string destinationPath,
            Models.LauncherConfig config,
            long? rangeStart = null,
            long? rangeEnd = null,
            IProgress<long>? progress = null)
        {
            // Construct CDN URL
            var cdnUrl = $"{_cdnBaseUrl}/client/{file.Path}";
            
            _logger.LogInfo($"Downloading {file.Path} from CDN: {cdnUrl} (platform: {config.Platform}, channel: {config.Channel})");

            try
            {
                // rangeStart and rangeEnd go straight to the HTTP client, and the caller owns and
                // must dispose the returned stream.
                return await _httpClient.DownloadStreamAsync(cdnUrl, rangeStart, rangeEnd);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to download {file.Path} from CDN: {ex.Message}");
                // A bare throw passes the original exception and stack to the caller after it is
                // logged.
                throw;
            }
        }
    }
}
