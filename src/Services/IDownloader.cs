/*
 * Defines two contracts. Each download strategy reports whether it can handle a given file. Its
 * download method takes an optional byte range and reports progress as a byte count. The
 * downloader runs a whole DownloadPlan into a staging path, can report progress and drive a UI,
 * and returns a string result.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services;

/// <summary>
/// Interface for download strategy (HTTP/HTTPS)
/// </summary>
public interface IDownloadStrategy
{
    string Name { get; }
    bool CanHandle(FileEntry file, LauncherConfig config);
    Task<Stream> DownloadFileAsync(FileEntry file, string destinationPath, LauncherConfig config,
        long? rangeStart = null, long? rangeEnd = null, IProgress<long>? progress = null);
}

/// <summary>
/// Interface for the download service
/// </summary>
public interface IDownloader
{
    Task<string> ExecuteDownloadPlanAsync(DownloadPlan plan, LauncherConfig config, string stagingPath, 
        IProgress<DownloadProgress>? progress = null, IUiController? uiController = null);
}
