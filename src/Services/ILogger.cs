/*
 * Logging contract with four severity levels, each taking a single message string.
 */
namespace Dubbing_Studio.Services;

public interface ILogger
{
    void LogInfo(string message);
    void LogWarning(string message);
    void LogError(string message);
    void LogDebug(string message);
}
