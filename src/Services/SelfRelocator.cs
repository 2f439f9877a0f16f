using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services
{
    // SKELETON
    public class SelfRelocator : ISelfRelocator
    {
        public SelfRelocator(ILogger logger) { }
        public Task RelocateAndRelaunchAsync(string sourceDir, string targetDir, string exeName) => throw new NotImplementedException();
    }
}
