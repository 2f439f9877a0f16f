using System;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services
{
    /// <summary>
    /// Fetches the channel and platform manifest with ETag support and accepts it only after its
    /// signature verifies.
    /// </summary>
    public class ManifestProvider : IManifestProvider
    {
        private readonly IHttpClient _httpClient;
        private readonly ISignatureVerifier _signatureVerifier;
        private readonly ILogger _logger;
        private readonly string _baseUrl;

        public ManifestProvider(IHttpClient httpClient, ISignatureVerifier signatureVerifier, ILogger logger)
        {
            _httpClient = httpClient;
            _signatureVerifier = signatureVerifier;
            _logger = logger;
            _baseUrl = Environment.GetEnvironmentVariable("DS_LAUNCHER_BASE_URL") ?? "https://updates.example";
        }

        public async Task<ManifestFetchResult> FetchManifestAsync(string? etag, LauncherConfig config, Action<string>? progressCallback = null)
        {
            var url = $"{_baseUrl}/api/launcher/manifest?channel={config.Channel}&platform={config.Platform}";

            _logger.LogInfo($"Fetching manifest from {url}");

            try
            {
                // Passing the stored ETag lets the server answer 304 when nothing changed.
                var response = await _httpClient.GetAsync(url, etag, progressCallback: progressCallback);
                
                if (response.StatusCode == HttpStatusCode.NotModified)
                {
                    _logger.LogInfo("Manifest not modified (304)");
                    // On 304 no manifest or ETag is returned; the caller keeps its cached state.
                    return new ManifestFetchResult { IsNotModified = true };
                }

                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync();
                var manifest = JsonSerializer.Deserialize<Manifest>(json);

                if (manifest == null)
                    throw new InvalidOperationException("Failed to deserialize manifest");

                // Verify signature
                if (!await _signatureVerifier.VerifySignatureAsync(manifest))
                    throw new InvalidOperationException("Manifest signature verification failed");

                // Quotes are stripped so the stored ETag is the bare tag; a response without an
                // ETag yields null.
                var newEtag = response.Headers.ETag?.Tag?.Trim('"');
                _logger.LogInfo($"Manifest fetched successfully: version {manifest.Version}, ETag {newEtag}");

                return new ManifestFetchResult
                {
                    IsNotModified = false,
                    Manifest = manifest,
                    ETag = newEtag
                };
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to fetch manifest: {ex.Message}");
                throw;
            }
        }
    }
}
