using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services
{
    // SKELETON
    public class PatchApplier : IPatchApplier
    {
        public PatchApplier(ILogger logger, IHttpClient httpClient) { }
        public Task<bool> ApplyPatchAsync(DownloadItem patchItem, LauncherConfig config, IProgress<long>? progress = null) => throw new NotImplementedException();
    }
}
