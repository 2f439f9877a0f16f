/*
 * HTTP contract offering a response-returning GET with an optional ETag, byte range and progress
 * messages, plus direct stream and byte-array downloads that also accept an optional range.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Dubbing_Studio.Services;

public interface IHttpClient
{
    Task<HttpResponseMessage> GetAsync(string url, string? etag = null, long? rangeStart = null, long? rangeEnd = null, Action<string>? progressCallback = null);
    Task<Stream> DownloadStreamAsync(string url, long? rangeStart = null, long? rangeEnd = null);
    Task<byte[]> DownloadBytesAsync(string url, long? rangeStart = null, long? rangeEnd = null);
}
