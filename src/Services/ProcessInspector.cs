using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services
{
    // SKELETON
    public class ProcessInspector : IProcessInspector
    {
        public ProcessInspector(ILogger logger) { }
        public Task<bool> IsClientRunningAsync(string processName) => throw new NotImplementedException();
        public Task WaitForClientToCloseAsync(string processName, TimeSpan timeout) => throw new NotImplementedException();
    }
}
