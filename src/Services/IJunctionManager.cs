/*
 * Contract for creating, deleting, detecting and resolving junctions between directory paths.
 */
using System.Threading.Tasks;

namespace Dubbing_Studio.Services;

public interface IJunctionManager
{
    Task CreateJunctionAsync(string junctionPath, string targetPath);
    Task DeleteJunctionAsync(string junctionPath);
    bool IsJunction(string path);
    string? GetJunctionTarget(string junctionPath);
}
