/*
 * Sends GET requests through one shared HttpClient whose connect and request timeouts come from
 * the local config read at construction. Transient failures are retried up to MaxRetries times.
 * GetAsync returns the last response even when it is still transient. DownloadStreamAsync and
 * DownloadBytesAsync accept only 200 or 206 and throw HttpRequestException, carrying the status,
 * for anything else.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services
{
    /// <summary>
    /// One HttpClient for every request. Network errors, timeouts, 408, 429 and 5xx are retried
    /// with a doubling delay; any other status is returned to the caller as it is.
    /// </summary>
    public class RetryHttpClient : IHttpClient
    {
        private readonly ILogger _logger;
        private readonly RetryConfig _retry;
        private readonly HttpClient _httpClient;

        public RetryHttpClient(ILogger logger, ILocalStore localStore)
        {
            _logger = logger;
            // The config is loaded once, synchronously. Later changes to it do not alter this
            // instance's timeouts or retry limits.
            var config = localStore.LoadConfigAsync().GetAwaiter().GetResult();
            _retry = config.Retry;
            var handler = new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(config.ConnectionTimeoutSec) };
            _httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(config.ReadWriteTimeoutSec) };
        }

        public async Task<HttpResponseMessage> GetAsync(string url, string? etag = null, long? rangeStart = null, long? rangeEnd = null, Action<string>? progressCallback = null)
        {
            var delayMs = _retry.BaseDelayMs;
            for (int attempt = 0; ; attempt++)
            {
                // Example with MaxRetries 3: the messages run from the connect message through "3
                // из 3" on the final attempt.
                progressCallback?.Invoke(attempt == 0
                    ? "Подключение к серверу..."
                    : $"Повторная попытка {attempt} из {_retry.MaxRetries}...");

                // A new request is built for each attempt because an HttpRequestMessage cannot be
                // sent twice.
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                if (!string.IsNullOrEmpty(etag))
                    request.Headers.IfNoneMatch.Add(new EntityTagHeaderValue($"\"{etag}\""));
                if (rangeStart.HasValue || rangeEnd.HasValue)
                    request.Headers.Range = new RangeHeaderValue(rangeStart, rangeEnd);

                try
                {
                    var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                    // On the last attempt even a transient status is returned, and the caller
                    // decides. With ResponseHeadersRead the body is still unread when the response
                    // is returned.
                    if (!IsTransient(response.StatusCode) || attempt >= _retry.MaxRetries)
                        return response;

                    _logger.LogWarning($"HTTP {(int)response.StatusCode} from {url} (attempt {attempt + 1}/{_retry.MaxRetries + 1})");
                    // Disposed before the delay so its connection is released while waiting.
                    response.Dispose();
                }
                catch (Exception ex) when ((ex is HttpRequestException || ex is TaskCanceledException) && attempt < _retry.MaxRetries)
                {
                    _logger.LogWarning($"Request to {url} failed (attempt {attempt + 1}/{_retry.MaxRetries + 1}): {ex.Message}");
                }

                await Task.Delay(delayMs);
                // Example with BaseDelayMs 500 and MaxDelayMs 2000: the delays are 500, 1000, 2000
                // and then 2000 ms.
                delayMs = Math.Min(delayMs * 2, _retry.MaxDelayMs);
            }
        }

        public async Task<Stream> DownloadStreamAsync(string url, long? rangeStart = null, long? rangeEnd = null)
        {
            var response = await GetSuccessAsync(url, rangeStart, rangeEnd);
            // The response is not disposed here because the returned stream reads from it.
            return await response.Content.ReadAsStreamAsync();
        }

        public async Task<byte[]> DownloadBytesAsync(string url, long? rangeStart = null, long? rangeEnd = null)
        {
            using var response = await GetSuccessAsync(url, rangeStart, rangeEnd);
            return await response.Content.ReadAsByteArrayAsync();
        }

        private async Task<HttpResponseMessage> GetSuccessAsync(string url, long? rangeStart, long? rangeEnd)
        {
            var response = await GetAsync(url, null, rangeStart, rangeEnd);
            // This path sends no ETag, so a not-modified reply is not expected. Any other status
            // outside 200 and 206, including a transient one left after the last retry, becomes an
            // exception carrying the status code.
            if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.PartialContent)
            {
                response.Dispose();
                throw new HttpRequestException($"HTTP {(int)response.StatusCode} for {url}", null, response.StatusCode);
            }
            return response;
        }

        private static bool IsTransient(HttpStatusCode status)
        {
            return status == HttpStatusCode.RequestTimeout
                || status == HttpStatusCode.TooManyRequests
                || (int)status >= 500;
        }
    }
}
