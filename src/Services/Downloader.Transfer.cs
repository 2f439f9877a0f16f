/*
 * Downloads one planned item through the first strategy that accepts it. Failed transfers are
 * retried with a doubling delay, and the bytes already written stay in a .partial file so each
 * retry resumes. A compressed entry is fetched compressed and inflated to a .decompressed file.
 * The result is checked against the expected size and SHA-256, moved to the staging path, and only
 * then counted as complete. Byte and item totals live in a shared DownloadProgressState updated
 * through Interlocked, and each written chunk is reported to both the progress sink and the UI
 * controller.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services
{
    public partial class Downloader
    {
        /// <summary>
        /// Downloads one item into "&lt;staging path&gt;.partial", resuming from the bytes already there,
        /// then decompresses and verifies it and moves it to its staging path.
        /// </summary>
        private async Task DownloadFileAsync(DownloadItem item, LauncherConfig config, IProgress<DownloadProgress>? progress, int totalItems,
            DownloadProgressState progressState, long totalBytes, DateTime startTime, IUiController? uiController)
        {
            // The first matching strategy wins, so strategy order matters. An entry that no
            // strategy claims fails before any file is created.
            var strategy = _strategies.FirstOrDefault(s => s.CanHandle(item.File, config))
                ?? throw new InvalidOperationException($"No download strategy can handle {item.File.Path} (download mode: {config.DownloadMode})");

            // For a compressed entry the server sends the compressed stream, so the transfer size
            // and the resume offset are counted in compressed bytes.
            var compression = item.File.Compressed == true ? item.File.Compression : null;
            // Compression counts only when the Compressed flag is true. A compression name on an
            // entry without the flag is ignored.
            if (compression != null && compression != "gzip" && compression != "brotli")
                throw new InvalidOperationException($"Unsupported compression '{compression}' for {item.File.Path}");
            // Example: a 10 MB file stored as 3 MB of gzip has a transferSize of 3 MB, while
            // ExpectedSize stays 10 MB for the check after inflation.
            var transferSize = compression != null
                ? item.File.CompressedSize ?? throw new InvalidOperationException($"Compressed size is missing for {item.File.Path}")
                : item.ExpectedSize;

            var partialPath = item.StagingPath + ".partial";
            Directory.CreateDirectory(Path.GetDirectoryName(partialPath)!);
            _logger.LogInfo($"Downloading {item.File.Path} with strategy {strategy.Name} to {partialPath}");

            // Called after each write with the chunk size and the current length of the partial
            // file. The shared byte total drives the overall percent, speed and ETA.
            void ReportChunk(int bytes, long fileBytes)
            {
                var downloaded = Interlocked.Add(ref progressState.DownloadedBytes, bytes);
                var speed = CalculateSpeed(downloaded, startTime);
                var eta = CalculateEta(downloaded, totalBytes, startTime);
                progress?.Report(new DownloadProgress
                {
                    TotalFiles = totalItems,
                    CompletedFiles = progressState.CompletedItems,
                    TotalBytes = totalBytes,
                    DownloadedBytes = downloaded,
                    CurrentFile = item.File.Path,
                    CurrentFileBytes = fileBytes,
                    CurrentFileTotalBytes = transferSize,
                    SpeedMbps = speed,
                    Eta = eta
                });
                // The percent is guarded against a zero total. The speed in MB per second is
                // turned back into bytes for FormatBytes. The ETA is shown as whole minutes plus
                // the seconds part.
                uiController?.UpdateProgress(
                    totalBytes > 0 ? downloaded * 100.0 / totalBytes : 0,
                    item.File.Path,
                    FormatBytes((long)(speed * 1024 * 1024)) + "/s",
                    $"{(int)eta.TotalMinutes}m {eta.Seconds}s");
            }

            // Example with BaseDelayMs 1000, MaxDelayMs 4000 and MaxRetries 3: the waits are 1000,
            // 2000 and 4000 ms, and the fourth failure is no longer caught and reaches the caller.
            var delayMs = config.Retry.BaseDelayMs;
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    await TransferAsync(strategy, item, config, partialPath, transferSize, ReportChunk);
                    break;
                }
                catch (Exception ex) when (attempt < config.Retry.MaxRetries)
                {
                    _logger.LogWarning($"Transfer of {item.File.Path} failed (attempt {attempt + 1}/{config.Retry.MaxRetries + 1}): {ex.Message}; resuming in {delayMs} ms");
                    await Task.Delay(delayMs);
                    delayMs = Math.Min(delayMs * 2, config.Retry.MaxDelayMs);
                }
            }

            // Without compression, the partial file itself is verified and finalized.
            var tmpPath = partialPath;
            if (compression != null)
            {
                tmpPath = item.StagingPath + ".decompressed";
                using (var source = File.OpenRead(partialPath))
                using (var decompressor = compression == "gzip"
                    ? (Stream)new GZipStream(source, CompressionMode.Decompress)
                    : new BrotliStream(source, CompressionMode.Decompress))
                using (var target = File.Create(tmpPath))
                {
                    await decompressor.CopyToAsync(target);
                }
                // The compressed copy is deleted only after full inflation. A throw while
                // inflating leaves it in place, and a later transfer treats it as already
                // complete.
                File.Delete(partialPath);
                _logger.LogInfo($"Decompressed {item.File.Path} ({compression})");
            }

            var actualSize = new FileInfo(tmpPath).Length;
            string actualSha256;
            using (var stream = File.OpenRead(tmpPath))
            {
                actualSha256 = Convert.ToHexString(await SHA256.HashDataAsync(stream));
            }
            // Hex comparison ignores case, so a lowercase manifest hash still matches
            // ToHexString's uppercase output. On a mismatch the file is deleted, so the next run
            // downloads it from scratch instead of resuming a bad copy.
            if (actualSize != item.ExpectedSize || !string.Equals(actualSha256, item.ExpectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(tmpPath);
                throw new InvalidDataException(
                    $"Verification failed for {item.File.Path}: size {actualSize} (expected {item.ExpectedSize}), SHA-256 {actualSha256} (expected {item.ExpectedSha256})");
            }

            await FileUtils.RobustFinalizeAsync(tmpPath, item.StagingPath, message => _logger.LogInfo(message), CancellationToken.None);
            // The item is counted only once it sits at its staging path, so CompletedFiles never
            // includes an unverified item.
            Interlocked.Increment(ref progressState.CompletedItems);
            _logger.LogInfo($"Downloaded and verified {item.File.Path} ({actualSize} bytes)");
        }

        /// <summary>
        /// One attempt: appends to the partial file from its current length and returns when the
        /// stream ends; a partial file that already holds transferSize bytes is not requested again.
        /// </summary>
        private static async Task TransferAsync(
            IDownloadStrategy strategy,
            DownloadItem item,
            LauncherConfig config,
            string partialPath,
            long transferSize,
            Action<int, long> reportChunk)
        {
            // OpenOrCreate keeps bytes from earlier attempts. FileShare.None keeps other handles
            // off the file for this attempt.
            using var file = new FileStream(partialPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var existing = file.Length;
            // A file already at or beyond the transfer size is passed on unchanged. The later size
            // and hash check rejects it if it is wrong.
            if (existing >= transferSize)
                return;

            file.Position = existing;
            // Only a start offset is sent, which asks for everything from existing to the end. A
            // new, empty file sends no range at all.
            using var stream = await strategy.DownloadFileAsync(item.File, partialPath, config, existing > 0 ? existing : null);

            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await stream.ReadAsync(buffer)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read));
                received += read;

                // More bytes than the range asked for mean the server answered 200 with the whole
                // file: what came so far is its start, so it is moved to the front of the file.
                if (existing > 0 && received > transferSize - existing)
                {
                    // Copying starts from the low end. Each read position is existing bytes above
                    // its write position, so no unread source byte is overwritten.
                    for (long moved = 0; moved < received;)
                    {
                        file.Position = existing + moved;
                        var count = await file.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, received - moved)));
                        file.Position = moved;
                        await file.WriteAsync(buffer.AsMemory(0, count));
                        moved += count;
                    }
                    file.SetLength(received);
                    existing = 0;
                }

                // file.Position equals the number of bytes this file holds so far, which
                // ReportChunk passes on as CurrentFileBytes.
                reportChunk(read, file.Position);
            }
        }
    }
}
