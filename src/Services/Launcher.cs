using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services
{
    // SKELETON
    public class Launcher
    {
        public Launcher(ILogger logger, ILocalStore localStore, IConfigProvider configProvider, IManifestProvider manifestProvider, IUpdatePlanner updatePlanner, IDownloader downloader, IApplier applier, IUiController uiController, IOneDriveGuard oneDriveGuard, ISelfUpdateService selfUpdateService) { }
        public Task RunAsync() => throw new NotImplementedException();
    }
}
