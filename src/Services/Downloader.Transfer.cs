using System;
using System.Threading.Tasks;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services
{
    // SKELETON
    public partial class Downloader
    {
        private Task DownloadFileAsync(DownloadItem item, LauncherConfig config, IProgress<DownloadProgress>? progress, int totalItems,
            DownloadProgressState progressState, long totalBytes, DateTime startTime, IUiController? uiController) => throw new NotImplementedException();
    }
}
