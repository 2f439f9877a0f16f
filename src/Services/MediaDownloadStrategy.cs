using System;
using System.IO;
using System.Threading.Tasks;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services
{
    /// <summary>
    /// Fallback download strategy used in "media" mode for entries that carry no URL of their own.
    /// </summary>
    public class MediaDownloadStrategy : IDownloadStrategy
    {
        private readonly IHttpClient _httpClient;
        private readonly ILogger _logger;
        private readonly string _baseUrl;

        public string Name => "media";

        public MediaDownloadStrategy(IHttpClient httpClient, ILogger logger)
        {
            _httpClient = httpClient;
            _logger = logger;
            _baseUrl = Environment.GetEnvironmentVariable("DS_LAUNCHER_BASE_URL") ?? "https://updates.example";
        }

        public bool CanHandle(FileEntry file, LauncherConfig config)
        {
            // Both conditions are required, so any entry with its own URL goes to another
            // strategy.
            return config.DownloadMode == "media" && string.IsNullOrEmpty(file.Url);
        }

        /// <summary>
        /// destinationPath and progress are unused; the caller owns and must dispose the returned
        /// stream.
        /// </summary>
        public async Task<Stream> DownloadFileAsync(FileEntry file, string destinationPath, LauncherConfig config, long? rangeStart = null, long? rangeEnd = null, IProgress<long>? progress = null)
        {
            // The URL is built from file.Path alone; platform and channel are only logged, not
            // sent.
            var downloadUrl = $"{_baseUrl}/client/{file.Path}";

            _logger.LogInfo($"Downloading {file.Path} from {downloadUrl} (platform: {config.Platform}, channel: {config.Channel})");
            
            try
            {
                return await _httpClient.DownloadStreamAsync(downloadUrl, rangeStart, rangeEnd);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to download {file.Path}: {ex.Message}");
                throw;
            }
        }
    }
}
