using System;
using System.IO;
using System.Threading.Tasks;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services
{
    /// <summary>
    /// Downloads entries that carry their own URL (for example a presigned storage link), in any
    /// download mode.
    /// </summary>
    public class PresignedDownloadStrategy : IDownloadStrategy
    {
        private readonly IHttpClient _httpClient;
        private readonly ILogger _logger;

        public string Name => "presigned";

        public PresignedDownloadStrategy(IHttpClient httpClient, ILogger logger)
        {
            _httpClient = httpClient;
            _logger = logger;
        }

        public bool CanHandle(FileEntry file, LauncherConfig config)
        {
            return !string.IsNullOrEmpty(file.Url);
        }

        /// <summary>
        /// The URL is used as it is, since a presigned link breaks when any part of it changes.
        /// </summary>
        public async Task<Stream> DownloadFileAsync(FileEntry file, string destinationPath, LauncherConfig config, long? rangeStart = null, long? rangeEnd = null, IProgress<long>? progress = null)
        {
            _logger.LogInfo($"Downloading {file.Path} from its own URL");

            try
            {
                return await _httpClient.DownloadStreamAsync(file.Url!, rangeStart, rangeEnd);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to download {file.Path} from its own URL: {ex.Message}");
                throw;
            }
        }
    }
}
