/*
 * Starts the launcher by reading the command line, optionally deleting an older install in the
 * background, and then running either a headless service setup or the WPF window. In WPF mode,
 * localization is loaded first, then the Application and MainWindow are created, then the DI
 * container is built, and finally a Launcher is assembled by hand around a UiController. The
 * window's commands are wired to that Launcher. The Launcher's first run starts on the thread pool
 * just before the WPF message loop blocks the Main thread. SimpleLogger is shared static state
 * used by every path: each entry is appended under a lock to a log file in the application's base
 * directory, and OpenLogFile opens that same file. SimpleLauncher moves a view model through a
 * fixed, timed script of states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Dubbing_Studio.Services;
using Dubbing_Studio.Localization;
using Dubbing_Studio.UI;
using WpfApplication = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using File = System.IO.File;
using Directory = System.IO.Directory;
using Path = System.IO.Path;

namespace Dubbing_Studio
{
    /// <summary>
    /// Holds only static members: the entry point plus the cleanup, delete and log-opening helpers.
    /// There is no instance state.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// WPF requires an STA thread to create the Application and windows, and RunWpf creates
        /// them on this Main thread.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // These handlers are registered before anything else so that failures from later code,
            // including background threads, reach the log. Each log call is wrapped so that a
            // logger failure cannot throw again inside the handler.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                try { SimpleLogger.LogError($"FATAL UnhandledException: {e.ExceptionObject}"); } catch { }
            };
            TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                // The exception is marked observed before logging, so faulted fire-and-forget
                // tasks, such as the retry command's, are only recorded here.
                e.SetObserved();
                try { SimpleLogger.LogError($"FATAL UnobservedTaskException: {e.Exception}"); } catch { }
            };

            try
            {
                SimpleLogger.LogInfo("=== Launcher Started ===");
                SimpleLogger.LogInfo($"Args: {string.Join(" ", args)}");

                // Check for cleanup parameter
                string oldPathForCleanup = null;
                // The flag name is matched case-insensitively, and only its first occurrence that
                // has a following value is used. If the flag is the last argument, it is ignored.
                // Example: the value "  \"C:\\Old\" " becomes C:\Old, because whitespace is
                // trimmed before the quotes.
                for (int i = 0; i < args.Length; i++)
                {
                    if (string.Equals(args[i], "--cleanup-old", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    {
                        var raw = args[i + 1];
                        oldPathForCleanup = raw.Trim().Trim('"');
                        SimpleLogger.LogInfo($"Cleanup requested (deferred): {oldPathForCleanup} (raw: {raw})");
                        break;
                    }
                }

                // Check for silent mode
                bool isSilent = args.Contains("--silent");
                // Unlike the cleanup flag, the --silent test above is an exact, case-sensitive
                // match on a whole argument.
                SimpleLogger.LogInfo($"Silent mode: {isSilent}");

                // Kick off background cleanup before WPF to avoid blocking UI
                if (!string.IsNullOrEmpty(oldPathForCleanup))
                {
                    // Cleanup starts before either mode runs and proceeds alongside it. Main never
                    // waits for it.
                    StartBackgroundCleanup(oldPathForCleanup);
                }

                if (isSilent)
                {
                    SimpleLogger.LogInfo("Starting headless mode");
                    // RunHeadlessAsync contains no await, so GetResult returns as soon as the
                    // method body finishes.
                    return RunHeadlessAsync().GetAwaiter().GetResult();
                }
                else
                {
                    SimpleLogger.LogInfo("Starting WPF mode");
                    // RunWpf runs synchronously on this STA thread up to its first await, which
                    // comes only after app.Run returns. The Application, the window and the
                    // message loop therefore all live on the Main thread, and GetResult then
                    // blocks until the initial launcher task is awaited.
                    return RunWpf().GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                // Reached when argument handling throws, or when an exception escapes either
                // mode's own handler. The box is shown whether or not --silent was given, and the
                // exit code is 1.
                SimpleLogger.LogError($"Critical error: {ex.Message}");
                SimpleLogger.LogError($"Stack trace: {ex.StackTrace}");
                WpfMessageBox.Show($"Критическая ошибка: {ex.Message}", "Ошибка", WpfMessageBoxButton.OK, WpfMessageBoxImage.Error);
                return 1;
            }
        }

        /// <summary>
        /// Returns 0 once the container is built and 1 if building throws. BuildServiceProvider
        /// only records registrations, so no service constructor runs here; constructor errors
        /// would surface only when a service is first resolved.
        /// </summary>
        private static async Task<int> RunHeadlessAsync()
        {
            try
            {
                SimpleLogger.LogInfo("Headless mode started");
                
                // Simple console output
                Console.WriteLine("Dubbing Studio Launcher v1.0.0 (Headless Mode)");
                Console.WriteLine("Starting launcher...");

                // Setup services
                SimpleLogger.LogInfo("Setting up services");
                // The returned provider is not kept, so its singletons are never resolved in this
                // mode.
                SetupServices();
                SimpleLogger.LogInfo("Services setup complete");
                Console.WriteLine("Services setup complete, running launcher...");

                SimpleLogger.LogInfo("Headless mode completed successfully");
                return 0;
            }
            catch (Exception ex)
            {
                SimpleLogger.LogError($"Headless mode error: {ex.Message}");
                SimpleLogger.LogError($"Stack trace: {ex.StackTrace}");
                Console.WriteLine($"Fatal error: {ex.Message}");
                Console.WriteLine($"Stack trace: {ex.StackTrace}");
                return 1;
            }
        }

        /// <summary>
        /// Returns 0 after the window closes and the initial launcher run finishes, or 1 if setup
        /// throws. Setup errors are logged and shown in a message box.
        /// </summary>
        private static async Task<int> RunWpf()
        {
            try
            {
                SimpleLogger.LogInfo("WPF mode started");
                SimpleLogger.LogInfo("Initializing localization");
                
                // Load saved language or fallback to system culture
                string savedLang = UserSettings.TryLoadLanguage();
                // A saved language wins; otherwise the current culture name is used. Example:
                // nothing saved and culture "de-DE" tries launcher_de-DE first, and only if
                // LoadUniversal returns false does it load launcher_en-US.
                string currentLanguage = savedLang ?? System.Globalization.CultureInfo.CurrentCulture.Name;
                SimpleLogger.LogInfo($"Language to load: {currentLanguage} (saved: {savedLang}, system: {System.Globalization.CultureInfo.CurrentCulture.Name})");
                
                // A localization failure is logged but does not stop startup. The window then uses
                // whatever state LocalizationManager holds.
                try
                {
                    if (!LocalizationManager.LoadUniversal($"launcher_{currentLanguage}"))
                    {
                        SimpleLogger.LogWarning($"Launcher localization not found for {currentLanguage}, falling back to en-US");
                        // The result of this fallback load is not checked.
                        LocalizationManager.LoadUniversal("launcher_en-US");
                    }
                    SimpleLogger.LogInfo($"Launcher localization loaded for: {LocalizationManager.LanguageCode}");
                }
                catch (Exception locEx)
                {
                    SimpleLogger.LogError($"Failed to load launcher localization: {locEx.Message}");
                }

                // Create WPF application
                SimpleLogger.LogInfo("Creating WPF Application");
                // Created before MainWindow, so Application.Current already exists while the
                // window is constructed.
                var app = new WpfApplication();
                SimpleLogger.LogInfo("WPF Application created successfully");
                
                SimpleLogger.LogInfo("Creating MainWindow");
                var window = new MainWindow();
                SimpleLogger.LogInfo("MainWindow created successfully");

                // Setup services
                SimpleLogger.LogInfo("Setting up services");
                // Every call to SetupServices builds a fresh container, so these singletons are
                // separate from any created elsewhere.
                var services = SetupServices();
                SimpleLogger.LogInfo("Services setup complete");

                // Create UI controller
                SimpleLogger.LogInfo("Getting UI Controller");
                // The UiController receives the window and its Dispatcher. The ILogger resolved
                // here is the same singleton FileLogger instance that the Launcher receives below.
                var uiController = new UiController(services.GetRequiredService<ILogger>(), window.Dispatcher, window);
                var viewModel = uiController.ViewModel;
                SimpleLogger.LogInfo("UI Controller obtained successfully");

                // Get launcher
                SimpleLogger.LogInfo("Getting Launcher");
                // Built by hand rather than resolved from the container, because it needs
                // uiController, which is not registered in the container.
                var launcher = new Launcher(services.GetRequiredService<ILogger>(), services.GetRequiredService<ILocalStore>(), services.GetRequiredService<IConfigProvider>(), services.GetRequiredService<IManifestProvider>(), 
                    services.GetRequiredService<IUpdatePlanner>(), services.GetRequiredService<IDownloader>(), services.GetRequiredService<IApplier>(), uiController, 
                    services.GetRequiredService<IOneDriveGuard>(), services.GetRequiredService<ISelfUpdateService>());
                SimpleLogger.LogInfo("Launcher obtained successfully");

                // Setup window
                SimpleLogger.LogInfo("Binding ViewModel to MainWindow");
                // Set before Show, so bindings resolve against the view model on first render.
                window.DataContext = viewModel;
                
                // Pass logo from XAML to view model
                if (window.LogoSource != null)
                {
                    // The logo is copied only when the window exposes one; otherwise the view
                    // model keeps its existing value.
                    viewModel.LogoSource = window.LogoSource;
                }
                
                SimpleLogger.LogInfo("DataContext set successfully");

                // Setup commands
                SimpleLogger.LogInfo("Setting up commands");
                
                // Each retry starts another RunAsync on the thread pool without awaiting it.
                // Exceptions from that run are not caught here and reach only the
                // UnobservedTaskException handler.
                viewModel.RetryCommand = new Dubbing_Studio.UI.ViewModels.RelayCommand(() =>
                {
                    SimpleLogger.LogInfo("Retry command triggered");
                    _ = Task.Run(async () => await launcher.RunAsync());
                }, null);
                
                viewModel.OpenLogCommand = new Dubbing_Studio.UI.ViewModels.RelayCommand(() =>
                {
                    SimpleLogger.LogInfo("OpenLog command triggered");
                    OpenLogFile();
                }, null);
                
                viewModel.ExitCommand = new Dubbing_Studio.UI.ViewModels.RelayCommand(() =>
                {
                    SimpleLogger.LogInfo("Exit command triggered");
                    // Shutdown makes app.Run return, which lets RunWpf go on to await the launcher
                    // task.
                    app.Shutdown();
                }, null);

                SimpleLogger.LogInfo("Commands setup complete");

                // Show window
                SimpleLogger.LogInfo("Showing MainWindow");
                window.Show();
                SimpleLogger.LogInfo("MainWindow shown successfully");

                // Start launcher in background
                SimpleLogger.LogInfo("Starting launcher in background");
                // Started after Show and before Run, so the UI thread is free to enter the message
                // loop. The inner catch logs every exception, so the task awaited below completes
                // normally.
                var launcherTask = Task.Run(async () =>
                {
                    try
                    {
                        SimpleLogger.LogInfo("Background launcher started");
                        await launcher.RunAsync();
                        SimpleLogger.LogInfo("Background launcher completed");
                    }
                    catch (Exception ex)
                    {
                        SimpleLogger.LogError($"Background launcher error: {ex.Message}");
                        SimpleLogger.LogError($"Stack trace: {ex.StackTrace}");
                    }
                });

                // Run application
                SimpleLogger.LogInfo("Starting WPF Application.Run()");
                // Blocks until the application shuts down, either through the Exit command or,
                // under WPF's default shutdown mode, when the last window closes.
                app.Run();
                SimpleLogger.LogInfo("WPF Application.Run() completed");

                // Wait for launcher to complete
                SimpleLogger.LogInfo("Waiting for background launcher to complete");
                try
                {
                    // Main does not return until the initial launcher run has finished, even after
                    // the window is gone.
                    await launcherTask;
                    SimpleLogger.LogInfo("Background launcher task completed");
                }
                catch (Exception ex)
                {
                    SimpleLogger.LogError($"Error waiting for launcher task: {ex.Message}");
                }

                return 0;
            }
            catch (Exception ex)
            {
                SimpleLogger.LogError($"WPF mode error: {ex.Message}");
                SimpleLogger.LogError($"Stack trace: {ex.StackTrace}");
                
                // The error text is fixed Russian, not taken from LocalizationManager.
                WpfMessageBox.Show($"Ошибка запуска WPF: {ex.Message}", "Ошибка", WpfMessageBoxButton.OK, WpfMessageBoxImage.Error);
                return 1;
            }
        }

        /// <summary>
        /// Each registration is a singleton for the life of the returned provider. The four
        /// IDownloadStrategy entries accumulate: resolving IEnumerable&lt;IDownloadStrategy&gt;
        /// yields all four in registration order, while resolving a single IDownloadStrategy yields
        /// the last one, PresignedDownloadStrategy.
        /// </summary>
        private static IServiceProvider SetupServices()
        {
            var services = new ServiceCollection();
            
            services.AddSingleton<ILogger, FileLogger>();
            services.AddSingleton<ILocalStore, LocalStore>();
            services.AddSingleton<IHttpClient, RetryHttpClient>();
            services.AddSingleton<ISignatureVerifier, SignatureVerifier>();
            services.AddSingleton<IJunctionManager, JunctionManager>();
            services.AddSingleton<IProcessInspector, ProcessInspector>();
            services.AddSingleton<IPatchApplier, PatchApplier>();
            services.AddSingleton<IPlatformDetector, PlatformDetector>();
            services.AddSingleton<ISelfUpdateService, SelfUpdateService>();
            services.AddSingleton<ISelfRelocator, SelfRelocator>();
            services.AddSingleton<IOneDriveController, OneDriveController>();
            services.AddSingleton<IOneDriveGuard, OneDriveGuard>();
            services.AddSingleton<IDownloadStrategy, ApiDownloadStrategy>();
            services.AddSingleton<IDownloadStrategy, MediaDownloadStrategy>();
            services.AddSingleton<IDownloadStrategy, CdnDownloadStrategy>();
            services.AddSingleton<IDownloadStrategy, PresignedDownloadStrategy>();
            services.AddSingleton<IConfigProvider, ConfigProvider>();
            services.AddSingleton<IManifestProvider, ManifestProvider>();
            services.AddSingleton<IUpdatePlanner, UpdatePlanner>();
            services.AddSingleton<IDownloader, Downloader>();
            services.AddSingleton<IApplier, Applier>();
            
            return services.BuildServiceProvider();
        }

        /// <summary>
        /// Stops processes running the old executable, pauses, then removes only the executable and
        /// the data folder. The old directory itself and anything else in it stay in place. Every
        /// failure is logged rather than thrown.
        /// </summary>
        private static void CleanupOldLauncher(string oldPath)
        {
            try
            {
                // A blank or missing path is treated as nothing to clean, not as an error.
                if (string.IsNullOrWhiteSpace(oldPath) || !Directory.Exists(oldPath))
                {
                    SimpleLogger.LogInfo($"Old launcher directory not found, skipping cleanup: {oldPath}");
                    return;
                }

                SimpleLogger.LogInfo($"Starting cleanup of old launcher at: {oldPath}");

                // Kill any process running from the old EXE path to release locks (but not current)
                try
                {
                    // The process-id check stops this process from killing itself when it runs
                    // from the very path being cleaned.
                    int currentPid = Environment.ProcessId;
                    var expectedExe = Path.Combine(oldPath, "Dubbing Studio.exe");
                    // Processes are matched by name first, then by full module path, ignoring
                    // case. Reading MainModule can throw for some processes, and the inner catch
                    // skips those. Every Process object is disposed, and Kill with
                    // entireProcessTree also ends child processes.
                    foreach (var p in Process.GetProcessesByName("Dubbing Studio"))
                    {
                        try
                        {
                            var mainPath = p.MainModule?.FileName;
                            if (!string.IsNullOrEmpty(mainPath) && mainPath.Equals(expectedExe, StringComparison.OrdinalIgnoreCase) && p.Id != currentPid)
                            {
                                p.Kill(entireProcessTree: true);
                            }
                        }
                        catch { }
                        finally { p.Dispose(); }
                    }
                }
                catch (Exception killEx)
                {
                    SimpleLogger.LogWarning($"Failed to terminate old launcher by path: {killEx.Message}");
                }

                // Wait a moment for processes to exit
                Thread.Sleep(1500);

                // Delete only our known files/folders to avoid touching junction targets
                var oldExe = Path.Combine(oldPath, "Dubbing Studio.exe");
                // The fixed 1500 ms pause above gives killed processes time to release file
                // handles before deletion begins.
                var oldData = Path.Combine(oldPath, "Dubbing Studio Files");

                if (File.Exists(oldExe))
                {
                    SimpleLogger.LogInfo($"Deleting old executable: {oldExe}");
                    // The boolean result is ignored; failed attempts show up only in the helper's
                    // warnings.
                    SafeDeleteFile(oldExe);
                }

                if (Directory.Exists(oldData))
                {
                    SimpleLogger.LogInfo($"Deleting old data folder: {oldData}");
                    SafeDeleteDirectory(oldData);
                }

                SimpleLogger.LogInfo("Old launcher cleanup completed (targeted).");
            }
            catch (Exception cleanupEx)
            {
                SimpleLogger.LogError($"Error during old launcher cleanup: {cleanupEx.Message}");
            }
        }

        /// <summary>
        /// LongRunning gives the work its own background thread instead of a pool thread, so the
        /// sleeps and retries hold no pool thread and do not keep the process alive. The task is
        /// not stored, and nothing awaits it.
        /// </summary>
        private static void StartBackgroundCleanup(string oldPath)
        {
            // Run cleanup on a background thread that will not block the application lifetime
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // The thread is named so that its log lines can be told apart.
                    Thread.CurrentThread.Name = "CleanupOldLauncher";
                    // Lower thread priority to let the app remain responsive
                    Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                    SimpleLogger.LogInfo("Background cleanup thread started.");
                    CleanupOldLauncher(oldPath);
                    SimpleLogger.LogInfo("Background cleanup thread finished.");
                }
                catch (Exception ex)
                {
                    SimpleLogger.LogWarning($"Background cleanup failed: {ex.Message}");
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Returns false for paths containing a double quote, percent sign or exclamation mark.
        /// Inside cmd.exe's quoted argument, those characters could end the quote or trigger
        /// variable expansion.
        /// </summary>
        private static bool IsSafeForShell(string path)
        {
            return path.IndexOfAny(new[] { '"', '%', '!' }) < 0;
        }

        /// <summary>
        /// Tries up to attempts times, sleeping 250 ms times the attempt number after each failure.
        /// With the default of 6, that is 250+500+750+1000+1250+1500 = 5250 ms, including a sleep
        /// after the last attempt. Then cmd.exe del is tried. The result is whether the file is
        /// gone.
        /// </summary>
        private static bool SafeDeleteFile(string filePath, int attempts = 6)
        {
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                try
                {
                    // Clearing the read-only attribute first avoids the
                    // UnauthorizedAccessException File.Delete throws on read-only files.
                    try { File.SetAttributes(filePath, FileAttributes.Normal); } catch { }
                    // File.Delete does not throw for a missing file, so an absent path returns
                    // true on the first attempt.
                    File.Delete(filePath);
                    return true;
                }
                catch (IOException)
                {
                    Thread.Sleep(250 * attempt);
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    Thread.Sleep(250 * attempt);
                    continue;
                }
                catch (Exception ex)
                {
                    // Only unexpected exception types are logged; IO and access errors retry
                    // without a log line.
                    SimpleLogger.LogWarning($"File delete failed (attempt {attempt}): {filePath} -> {ex.Message}");
                    Thread.Sleep(250 * attempt);
                    continue;
                }
            }

            // Fallback to cmd.exe del
            try
            {
                if (IsSafeForShell(filePath))
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = $"/c del /f /q \"{filePath}\"",
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                    using (var proc = Process.Start(psi))
                    {
                        // Waits at most 3 s. If del is still running after that, the check below
                        // reflects the file's state at that moment.
                        proc?.WaitForExit(3000);
                    }
                }
            }
            catch { }

            return !File.Exists(filePath);
        }

        /// <summary>
        /// Uses the same retry-then-cmd pattern with 300 ms steps: 300+600+900+1200+1500+1800 =
        /// 6300 ms by default. A directory that is missing at call time makes enumeration throw
        /// DirectoryNotFoundException, which is an IOException. It therefore goes through all
        /// retries and the fallback before returning true.
        /// </summary>
        private static bool SafeDeleteDirectory(string dirPath, int attempts = 6)
        {
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                try
                {
                    // Clear read-only attributes recursively first
                    foreach (var file in Directory.EnumerateFiles(dirPath, "*", SearchOption.AllDirectories))
                    {
                        try { File.SetAttributes(file, FileAttributes.Normal); } catch { }
                    }
                    // The recursive delete runs only after every file's attributes are reset,
                    // because a read-only file inside the tree makes it throw.
                    Directory.Delete(dirPath, recursive: true);
                    return true;
                }
                catch (IOException)
                {
                    Thread.Sleep(300 * attempt);
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    Thread.Sleep(300 * attempt);
                    continue;
                }
                catch (Exception ex)
                {
                    SimpleLogger.LogWarning($"Dir delete failed (attempt {attempt}): {dirPath} -> {ex.Message}");
                    Thread.Sleep(300 * attempt);
                    continue;
                }
            }

            // Fallback to cmd.exe rmdir /s /q
            try
            {
                if (IsSafeForShell(dirPath))
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = $"/c rmdir /s /q \"{dirPath}\"",
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                    using (var proc = Process.Start(psi))
                    {
                        // rmdir is given up to 5 s, longer than del's 3 s. After that, the method
                        // reports whether the directory still exists.
                        proc?.WaitForExit(5000);
                    }
                }
            }
            catch { }

            return !Directory.Exists(dirPath);
        }

        /// <summary>
        /// The path is built the same way as SimpleLogger's log path, so it points at the file the
        /// launcher writes. The shell opens it with whatever program is associated with .log files.
        /// </summary>
        private static void OpenLogFile()
        {
            try
            {
                var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dubbing Studio Files", "Launcher.log");
                if (File.Exists(logPath))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = logPath,
                        UseShellExecute = true
                    });
                }
                else
                {
                    WpfMessageBox.Show("Файл лога не найден", "Информация", WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                WpfMessageBox.Show($"Не удалось открыть файл лога: {ex.Message}", "Ошибка", WpfMessageBoxButton.OK, WpfMessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Plays a fixed script on a LauncherViewModel: startup, checking, simulated download progress,
    /// applying, success. Only Task.Delay pauses separate the steps, and no real work is done.
    /// </summary>
    public class SimpleLauncher
    {
        private readonly Dubbing_Studio.UI.ViewModels.LauncherViewModel _viewModel;

        public SimpleLauncher(Dubbing_Studio.UI.ViewModels.LauncherViewModel viewModel)
        {
            _viewModel = viewModel;
        }

        /// <summary>
        /// About 8.7 s in total: 1 + 2 + 11 × 0.2 + 1.5 + 2 seconds. Every exception, including one
        /// from the view model calls, ends in the Error state with the exception message as detail.
        /// </summary>
        public async Task RunAsync()
        {
            try
            {
                SimpleLogger.LogInfo("SimpleLauncher.RunAsync started");
                
                SimpleLogger.LogInfo("Setting startup state");
                _viewModel.SetState(Dubbing_Studio.UI.ViewModels.LauncherState.Startup, "Запуск лаунчера...", "");
                
                SimpleLogger.LogInfo("Waiting 1 second");
                await Task.Delay(1000);
                
                SimpleLogger.LogInfo("Setting checking updates state");
                _viewModel.SetState(Dubbing_Studio.UI.ViewModels.LauncherState.CheckingUpdates, "Проверка обновлений...", "Подключение к серверу");
                
                SimpleLogger.LogInfo("Waiting 2 seconds");
                await Task.Delay(2000);
                
                SimpleLogger.LogInfo("Setting downloading state");
                _viewModel.SetState(Dubbing_Studio.UI.ViewModels.LauncherState.Downloading, "Загрузка обновлений...", "Подготовка файлов");
                
                SimpleLogger.LogInfo("Starting progress simulation");
                // Simulate progress
                for (int i = 0; i <= 100; i += 10)
                {
                    SimpleLogger.LogDebug($"Progress: {i}%");
                    // The loop reports 0, 10, … 100, which is 11 updates 200 ms apart. The speed
                    // and remaining-time strings stay constant.
                    _viewModel.UpdateProgress(i, $"Файл {i / 10 + 1}/10", "1.2 MB/s", "2m 30s");
                    await Task.Delay(200);
                }
                
                SimpleLogger.LogInfo("Setting applying state");
                _viewModel.SetState(Dubbing_Studio.UI.ViewModels.LauncherState.Applying, "Применение обновлений...", "Установка новой версии");
                
                SimpleLogger.LogInfo("Waiting 1.5 seconds");
                await Task.Delay(1500);
                
                SimpleLogger.LogInfo("Showing success");
                // ShowSuccess comes before the final SetState, so the success message stays
                // visible for 2 s before the last state replaces it.
                _viewModel.ShowSuccess("Обновление завершено успешно!");
                
                SimpleLogger.LogInfo("Waiting 2 seconds");
                await Task.Delay(2000);
                
                SimpleLogger.LogInfo("Setting final success state");
                _viewModel.SetState(Dubbing_Studio.UI.ViewModels.LauncherState.Success, "Запуск Dubbing Studio...", "Приложение готово к работе");
                
                SimpleLogger.LogInfo("SimpleLauncher.RunAsync completed successfully");
            }
            catch (Exception ex)
            {
                SimpleLogger.LogError($"SimpleLauncher error: {ex.Message}");
                SimpleLogger.LogError($"Stack trace: {ex.StackTrace}");
                _viewModel.SetState(Dubbing_Studio.UI.ViewModels.LauncherState.Error, "Ошибка", ex.Message);
            }
        }
    }

    /// <summary>
    /// Process-wide static logger. One lock serializes writes from every thread in this process,
    /// and each entry opens, appends to and closes the file again.
    /// </summary>
    public static class SimpleLogger
    {
        private static readonly object _lock = new object();
        private static readonly string _logPath;

        static SimpleLogger()
        {
            // Runs once, on first use of any member. CreateDirectory does nothing if the folder
            // exists. If this throws, the type becomes unusable and every later logging call
            // throws TypeInitializationException.
            _logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dubbing Studio Files", "Launcher.log");
            Directory.CreateDirectory(Path.GetDirectoryName(_logPath));
        }

        public static void LogInfo(string message)
        {
            Log("INFO", message);
        }

        public static void LogError(string message)
        {
            Log("ERROR", message);
        }

        public static void LogWarning(string message)
        {
            Log("WARN", message);
        }

        public static void LogDebug(string message)
        {
            Log("DEBUG", message);
        }

        private static void Log(string level, string message)
        {
            try
            {
                lock (_lock)
                {
                    // Entries look like "[<UTC time to the millisecond>] [WARN] [T5] message". The
                    // managed thread id tells apart lines from the UI, background and cleanup
                    // threads.
                    var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    var threadId = Thread.CurrentThread.ManagedThreadId;
                    var logEntry = $"[{timestamp}] [{level}] [T{threadId}] {message}{Environment.NewLine}";
                    File.AppendAllText(_logPath, logEntry);
                }
            }
            catch (Exception ex)
            {
                // Fallback to console in silent mode if file logging fails
                var isSilent = Environment.GetCommandLineArgs().Contains("--silent");
                // Write failures never reach callers. Only when the process's own command line
                // contains --silent is a console line printed; otherwise the entry is lost.
                if (isSilent)
                {
                    Console.WriteLine($"LOG ERROR: {ex.Message}");
                }
            }
        }
    }
}
