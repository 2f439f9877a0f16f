using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services;

public interface IUpdatePlanner
{
    DownloadPlan BuildPlan(LocalState localState, Manifest remoteManifest, LauncherConfig config, string stagingPath);
    bool ShouldUpdate(LocalState localState, Manifest remoteManifest);
}
