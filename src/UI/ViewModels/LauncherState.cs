/*
 * The launcher UI states, passed to IUiController.SetState together with optional message and
 * detail text.
 */
namespace Dubbing_Studio.UI.ViewModels;

public enum LauncherState
{
    Startup,
    CheckingUpdates,
    Downloading,
    Applying,
    Success,
    Error
}
