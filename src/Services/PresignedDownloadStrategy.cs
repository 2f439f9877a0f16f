using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services
{
    // SKELETON
    public class PresignedDownloadStrategy : IDownloadStrategy
    {
        public PresignedDownloadStrategy(IHttpClient httpClient, ILogger logger) { }
        public string Name => "presigned";
        public bool CanHandle(FileEntry file, LauncherConfig config) => throw new NotImplementedException();
        public Task<Stream> DownloadFileAsync(FileEntry file, string destinationPath, LauncherConfig config, long? rangeStart = null, long? rangeEnd = null, IProgress<long>? progress = null) => throw new NotImplementedException();
    }
}
