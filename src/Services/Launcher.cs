/*
 * Runs one launcher session up to starting the client. It can exit the process early when the
 * OneDrive guard relocates the launcher or a self-update starts a new one. Otherwise it merges
 * local and server config, fetches the manifest using the stored ETag, and downloads and applies
 * an update only when one is needed. Each step reports its state to the UI controller. Any
 * exception ends the run with an error shown and the client not started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Dubbing_Studio.UI.ViewModels;

namespace Dubbing_Studio.Services
{
    /// <summary>
    /// One update run: OneDrive and self-update checks, config, manifest, plan, download, install,
    /// then the client is started. Retry runs it again.
    /// </summary>
    public class Launcher
    {
        private readonly ILogger _logger;
        private readonly ILocalStore _localStore;
        private readonly IConfigProvider _configProvider;
        private readonly IManifestProvider _manifestProvider;
        private readonly IUpdatePlanner _updatePlanner;
        private readonly IDownloader _downloader;
        private readonly IApplier _applier;
        private readonly IUiController _uiController;
        private readonly IOneDriveGuard _oneDriveGuard;
        private readonly ISelfUpdateService _selfUpdateService;

        public Launcher(ILogger logger, ILocalStore localStore, IConfigProvider configProvider, IManifestProvider manifestProvider,
            IUpdatePlanner updatePlanner, IDownloader downloader, IApplier applier, IUiController uiController,
            IOneDriveGuard oneDriveGuard, ISelfUpdateService selfUpdateService)
        {
            _logger = logger;
            _localStore = localStore;
            _configProvider = configProvider;
            _manifestProvider = manifestProvider;
            _updatePlanner = updatePlanner;
            _downloader = downloader;
            _applier = applier;
            _uiController = uiController;
            _oneDriveGuard = oneDriveGuard;
            _selfUpdateService = selfUpdateService;
        }

        public async Task RunAsync()
        {
            try
            {
                _uiController.SetState(LauncherState.Startup, "Запуск лаунчера...");

                // Both early checks end the process with exit code 0 before any directory or
                // config work, so a relocated or replaced launcher never performs the update
                // itself.
                if (await _oneDriveGuard.CheckAndHandleAsync(AppContext.BaseDirectory))
                {
                    _logger.LogInfo("Launcher was relocated out of OneDrive, exiting");
                    Environment.Exit(0);
                }

                if (await _selfUpdateService.CheckAndUpdateAsync())
                {
                    _logger.LogInfo("New launcher started, exiting");
                    Environment.Exit(0);
                }

                // Directories are ensured before temporary files are cleaned and before config or
                // state is read from them.
                await _localStore.EnsureDirectoriesAsync();
                _localStore.CleanupTempFiles();

                _uiController.SetState(LauncherState.CheckingUpdates, "Проверка обновлений...", "Подключение к серверу");
                // This callback is passed to the config and manifest fetches, so their connect and
                // retry messages appear under the checking-updates state.
                Action<string> showStatus = status => _uiController.SetState(LauncherState.CheckingUpdates, "Проверка обновлений...", status);
                var localConfig = await _localStore.LoadConfigAsync();
                // Local config is loaded first because the server fetch takes it as input. The
                // merged result is what all later steps use.
                var config = _configProvider.MergeConfigs(localConfig, await _configProvider.FetchServerConfigAsync(localConfig, showStatus));

                var localState = await _localStore.LoadLocalStateAsync();
                if (localState != null)
                {
                    // A missing state means nothing is recorded as installed, and the version
                    // label is then left unset.
                    _uiController.UpdateClientVersion(localState.Manifest.Version, "установлена");
                }

                var result = await _manifestProvider.FetchManifestAsync(localState?.ETag, config, showStatus);
                // A not-modified reply for the stored ETag skips the planner. Otherwise the
                // planner decides from the installed state and the new manifest.
                if (result.IsNotModified || !_updatePlanner.ShouldUpdate(localState!, result.Manifest!))
                {
                    _logger.LogInfo("Client is up to date, nothing to download");
                }
                else
                {
                    var manifest = result.Manifest!;
                    var stagingPath = _localStore.GetStagingPath();
                    var plan = _updatePlanner.BuildPlan(localState!, manifest, config, stagingPath);
                    // The progress total is set from the plan before any byte is downloaded.
                    _uiController.InitializeDownloadProgress(plan.TotalDownloadSize);

                    _uiController.SetState(LauncherState.Downloading, "Загрузка обновлений...", "Подготовка файлов");
                    await _downloader.ExecuteDownloadPlanAsync(plan, config, stagingPath, null, _uiController);

                    _uiController.SetState(LauncherState.Applying, "Применение обновлений...", "Установка новой версии");
                    // The ETag saved with the new state is the one that came with this manifest,
                    // so the next run can get a not-modified reply.
                    await _applier.ApplyUpdateAsync(manifest, stagingPath, result.ETag!);
                    // Old packages are trimmed only after the new package is active. The number to
                    // keep comes from the merged config.
                    await _localStore.CleanupOldPackagesAsync(config.KeepPackages);

                    _uiController.UpdateClientVersion(manifest.Version, "обновлена");
                    _uiController.ShowSuccess("Обновление завершено успешно!");
                }

                // This point is reached both when nothing needed updating and after a successful
                // apply.
                _uiController.SetState(LauncherState.Success, "Запуск Dubbing Studio...", "Приложение готово к работе");
                StartClient();
            }
            catch (Exception ex)
            {
                // Errors are logged and shown instead of rethrown, so RunAsync completes normally
                // even after a failure.
                _logger.LogError($"Launcher run failed: {ex.Message}");
                _logger.LogError($"Stack trace: {ex.StackTrace}");
                _uiController.ShowError("Не удалось обновить Dubbing Studio", ex.Message);
            }
        }

        private void StartClient()
        {
            var appPath = _localStore.GetAppPath();
            var clientExe = Path.Combine(appPath, "Dubbing Studio.exe");
            // A missing executable is only logged. The UI is already in the success state by this
            // point.
            if (!File.Exists(clientExe))
            {
                _logger.LogWarning($"Client executable not found: {clientExe}");
                return;
            }

            _logger.LogInfo($"Starting client: {clientExe}");
            // Shell execution with the app folder as working directory starts the client as its
            // own process. The returned handle is disposed at once because the launcher does not
            // track it.
            Process.Start(new ProcessStartInfo
            {
                FileName = clientExe,
                WorkingDirectory = appPath,
                UseShellExecute = true
            })?.Dispose();
        }
    }
}
