using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Dubbing_Studio.Services
{
    /// <summary>
    /// The launcher and the client share a process name, so the current process never counts as
    /// the client.
    /// </summary>
    public class ProcessInspector : IProcessInspector
    {
        private readonly ILogger _logger;

        public ProcessInspector(ILogger logger)
        {
            _logger = logger;
        }

        public Task<bool> IsClientRunningAsync(string processName)
        {
            var processes = Process.GetProcessesByName(processName);
            var running = processes.Any(p => p.Id != Environment.ProcessId);
            foreach (var process in processes)
            {
                process.Dispose();
            }

            _logger.LogDebug($"Client {processName} running: {running}");
            return Task.FromResult(running);
        }

        /// <summary>
        /// Returns when the client is gone or the timeout has passed; the caller checks which.
        /// </summary>
        public async Task WaitForClientToCloseAsync(string processName, TimeSpan timeout)
        {
            _logger.LogInfo($"Waiting up to {timeout.TotalSeconds}s for {processName} to close");
            var stopwatch = Stopwatch.StartNew();
            while (await IsClientRunningAsync(processName) && stopwatch.Elapsed < timeout)
            {
                await Task.Delay(500);
            }
        }
    }
}
