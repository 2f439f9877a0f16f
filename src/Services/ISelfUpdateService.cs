/*
 * Contract for a single asynchronous check that returns a boolean outcome.
 */
using System.Threading.Tasks;

namespace Dubbing_Studio.Services;

public interface ISelfUpdateService
{
    Task<bool> CheckAndUpdateAsync();
}
