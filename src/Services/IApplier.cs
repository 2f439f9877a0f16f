/*
 * Contract for applying a manifest from a staging path, given its ETag.
 */
using System.Threading.Tasks;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services;

public interface IApplier
{
    Task ApplyUpdateAsync(Manifest manifest, string stagingPath, string etag);
}
