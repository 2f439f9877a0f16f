/*
 * Turns a local file plus a downloaded patch into the manifest's version of that file and writes
 * it to the staging path. The patch is read fully into memory, checked against its SHA-256 before
 * any decompression, inflated from gzip or brotli when needed, and applied with a bsdiff routine.
 * The result must match the manifest size and SHA-256 before it is written, so nothing reaches
 * staging unless the output verified.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Dubbing_Studio.Models;
using SharpCompress.Compressors.BZip2;

namespace Dubbing_Studio.Services
{
    /// <summary>
    /// Builds the new version of a file from the local one and a BSDIFF40 patch (the format of the
    /// bsdiff tool).
    /// </summary>
    public class PatchApplier : IPatchApplier
    {
        private readonly ILogger _logger;
        private readonly IHttpClient _httpClient;

        public PatchApplier(ILogger logger, IHttpClient httpClient)
        {
            _logger = logger;
            _httpClient = httpClient;
        }

        /// <summary>
        /// Every failure is logged and returns false, so the caller can fall back to the full file.
        /// </summary>
        public async Task<bool> ApplyPatchAsync(DownloadItem patchItem, LauncherConfig config, IProgress<long>? progress = null)
        {
            var file = patchItem.File;
            try
            {
                _logger.LogInfo($"Downloading patch for {file.Path} from {file.PatchUrl}");
                byte[] patch;
                // Progress reports the running total of patch bytes received, not the size of each
                // chunk.
                using (var stream = await _httpClient.DownloadStreamAsync(file.PatchUrl!))
                using (var buffer = new MemoryStream())
                {
                    var chunk = new byte[81920];
                    int read;
                    while ((read = await stream.ReadAsync(chunk)) > 0)
                    {
                        buffer.Write(chunk, 0, read);
                        progress?.Report(buffer.Length);
                    }
                    patch = buffer.ToArray();
                }

                // The hash covers the patch as downloaded, so it is checked while still
                // compressed.
                var patchSha256 = Convert.ToHexString(SHA256.HashData(patch));
                if (!string.Equals(patchSha256, file.PatchSha256, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogError($"Patch checksum mismatch for {file.Path}: expected {file.PatchSha256}, got {patchSha256}");
                    return false;
                }

                // A null, empty or "none" compression passes the bytes through. An unknown name
                // throws, and the catch below turns that into false.
                var rawPatch = file.PatchCompression switch
                {
                    null or "" or "none" => patch,
                    "gzip" => Decompress(new GZipStream(new MemoryStream(patch), CompressionMode.Decompress)),
                    "brotli" => Decompress(new BrotliStream(new MemoryStream(patch), CompressionMode.Decompress)),
                    _ => throw new InvalidDataException($"Unsupported patch compression '{file.PatchCompression}'")
                };

                // The old file, the patch and the new file are all held in memory together.
                var oldData = await File.ReadAllBytesAsync(patchItem.LocalPath);
                var newData = ApplyBsdiff(oldData, rawPatch);

                var newSha256 = Convert.ToHexString(SHA256.HashData(newData));
                // Both checks must pass. A wrong local base file gives output that fails here
                // instead of bad data in staging.
                if (newData.Length != file.Size || !string.Equals(newSha256, file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogError($"Patched {file.Path} does not match the manifest: size {newData.Length} (expected {file.Size}), SHA-256 {newSha256} (expected {file.Sha256})");
                    return false;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(patchItem.StagingPath)!);
                await File.WriteAllBytesAsync(patchItem.StagingPath, newData);
                _logger.LogInfo($"Patch applied to {file.Path}: {oldData.Length} -> {newData.Length} bytes");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to apply patch for {file.Path}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Disposes the decompressor it is given, which also disposes the MemoryStream that the
        /// decompressor wraps.
        /// </summary>
        private static byte[] Decompress(Stream decompressor)
        {
            using (decompressor)
            using (var result = new MemoryStream())
            {
                decompressor.CopyTo(result);
                return result.ToArray();
            }
        }

        /// <summary>
        /// BSDIFF40 layout: a 32-byte header ("BSDIFF40", control block length, diff block length,
        /// new file size), then the bzip2-compressed control, diff and extra blocks. Each control
        /// triple adds x diff bytes to the old bytes, copies y extra bytes, and moves the old
        /// position by z.
        /// </summary>
        private static byte[] ApplyBsdiff(byte[] oldData, byte[] patch)
        {
            // Thirty-two bytes is the smallest valid header. A shorter patch, or one without the
            // magic text, is rejected before any offset is read.
            if (patch.Length < 32 || Encoding.ASCII.GetString(patch, 0, 8) != "BSDIFF40")
                throw new InvalidDataException("Not a BSDIFF40 patch");

            var ctrlLength = ReadOfftin(patch, 8);
            var diffLength = ReadOfftin(patch, 16);
            var newSize = ReadOfftin(patch, 24);
            // A set sign bit gives a negative length. The sum check keeps both blocks inside the
            // patch, so the extra block length computed below cannot be negative.
            if (ctrlLength < 0 || diffLength < 0 || newSize < 0 || 32 + ctrlLength + diffLength > patch.Length)
                throw new InvalidDataException("Corrupt BSDIFF40 header");

            using var ctrl = OpenBlock(patch, 32, ctrlLength);
            using var diff = OpenBlock(patch, 32 + ctrlLength, diffLength);
            using var extra = OpenBlock(patch, 32 + ctrlLength + diffLength, patch.Length - 32 - ctrlLength - diffLength);

            var newData = new byte[newSize];
            var triple = new byte[24];
            long oldPos = 0, newPos = 0;
            while (newPos < newSize)
            {
                // ReadExactly throws if the control block runs out before the new file is
                // complete.
                ctrl.ReadExactly(triple);
                var addLength = ReadOfftin(triple, 0);
                var copyLength = ReadOfftin(triple, 8);
                var seek = ReadOfftin(triple, 16);

                // Example: newSize 100 and newPos 90. A triple with add 6 and copy 5 would end at
                // 101, so it is rejected before anything is written.
                if (addLength < 0 || copyLength < 0 || newPos + addLength + copyLength > newSize)
                    throw new InvalidDataException("Corrupt BSDIFF40 control block");

                // Diff bytes are read straight into the output, and then the old bytes are added
                // to them one by one, wrapping modulo 256. Old positions outside the old file add
                // nothing, because the seek can move oldPos below zero or past the end.
                diff.ReadExactly(newData, (int)newPos, (int)addLength);
                for (long i = 0; i < addLength; i++)
                {
                    if (oldPos + i >= 0 && oldPos + i < oldData.Length)
                        newData[newPos + i] += oldData[oldPos + i];
                }
                newPos += addLength;
                oldPos += addLength;

                // Extra bytes are copied as they are, with no old data added. The old position
                // advances by addLength above and by the signed seek here, but not by copyLength.
                extra.ReadExactly(newData, (int)newPos, (int)copyLength);
                newPos += copyLength;
                oldPos += seek;
            }

            return newData;
        }

        private static Stream OpenBlock(byte[] patch, long offset, long length)
        {
            // Each block is a separate bzip2 stream over its own slice of the patch array.
            return BZip2Stream.Create(new MemoryStream(patch, (int)offset, (int)length), SharpCompress.Compressors.CompressionMode.Decompress, false, false, false);
        }

        /// <summary>
        /// bsdiff's offtin: 8 bytes little-endian magnitude, with the sign in the top bit of the last
        /// byte.
        /// </summary>
        private static long ReadOfftin(byte[] buffer, int offset)
        {
            // Example: the bytes 05 00 00 00 00 00 00 80 give a magnitude of 5 with the sign bit
            // set, so the result is -5. This is sign and magnitude, not two's complement.
            var value = (long)(BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(offset, 8)) & 0x7FFFFFFFFFFFFFFF);
            return (buffer[offset + 7] & 0x80) != 0 ? -value : value;
        }
    }
}
