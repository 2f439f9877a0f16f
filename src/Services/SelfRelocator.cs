using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Dubbing_Studio.Services
{
    /// <summary>
    /// Only the executable is copied; the copy gets "--cleanup-old" so that it removes the old
    /// executable and data folder once this process has exited.
    /// </summary>
    public class SelfRelocator : ISelfRelocator
    {
        private readonly ILogger _logger;

        public SelfRelocator(ILogger logger)
        {
            _logger = logger;
        }

        public Task RelocateAndRelaunchAsync(string sourceDir, string targetDir, string exeName)
        {
            var sourceExe = Path.Combine(sourceDir, exeName);
            var targetExe = Path.Combine(targetDir, exeName);
            _logger.LogInfo($"Relocating launcher: {sourceExe} -> {targetExe}");

            Directory.CreateDirectory(targetDir);
            File.Copy(sourceExe, targetExe, true);

            var startInfo = new ProcessStartInfo
            {
                FileName = targetExe,
                UseShellExecute = false,
                WorkingDirectory = targetDir
            };
            startInfo.ArgumentList.Add("--cleanup-old");
            startInfo.ArgumentList.Add(sourceDir);
            Process.Start(startInfo);

            _logger.LogInfo($"Relaunched launcher from {targetDir}");
            return Task.CompletedTask;
        }
    }
}
