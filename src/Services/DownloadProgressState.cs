/*
 * Mutable counters shared across concurrent downloads; plain fields allow Interlocked updates by
 * ref.
 */
namespace Dubbing_Studio.Services
{
    internal class DownloadProgressState
    {
        public int CompletedItems;
        public long DownloadedBytes;
    }
}
