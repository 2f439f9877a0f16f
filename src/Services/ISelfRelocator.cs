/*
 * Contract for moving files from a source to a target directory and relaunching a named
 * executable.
 */
using System.Threading.Tasks;

namespace Dubbing_Studio.Services;

public interface ISelfRelocator
{
    Task RelocateAndRelaunchAsync(string sourceDir, string targetDir, string exeName);
}
