/*
 * Executes a download plan into a staging directory. Patches are applied one at a time, and each
 * patch that fails becomes a full-file download appended to the plan. All file downloads then
 * start together, and a semaphore sized from MaxParallelDownloads limits how many run at once. One
 * DownloadProgressState object is shared by every task and feeds the progress reports, which also
 * carry a speed and an ETA derived from the start time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services
{
    public partial class Downloader : IDownloader
    {
        private readonly ILogger _logger;
        private readonly ILocalStore _localStore;
        private readonly IPatchApplier _patchApplier;
        private readonly List<IDownloadStrategy> _strategies;

        public Downloader(
            ILogger logger,
            ILocalStore localStore,
            IPatchApplier patchApplier,
            IEnumerable<IDownloadStrategy> strategies)
        {
            _logger = logger;
            _localStore = localStore;
            _patchApplier = patchApplier;
            _strategies = strategies.ToList();
        }

        public async Task<string> ExecuteDownloadPlanAsync(
            DownloadPlan plan,
            LauncherConfig config,
            string stagingPath,
            IProgress<DownloadProgress>? progress = null,
            IUiController? uiController = null)
        {
            // This is computed before any patch runs, so a failed patch and the full download that
            // replaces it count as one item.
            var totalItems = plan.FilesToDownload.Count + plan.PatchesToApply.Count;
            var progressState = new DownloadProgressState
            {
                CompletedItems = 0,
                DownloadedBytes = 0
            };
            var totalBytes = plan.TotalDownloadSize;
            var startTime = DateTime.UtcNow;
            
            _logger.LogInfo($"Starting download plan: {totalItems} items, {totalBytes} bytes");

            // Ensure staging directory exists
            Directory.CreateDirectory(stagingPath);

            try
            {
                // Process patches sequentially
                foreach (var patchItem in plan.PatchesToApply)
                {
                    // Progress<long> posts each report to the synchronization context captured
                    // when it is built. The closure reads progressState at report time, so its
                    // counts reflect whatever has been recorded by then.
                    var patchProgress = new Progress<long>(bytes =>
                    {
                        progress?.Report(new DownloadProgress
                        {
                            TotalFiles = totalItems,
                            CompletedFiles = progressState.CompletedItems,
                            TotalBytes = totalBytes,
                            DownloadedBytes = progressState.DownloadedBytes,
                            CurrentFile = patchItem.File.Path,
                            CurrentFileBytes = bytes,
                            CurrentFileTotalBytes = patchItem.ExpectedSize,
                            SpeedMbps = CalculateSpeed(progressState.DownloadedBytes, startTime),
                            Eta = CalculateEta(progressState.DownloadedBytes, totalBytes, startTime)
                        });
                    });

                    _logger.LogInfo($"Applying patch: {patchItem.File.Path}");
                    var success = await _patchApplier.ApplyPatchAsync(patchItem, config, patchProgress);
                    
                    // The fallback mutates the plan passed in, so the caller's FilesToDownload
                    // grows by one per failed patch before the parallel phase reads it.
                    if (!success)
                    {
                        _logger.LogWarning($"Patch failed for {patchItem.File.Path}, falling back to full download");
                        // If patch fails, fall back to full download
                        plan.FilesToDownload.Add(new DownloadItem
                        {
                            File = patchItem.File,
                            LocalPath = patchItem.LocalPath,
                            StagingPath = patchItem.StagingPath,
                            IsPatch = false,
                            ExpectedSize = patchItem.File.Size,
                            ExpectedSha256 = patchItem.File.Sha256
                        });
                    }
                    else
                    {
                        // Interlocked keeps this counter consistent with the parallel download
                        // tasks that share progressState.
                        Interlocked.Increment(ref progressState.CompletedItems);
                    }
                }

                // Download files in parallel (limited by semaphore)
                var semaphore = new SemaphoreSlim(config.MaxParallelDownloads);
                // ToList starts every task at once; each then waits on the semaphore, so at most
                // MaxParallelDownloads transfers proceed together.
                var downloadTasks = plan.FilesToDownload.Select(item => 
                    DownloadFileWithSemaphoreAsync(item, config, progress, totalItems, progressState, totalBytes, startTime, semaphore, uiController)).ToList();

                _logger.LogInfo($"Waiting for {downloadTasks.Count} download tasks to complete");
                try
                {
                    // WhenAll waits for every task even when some fail, then rethrows the first
                    // failure, which is logged and passed on.
                    await Task.WhenAll(downloadTasks);
                    _logger.LogInfo("All download tasks completed successfully");
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Some download tasks failed: {ex.Message}");
                    throw;
                }

                _logger.LogInfo($"Download plan completed: {progressState.CompletedItems}/{totalItems} items");
            }
            finally
            {
                // Don't cleanup staging directory as it contains the downloaded files
                // that will be used for the actual application
                _logger.LogInfo("Download plan completed, staging directory preserved for application");
            }

            // The staging path is returned unchanged, and its contents are left in place whether
            // the plan succeeded or threw.
            return stagingPath;
        }

        /// <summary>
        /// Holds one semaphore slot for the whole download. Releasing it in finally frees the slot
        /// even when the download throws, so queued tasks still proceed while the exception reaches
        /// WhenAll.
        /// </summary>
        private async Task DownloadFileWithSemaphoreAsync(
            DownloadItem item,
            LauncherConfig config,
            IProgress<DownloadProgress>? progress,
            int totalItems,
            DownloadProgressState progressState,
            long totalBytes,
            DateTime startTime,
            SemaphoreSlim semaphore,
            IUiController? uiController = null)
        {
            await semaphore.WaitAsync();
            try
            {
                _logger.LogInfo($"Starting download task for {item.File.Path}");
                await DownloadFileAsync(item, config, progress, totalItems, progressState, totalBytes, startTime, uiController);
                _logger.LogInfo($"Completed download task for {item.File.Path}");
            }
            catch (Exception ex)
            {
                _logger.LogError($"Download task failed for {item.File.Path}: {ex.Message}");
                throw;
            }
            finally
            {
                _logger.LogInfo($"Releasing semaphore for {item.File.Path}");
                semaphore.Release();
                _logger.LogInfo($"Semaphore released for {item.File.Path}");
            }
        }

        /// <summary>
        /// Returns the average mebibytes per second since startTime. For example, 10,485,760 bytes
        /// after 5 s is 2,097,152 B/s, or 2.0. Zero elapsed time returns 0 instead of dividing by
        /// zero.
        /// </summary>
        private static double CalculateSpeed(long bytes, DateTime startTime)
        {
            var elapsed = DateTime.UtcNow - startTime;
            if (elapsed.TotalSeconds == 0)
                return 0;

            var bytesPerSecond = bytes / elapsed.TotalSeconds;
            return bytesPerSecond / (1024.0 * 1024.0);
        }

        /// <summary>
        /// Projects the remaining time from the average rate so far. For example, 25 MiB of 100 MiB
        /// after 10 s is 2.5 MiB/s, so the 75 MiB left take 30 s. When nothing has been downloaded
        /// yet it returns zero.
        /// </summary>
        private static TimeSpan CalculateEta(long downloadedBytes, long totalBytes, DateTime startTime)
        {
            if (downloadedBytes == 0)
                return TimeSpan.Zero;

            var elapsed = DateTime.UtcNow - startTime;
            var speed = downloadedBytes / elapsed.TotalSeconds;
            var remainingBytes = totalBytes - downloadedBytes;

            if (speed == 0)
                return TimeSpan.Zero;

            return TimeSpan.FromSeconds(remainingBytes / speed);
        }

        /// <summary>
        /// Divides by 1024 while the rounded quotient is at least 1, so values of about half a unit
        /// move up: 600 bytes gives 0.586, printed "0.6 KB". Decimal Math.Round rounds halves to
        /// even, so exactly 512 rounds to 0 and stays "512.0 B".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            int order = 0;
            decimal size = bytes;

            while (Math.Round(size / 1024) >= 1)
            {
                size /= 1024;
                order++;
            }

            return $"{size:n1} {sizes[order]}";
        }
    }
}
