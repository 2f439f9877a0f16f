/*
 * Contract exposing a single asynchronous pause operation with no arguments.
 */
using System.Threading.Tasks;

namespace Dubbing_Studio.Services;

public interface IOneDriveController
{
    Task PauseTwoHoursAsync();
}
