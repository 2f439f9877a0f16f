using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Dubbing_Studio.Services
{
    /// <summary>
    /// Stops the OneDrive client and starts a hidden background job that relaunches it two hours
    /// later.
    /// </summary>
    public class OneDriveController : IOneDriveController
    {
        private readonly ILogger _logger;

        public OneDriveController(ILogger logger)
        {
            _logger = logger;
        }

        public async Task PauseTwoHoursAsync()
        {
            try
            {
                _logger.LogInfo("Starting OneDrive pause process");

                // Shutdown failures are logged and swallowed, so the restart is scheduled even if
                // OneDrive was not stopped.
                await TryGracefulShutdown();
                await ScheduleRestart();

                _logger.LogInfo("OneDrive pause process completed");
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error pausing OneDrive: {ex.Message}");
                _logger.LogError($"Stack trace: {ex.StackTrace}");
                throw;
            }
        }

        private async Task TryGracefulShutdown()
        {
            try
            {
                var oneDrivePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Microsoft",
                    "OneDrive",
                    "OneDrive.exe"
                );

                // Only the per-user install location is checked; OneDrive installed elsewhere is
                // treated as absent.
                if (!File.Exists(oneDrivePath))
                {
                    _logger.LogWarning($"OneDrive executable not found at: {oneDrivePath}");
                    return;
                }

                _logger.LogInfo("Attempting graceful OneDrive shutdown");
                
                using var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = oneDrivePath,
                        Arguments = "/shutdown",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    }
                };

                process.Start();
                await process.WaitForExitAsync();

                if (process.ExitCode != 0)
                {
                    _logger.LogWarning($"OneDrive graceful shutdown returned code: {process.ExitCode}");
                    return;
                }

                _logger.LogInfo("OneDrive graceful shutdown successful");
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"Failed graceful OneDrive shutdown: {ex.Message}");
            }
        }

        private async Task ScheduleRestart()
        {
            try
            {
                var oneDrivePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Microsoft",
                    "OneDrive",
                    "OneDrive.exe"
                );

                _logger.LogInfo("Scheduling OneDrive restart in 2 hours");
                
                // PowerShell ile 2 saat sonra başlatma
                var psCommand = $"Start-Sleep -Seconds 7200; Start-Process '{oneDrivePath.Replace("'", "''")}'";
                
                var psProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Arguments = $"-WindowStyle Hidden -Command \"{psCommand}\"",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };

                // Not awaited or disposed: the PowerShell process keeps running after this method
                // returns.
                psProcess.Start();
                _logger.LogInfo("OneDrive auto-restart scheduled for 2 hours from now");
                
                // PowerShell process fire-and-forget (arka planda çalışır)
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to schedule OneDrive restart: {ex.Message}");
                throw;
            }
        }
    }
}
