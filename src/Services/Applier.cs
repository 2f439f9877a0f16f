/*
 * Installs a downloaded version. It first waits for a running client to close, then assembles a
 * complete package folder for the manifest version from staged files and installed files, and then
 * points the app folder at that package. The new local state, with the manifest and ETag, is saved
 * only after the switch, and the staging folder is removed last. A throw before the switch leaves
 * the app folder on the old version.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services
{
    /// <summary>
    /// Builds the new version in its own package folder beside the old one, then switches the app
    /// folder to it, so files dropped by the new manifest are gone from app.
    /// </summary>
    public class Applier : IApplier
    {
        /// <summary>
        /// The same name is used to detect the client and to wait for it. ProcessInspector skips
        /// the launcher's own process, which shares this name.
        /// </summary>
        private const string ClientProcessName = "Dubbing Studio";

        private readonly ILogger _logger;
        private readonly ILocalStore _localStore;
        private readonly IJunctionManager _junctionManager;
        private readonly IProcessInspector _processInspector;

        public Applier(ILogger logger, ILocalStore localStore, IJunctionManager junctionManager, IProcessInspector processInspector)
        {
            _logger = logger;
            _localStore = localStore;
            _junctionManager = junctionManager;
            _processInspector = processInspector;
        }

        public async Task ApplyUpdateAsync(Manifest manifest, string stagingPath, string etag)
        {
            _logger.LogInfo($"Applying update: version {manifest.Version}, {manifest.Files.Count} files");

            if (await _processInspector.IsClientRunningAsync(ClientProcessName))
            {
                _logger.LogInfo("Client is running, waiting for it to close");
                await _processInspector.WaitForClientToCloseAsync(ClientProcessName, TimeSpan.FromMinutes(5));
                // The check runs again because the wait returns on timeout as well as on exit. A
                // client still running stops the update before any folder is touched.
                if (await _processInspector.IsClientRunningAsync(ClientProcessName))
                {
                    throw new InvalidOperationException("Dubbing Studio всё ещё запущен. Закройте приложение и повторите попытку.");
                }
            }

            var appPath = _localStore.GetAppPath();
            var packagePath = _localStore.GetPackagesPath(manifest.Version);
            // A folder left for this version by an earlier run is removed, so no stale files carry
            // into the new package.
            if (Directory.Exists(packagePath))
            {
                Directory.Delete(packagePath, true);
            }
            Directory.CreateDirectory(packagePath);

            // Downloaded and patched files come from staging; unchanged ones are copied from the
            // version the app folder points to now.
            foreach (var file in manifest.Files)
            {
                var targetFile = Path.Combine(packagePath, file.Path);
                var stagedFile = Path.Combine(stagingPath, file.Path);
                var currentFile = Path.Combine(appPath, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(targetFile)!);

                // Staged files are moved rather than copied. An entry found in neither place stops
                // the apply while the old version is still active.
                if (File.Exists(stagedFile))
                {
                    File.Move(stagedFile, targetFile, true);
                }
                else if (File.Exists(currentFile))
                {
                    File.Copy(currentFile, targetFile, true);
                }
                else
                {
                    throw new FileNotFoundException($"Файл {file.Path} не найден ни в загруженных, ни в установленных файлах", file.Path);
                }
            }
            _logger.LogInfo($"Package built: {packagePath}");

            // The switch comes only after every file is in place, so the app folder never points
            // at a half-built package.
            await _junctionManager.CreateJunctionAsync(appPath, packagePath);

            await _localStore.SaveLocalStateAsync(new LocalState
            {
                Manifest = manifest,
                ETag = etag,
                AppliedAtUtc = DateTime.UtcNow
            });

            Directory.Delete(stagingPath, true);
            _logger.LogInfo($"Update applied: version {manifest.Version}");
        }
    }
}
