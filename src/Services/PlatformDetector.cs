using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services
{
    // SKELETON
    public class PlatformDetector : IPlatformDetector
    {
        public PlatformDetector() { }
        public string DetectPlatform() => throw new NotImplementedException();
        public string DetectPlatformAnyCpu() => throw new NotImplementedException();
        public string GetPlatformInfo() => throw new NotImplementedException();
        public bool IsPlatformSupported() => throw new NotImplementedException();
        public string[] GetSupportedPlatforms() => throw new NotImplementedException();
    }
}
