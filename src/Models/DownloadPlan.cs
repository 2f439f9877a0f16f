/*
 * Data types for an update: UpdatePlanner fills a DownloadPlan with one DownloadItem per file
 * needing a full download or a patch, plus relative paths to delete. DownloadProgress carries
 * counters, speed and ETA for reporting a transfer.
 */
using System;
using System.Collections.Generic;

namespace Dubbing_Studio.Models
{
    public class DownloadPlan
    {
        /// <summary>
        /// Sum of the full sizes of every file in the remote manifest, not just the ones being
        /// fetched.
        /// </summary>
        public long TotalSize { get; set; }
        public List<DownloadItem> FilesToDownload { get; set; } = new List<DownloadItem>();
        public List<DownloadItem> PatchesToApply { get; set; } = new List<DownloadItem>();
        public List<string> FilesToDelete { get; set; } = new List<string>();
        /// <summary>
        /// Sum of ExpectedSize over both lists, i.e. the bytes actually to transfer.
        /// </summary>
        public long TotalDownloadSize { get; set; }
    }
    
    public class DownloadItem
    {
        public FileEntry File { get; set; } = new FileEntry();
        public string LocalPath { get; set; } = string.Empty;
        public string StagingPath { get; set; } = string.Empty;
        public bool IsPatch { get; set; }
        public long ExpectedSize { get; set; }
        public string ExpectedSha256 { get; set; } = string.Empty;
    }
    
    public class DownloadProgress
    {
        public int TotalFiles { get; set; }
        public int CompletedFiles { get; set; }
        public long TotalBytes { get; set; }
        public long DownloadedBytes { get; set; }
        public long CurrentFileBytes { get; set; }
        public long CurrentFileTotalBytes { get; set; }
        public double SpeedMbps { get; set; }
        public TimeSpan Eta { get; set; }
        public string CurrentFile { get; set; } = string.Empty;
    }
}
