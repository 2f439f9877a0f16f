/*
 * Checks a manifest's RSA signature. VerifySignatureAsync builds a canonical JSON form with
 * CanonicalizeManifest, gets a key from LoadPublicKeyAsync and verifies the Base64 signature over
 * the UTF-8 bytes with SHA-256 and PKCS#1 v1.5 padding. The key is sought beside the app, then in
 * an embedded resource, then at an environment-variable path, and the first that parses is cached.
 * Failures are logged and reported as false.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services
{
    public class SignatureVerifier : ISignatureVerifier
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Null until a key source succeeds; once set, later calls reuse it without reading
        /// anything.
        /// </summary>
        private RSA _publicKey;
        
        public SignatureVerifier(ILogger logger)
        {
            _logger = logger;
        }
        
        public async Task<bool> VerifySignatureAsync(Manifest manifest)
        {
            // A null manifest, bad Base64 and crypto errors all land in the catch and yield false,
            // so callers never get an exception from this method.
            try
            {
                var publicKey = await LoadPublicKeyAsync();
                if (publicKey == null)
                {
                    _logger.LogError("Signature verification failed: no public key");
                    return false;
                }

                if (string.IsNullOrEmpty(manifest.Signature))
                {
                    _logger.LogError("Signature verification failed: manifest is not signed");
                    return false;
                }

                // The signature is checked against the canonical form, not the raw manifest text,
                // so it only matches if it was made over exactly this canonical JSON.
                var data = Encoding.UTF8.GetBytes(CanonicalizeManifest(manifest));
                var signature = Convert.FromBase64String(manifest.Signature);
                if (!publicKey.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    _logger.LogError($"Signature verification failed: signature does not match manifest {manifest.Version}");
                    return false;
                }

                _logger.LogInfo($"Manifest signature verified: version {manifest.Version}");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError($"Signature verification failed: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Only Version and Files are copied, so any other Manifest property, the signature
        /// included, is serialized with the value a new Manifest gives it and cannot change the
        /// result. Files are sorted by path ignoring case, so ["b.dll","A.exe"] and
        /// ["A.exe","b.dll"] canonicalize the same; the sort is stable, so paths differing only in
        /// case keep their input order.
        /// </summary>
        public string CanonicalizeManifest(Manifest manifest)
        {
            // Создаем канонический JSON для подписания
            var canonical = new Manifest
            {
                Version = manifest.Version,
                Files = manifest.Files.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList()
            };
            
            // Compact output with camelCase names; FileEntry's JsonPropertyName attributes take
            // precedence over the naming policy, so its keys stay exactly as declared.
            var options = new JsonSerializerOptions
            {
                WriteIndented = false,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            
            return JsonSerializer.Serialize(canonical, options);
        }
        
        /// <summary>
        /// Tries three sources in a fixed order and returns the first key that parses; a failing
        /// source leaves _publicKey null and falls through. A null result caches nothing, so the
        /// next call searches again.
        /// </summary>
        private async Task<RSA> LoadPublicKeyAsync()
        {
            if (_publicKey != null)
                return _publicKey;
                
            // 1. Try to load from keys/public_rsa.pem in app directory
            var keyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "keys", "public_rsa.pem");
            if (File.Exists(keyPath))
            {
                try
                {
                    var pemContent = await File.ReadAllTextAsync(keyPath);
                    _publicKey = LoadPublicKeyFromPem(pemContent);
                    if (_publicKey != null)
                    {
                        _logger.LogInfo("Loaded public key from keys/public_rsa.pem");
                        return _publicKey;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Failed to load public key from file: {ex.Message}");
                }
            }
            
            // 2. Try to load from embedded resources
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var resourceName = "Dubbing_Studio.keys.public_rsa.pem";
                using var stream = assembly.GetManifestResourceStream(resourceName);
                // A missing resource yields a null stream and skips to the next source.
                if (stream != null)
                {
                    using var reader = new StreamReader(stream);
                    var pemContent = await reader.ReadToEndAsync();
                    _publicKey = LoadPublicKeyFromPem(pemContent);
                    if (_publicKey != null)
                    {
                        _logger.LogInfo("Loaded public key from embedded resource");
                        return _publicKey;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to load public key from embedded resource: {ex.Message}");
            }
            
            // 3. Try to load from environment variable path
            var envKeyPath = Environment.GetEnvironmentVariable("DS_LAUNCHER_PUBKEY_PATH");
            // Consulted only when neither the file beside the app nor the embedded resource gave a
            // key.
            if (!string.IsNullOrEmpty(envKeyPath) && File.Exists(envKeyPath))
            {
                try
                {
                    var pemContent = await File.ReadAllTextAsync(envKeyPath);
                    _publicKey = LoadPublicKeyFromPem(pemContent);
                    if (_publicKey != null)
                    {
                        _logger.LogInfo($"Loaded public key from environment variable: {envKeyPath}");
                        return _publicKey;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Failed to load public key from environment variable: {ex.Message}");
                }
            }
            
            _logger.LogError("Failed to load public key from any source");
            return null;
        }
        
        /// <summary>
        /// Accepts only a "BEGIN PUBLIC KEY" block: the markers, CR, LF and spaces are stripped and
        /// the remaining Base64 is imported as SubjectPublicKeyInfo. Any parse or import failure
        /// returns null instead of throwing, which the caller treats as a cue to try the next
        /// source.
        /// </summary>
        private static RSA LoadPublicKeyFromPem(string pemContent)
        {
            try
            {
                var rsa = RSA.Create();
                
                // Remove PEM headers and decode
                var base64 = pemContent
                    .Replace("-----BEGIN PUBLIC KEY-----", "")
                    .Replace("-----END PUBLIC KEY-----", "")
                    .Replace("\r", "")
                    .Replace("\n", "")
                    .Replace(" ", "");
                
                var keyBytes = Convert.FromBase64String(base64);
                rsa.ImportSubjectPublicKeyInfo(keyBytes, out _);
                
                return rsa;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
