/*
 * Contract for reporting platform names, descriptive info and support status.
 */
namespace Dubbing_Studio.Services;

public interface IPlatformDetector
{
    string DetectPlatform();
    string DetectPlatformAnyCpu();
    string GetPlatformInfo();
    bool IsPlatformSupported();
    string[] GetSupportedPlatforms();
}
