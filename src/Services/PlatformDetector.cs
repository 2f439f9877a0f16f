using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Dubbing_Studio.Services
{
    /// <summary>
    /// Platform names follow the .NET runtime identifiers, such as "win-x64".
    /// </summary>
    public class PlatformDetector : IPlatformDetector
    {
        public string DetectPlatform() => GetPlatformName(RuntimeInformation.ProcessArchitecture);

        /// <summary>
        /// Uses the OS architecture, so a 32-bit process on 64-bit Windows reports "win-x64".
        /// </summary>
        public string DetectPlatformAnyCpu() => GetPlatformName(RuntimeInformation.OSArchitecture);

        public string GetPlatformInfo()
        {
            return $"{RuntimeInformation.OSDescription}, OS architecture {RuntimeInformation.OSArchitecture}, process architecture {RuntimeInformation.ProcessArchitecture}, platform {DetectPlatform()}";
        }

        public bool IsPlatformSupported() => GetSupportedPlatforms().Contains(DetectPlatform());

        public string[] GetSupportedPlatforms() => new[] { "win-x64", "win-x86", "win-arm64" };

        private static string GetPlatformName(Architecture architecture)
        {
            var os = OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux";
            return $"{os}-{architecture.ToString().ToLowerInvariant()}";
        }
    }
}
