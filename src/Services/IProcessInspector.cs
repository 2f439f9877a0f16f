/*
 * Contract for checking whether a named process runs and waiting, with a timeout, for it to exit.
 */
using System;
using System.Threading.Tasks;

namespace Dubbing_Studio.Services;

public interface IProcessInspector
{
    Task<bool> IsClientRunningAsync(string processName);
    Task WaitForClientToCloseAsync(string processName, TimeSpan timeout);
}
