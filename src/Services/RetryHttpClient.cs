using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services
{
    // SKELETON
    public class RetryHttpClient : IHttpClient
    {
        public RetryHttpClient(ILogger logger, ILocalStore localStore) { }
        public Task<HttpResponseMessage> GetAsync(string url, string? etag = null, long? rangeStart = null, long? rangeEnd = null, Action<string>? progressCallback = null) => throw new NotImplementedException();
        public Task<Stream> DownloadStreamAsync(string url, long? rangeStart = null, long? rangeEnd = null) => throw new NotImplementedException();
        public Task<byte[]> DownloadBytesAsync(string url, long? rangeStart = null, long? rangeEnd = null) => throw new NotImplementedException();
    }
}
