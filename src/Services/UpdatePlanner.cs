/*
 * Decides whether the installed app differs from a remote manifest and builds a DownloadPlan.
 * ShouldUpdate compares normalized versions. BuildPlan passes each remote file to
 * ShouldDownloadFile, which keeps a file whose size and SHA-256 match. Otherwise it picks a patch
 * when CanApplyPatch (or CanApplyPatchWithoutLocalState when there is no local state) allows one,
 * and falls back to a full download. Files in the local manifest but not the remote one are
 * planned for deletion. Paths come from ILocalStore and most decisions are logged.
 */
using System;
using System.IO;
using System.Linq;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services
{
    public class UpdatePlanner : IUpdatePlanner
    {
        private readonly ILogger _logger;
        private readonly ILocalStore _localStore;
        
        public UpdatePlanner(ILogger logger, ILocalStore localStore)
        {
            _logger = logger;
            _localStore = localStore;
        }
        
        public bool ShouldUpdate(LocalState localState, Manifest remoteManifest)
        {
            if (localState == null)
            {
                _logger.LogInfo("No local state found, update required");
                return true;
            }
            
            var normalizedLocalVersion = NormalizeVersion(localState.Manifest.Version);
            var normalizedRemoteVersion = NormalizeVersion(remoteManifest.Version);

            var updateNeeded = normalizedLocalVersion != normalizedRemoteVersion;
            
            _logger.LogInfo($"Version comparison: local={normalizedLocalVersion}, remote={normalizedRemoteVersion}, update={updateNeeded}");
            return updateNeeded;
        }
        
        /// <summary>
        /// Checks each remote file against disk; patched and fully downloaded files go to separate
        /// lists but both add their ExpectedSize to TotalDownloadSize.
        /// </summary>
        public DownloadPlan BuildPlan(LocalState localState, Manifest remoteManifest, LauncherConfig config, string stagingPath)
        {
            var plan = new DownloadPlan();
            var appPath = _localStore.GetAppPath();
            
            _logger.LogInfo($"Building update plan: {remoteManifest.Files.Count} files in remote manifest");
            _logger.LogInfo($"App path: {appPath}");
            _logger.LogInfo($"Local state: {(localState != null ? "exists" : "null")}");
            
            // Log current app directory contents
            if (Directory.Exists(appPath))
            {
                // This listing and reparse-point check only feed the log and do not affect the
                // plan; errors are logged at info level and ignored.
                try
                {
                    var realPath = Path.GetFullPath(appPath);
                    _logger.LogInfo($"Real path for app directory: {realPath}");
                    
                    var files = Directory.GetFiles(appPath, "*", SearchOption.AllDirectories);
                    _logger.LogInfo($"App directory contains {files.Length} files:");
                    foreach (var file in files)
                    {
                        _logger.LogInfo($"  - {file}");
                    }
                    
                    // Check if app directory itself is a junction or symlink
                    var appDir = new DirectoryInfo(appPath);
                    _logger.LogInfo($"Directory attributes: {appDir.Attributes}");
                    if ((appDir.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                    {
                        _logger.LogInfo($"App directory is a reparse point (junction)");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogInfo($"Error checking app directory: {ex.Message}");
                }
            }
            else
            {
                _logger.LogInfo($"App directory does not exist: {appPath}");
            }
            
            // Plan file downloads and patches
            foreach (var remoteFile in remoteManifest.Files)
            {
                // Each relative manifest path is resolved both under the app directory and under
                // the staging directory passed in.
                var localFilePath = Path.Combine(appPath, remoteFile.Path);
                var stagingFilePath = Path.Combine(stagingPath, remoteFile.Path);
                
                if (ShouldDownloadFile(localFilePath, remoteFile, localState, config, out bool isPatch))
                {
                    // For a patch the expected size and hash are the patch's own; CanApplyPatch
                    // has already required both, so the fallbacks to 0 and empty are not reached
                    // through this path.
                    var downloadItem = new DownloadItem
                    {
                        File = remoteFile,
                        LocalPath = localFilePath,
                        StagingPath = stagingFilePath,
                        IsPatch = isPatch,
                        ExpectedSize = isPatch ? remoteFile.PatchSize ?? 0 : remoteFile.Size,
                        ExpectedSha256 = isPatch ? remoteFile.PatchSha256 ?? string.Empty : remoteFile.Sha256
                    };
                    
                    if (isPatch)
                    {
                        plan.PatchesToApply.Add(downloadItem);
                        plan.TotalDownloadSize += downloadItem.ExpectedSize;
                        _logger.LogInfo($"Planned patch for {remoteFile.Path} (size: {downloadItem.ExpectedSize})");
                    }
                    else
                    {
                        plan.FilesToDownload.Add(downloadItem);
                        plan.TotalDownloadSize += downloadItem.ExpectedSize;
                        _logger.LogInfo($"Planned download for {remoteFile.Path} (size: {downloadItem.ExpectedSize})");
                    }
                }
            }
            
            // Plan file deletions
            if (localState != null)
            {
                // Paths are compared with the default ordinal, case-sensitive comparer and
                // duplicates collapse, so a local "Data/a.bin" with a remote "data/a.bin" is
                // planned for deletion.
                var localFiles = localState.Manifest.Files.Select(f => f.Path).ToHashSet();
                var remoteFiles = remoteManifest.Files.Select(f => f.Path).ToHashSet();
                
                // Only paths from the previous manifest can be deleted; files on disk listed in
                // neither manifest are left untouched.
                plan.FilesToDelete = localFiles.Except(remoteFiles).ToList();
                
                foreach (var fileToDelete in plan.FilesToDelete)
                {
                    _logger.LogInfo($"Planned deletion for {fileToDelete}");
                }
            }
            
            // Full size of the new version, counting files that are already up to date.
            plan.TotalSize = remoteManifest.Files.Sum(f => f.Size);
            
            _logger.LogInfo($"Update plan: {plan.FilesToDownload.Count} downloads, {plan.PatchesToApply.Count} patches, {plan.FilesToDelete.Count} deletions, total download: {plan.TotalDownloadSize} bytes");
            
            return plan;
        }
        
        /// <summary>
        /// Returns false only when an existing file has the remote size and an equal SHA-256;
        /// otherwise returns true and sets isPatch when a patch is usable. Hashing is skipped when
        /// sizes differ, since different sizes mean different content.
        /// </summary>
        private bool ShouldDownloadFile(string localFilePath, FileEntry remoteFile, LocalState localState, LauncherConfig config, out bool isPatch)
        {
            isPatch = false;
            
            _logger.LogInfo($"Checking file {remoteFile.Path} at path: {localFilePath}");
            
            // Check if file exists
            bool fileExists = File.Exists(localFilePath);
            _logger.LogInfo($"File exists: {fileExists}");
            
            // If file doesn't exist in app directory, check packages
            if (!fileExists && localState != null)
            {
                // Without local state there is no version to look up, so this fallback is skipped.
                // When a copy exists under the package folder for the local version, that copy
                // replaces the app path for the hash check and the patch base check.
                var packagesPath = _localStore.GetPackagesPath(localState.Manifest.Version);
                var packageFilePath = Path.Combine(packagesPath, remoteFile.Path);
                _logger.LogInfo($"File not found in app, checking in packages: {packageFilePath}");
                
                if (File.Exists(packageFilePath))
                {
                    _logger.LogInfo($"File found in packages, using it as local file");
                    localFilePath = packageFilePath;
                    // Setting fileExists sends the packaged copy through the size, hash and patch
                    // checks instead of straight to a full download.
                    fileExists = true;
                }
            }

            if (!fileExists)
            {
                _logger.LogInfo($"File {remoteFile.Path} missing locally -> full download");
                return true; // Missing file
            }
            
            // Check size and hash
            var localFileInfo = new FileInfo(localFilePath);
            if (localFileInfo.Length == remoteFile.Size)
            {
                // Size matches, compute hash
                var localSha256 = ComputeFileSha256(localFilePath);
                // Convert.ToHexString yields uppercase hex, so the comparison ignores case to
                // accept lowercase manifest digests.
                if (string.Equals(localSha256, remoteFile.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogInfo($"File {remoteFile.Path} up to date -> no download");
                    return false; // File is up to date
                }
            }
            
            _logger.LogInfo($"Attempting to apply patch for {remoteFile.Path}");
            // Reached when the size differs or the hash does not match.
            if (CanApplyPatch(remoteFile, localState, config, localFilePath))
            {
                isPatch = true;
                _logger.LogInfo($"Patch selected for {remoteFile.Path} from {remoteFile.PatchFrom}");
                return true;
            }
            _logger.LogInfo($"Patch not applicable for {remoteFile.Path} -> full download");
            
            return true; // Needs download
        }
        
        /// <summary>
        /// Requires all four patch fields. With local state, the patch must not exceed the size
        /// threshold, PatchFrom must normalize to the local manifest version, the local manifest
        /// must list the same path exactly, and the file on disk must still hash to that entry's
        /// SHA-256.
        /// </summary>
        private bool CanApplyPatch(FileEntry remoteFile, LocalState localState, LauncherConfig config, string localFilePath)
        {
            _logger.LogInfo($"Checking if patch can be applied for {remoteFile.Path}");
            
            if (string.IsNullOrEmpty(remoteFile.PatchFrom) || 
                string.IsNullOrEmpty(remoteFile.PatchUrl) || 
                string.IsNullOrEmpty(remoteFile.PatchSha256) ||
                !remoteFile.PatchSize.HasValue)
            {
                _logger.LogInfo($"Cannot patch {remoteFile.Path}: missing patch information");
                return false;
            }
                
            _logger.LogInfo($"Patch info for {remoteFile.Path}: patchFrom={remoteFile.PatchFrom}, patchUrl={remoteFile.PatchUrl}, patchSha256={remoteFile.PatchSha256?.Substring(0, 8)}..., patchSize={remoteFile.PatchSize}");
            
            // If no local state, try to determine current version from existing files
            if (localState == null)
            {
                _logger.LogInfo($"No local state found, trying to determine version from existing files");
                // That method repeats the threshold and existence checks and decides from
                // version.txt instead of a local manifest.
                return CanApplyPatchWithoutLocalState(remoteFile, config, localFilePath);
            }
                
            // Check patch size threshold
            var patchThreshold = remoteFile.Size * config.PatchThresholdPercent / 100L;
            // Integer arithmetic: a 10,000,000-byte file with PatchThresholdPercent 30 gives
            // 3,000,000, so a 3,000,000-byte patch passes and one of 3,000,001 bytes is rejected.
            if (remoteFile.PatchSize > patchThreshold)
            {
                _logger.LogInfo($"Cannot patch {remoteFile.Path}: patch size {remoteFile.PatchSize} > threshold {patchThreshold} ({config.PatchThresholdPercent}% of {remoteFile.Size})");
                return false;
            }
                
            // Check if patch base version matches local version
            if (NormalizeVersion(remoteFile.PatchFrom) != NormalizeVersion(localState.Manifest.Version))
            {
                _logger.LogInfo($"Cannot patch {remoteFile.Path}: patch base version {remoteFile.PatchFrom} != local version {localState.Manifest.Version}");
                return false;
            }

            // Matched by exact, case-sensitive path; this entry's SHA-256 is the one the base file
            // must still have.
            var localFile = localState.Manifest.Files.FirstOrDefault(f => f.Path == remoteFile.Path);
            if (localFile == null)
            {
                _logger.LogInfo($"Cannot patch {remoteFile.Path}: file not found in local manifest");
                return false;
            }
            
            // Check if local file actually exists
            if (!File.Exists(localFilePath))
            {
                _logger.LogInfo($"Cannot patch {remoteFile.Path}: local file not found at {localFilePath}");
                return false; // Local file doesn't exist
            }
            
            // Check if local file has expected hash (indicating it's from the base version)
            var localSha256 = ComputeFileSha256(localFilePath);
            // localFilePath may be the package copy chosen in ShouldDownloadFile, in which case
            // that copy's hash is checked.
            if (!string.Equals(localSha256, localFile.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogInfo($"Cannot patch {remoteFile.Path}: local SHA256 {localSha256} != manifest SHA256 {localFile.Sha256}");
                return false; // Local file is modified or corrupted
            }
            
            _logger.LogInfo($"Patch applicable for {remoteFile.Path}: patchFrom={remoteFile.PatchFrom}, localManifest={localState.Manifest.Version}, patchSize={remoteFile.PatchSize}");
            return true;
        }

        private static string NormalizeVersion(string version)
        {
            var baseVersion = version.Split('+', StringSplitOptions.None)[0].Trim();
            var parts = baseVersion.Split('.', StringSplitOptions.None);

            int major = 0, minor = 0, build = 0, revision = 0;
            if (parts.Length > 0) int.TryParse(parts[0], out major);
            if (parts.Length > 1) int.TryParse(parts[1], out minor);
            if (parts.Length > 2) int.TryParse(parts[2], out build);
            if (parts.Length > 3) int.TryParse(parts[3], out revision);

            return $"{major}.{minor}.{build}.{revision}";
        }

        /// <summary>
        /// Used only when no local state exists. After the size threshold and an existence check,
        /// version.txt in the app directory must equal PatchFrom as a case-insensitive string
        /// without normalization, so "1.2" does not match "1.2.0". The local file's hash is not
        /// checked here.
        /// </summary>
        private bool CanApplyPatchWithoutLocalState(FileEntry remoteFile, LauncherConfig config, string localFilePath)
        {
            _logger.LogInfo($"Attempting to apply patch without local state for {remoteFile.Path}");
            
            // Check patch size threshold
            var patchThreshold = remoteFile.Size * config.PatchThresholdPercent / 100L;
            if (remoteFile.PatchSize > patchThreshold)
            {
                _logger.LogInfo($"Cannot patch {remoteFile.Path}: patch size {remoteFile.PatchSize} > threshold {patchThreshold} ({config.PatchThresholdPercent}% of {remoteFile.Size})");
                return false;
            }
            
            // Check if local file exists
            _logger.LogInfo($"Checking local file at: {localFilePath}");
            var fileExists = File.Exists(localFilePath);
            _logger.LogInfo($"Local file exists: {fileExists}");
            
            if (!fileExists)
            {
                _logger.LogInfo($"Cannot patch {remoteFile.Path}: local file not found");
                return false;
            }
            
            // Try to determine current version from version.txt file
            var versionFilePath = Path.Combine(_localStore.GetAppPath(), "version.txt");
            // When version.txt is absent or unreadable, the decision falls to the fallback below.
            if (File.Exists(versionFilePath))
            {
                try
                {
                    var localVersion = File.ReadAllText(versionFilePath).Trim();
                    _logger.LogInfo($"Found local version from version.txt: {localVersion}");
                    
                    // Check if the local version matches the patch base version
                    if (string.Equals(localVersion, remoteFile.PatchFrom, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogInfo($"Local version {localVersion} matches patch base version {remoteFile.PatchFrom} -> patch applicable");
                        return true;
                    }
                    else
                    {
                        _logger.LogInfo($"Local version {localVersion} does not match patch base version {remoteFile.PatchFrom} -> patch not applicable");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning($"Failed to read version.txt: {ex.Message}");
                }
            }
            
            // Fallback: check if local file has reasonable size for patching
            var localFileInfo = new FileInfo(localFilePath);
            _logger.LogInfo($"Local file size: {localFileInfo.Length}, patch base version: {remoteFile.PatchFrom}");
            
            // Assume patch is applicable if local file exists
            _logger.LogInfo($"Assuming patch is applicable based on file existence and size");
            // Returns true whenever the local file exists; its size is only logged.
            return true;
        }
        
        /// <summary>
        /// Streams the whole file and returns its 64-character uppercase hex SHA-256 digest.
        /// </summary>
        private static string ComputeFileSha256(string filePath)
        {
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            using var stream = File.OpenRead(filePath);
            var hash = sha256.ComputeHash(stream);
            return Convert.ToHexString(hash);
        }
    }
}
