/*
 * Contract between launcher logic and its UI. It covers state and progress updates, showing the
 * client version, errors, success and log lines, and raises retry, open-log and exit events back
 * to the caller.
 */
using System;
using Dubbing_Studio.UI.ViewModels;

namespace Dubbing_Studio.Services;

public interface IUiController
{
    LauncherViewModel ViewModel { get; }
    void SetState(LauncherState state, string message = "", string detail = "");
    void UpdateProgress(double progress, string currentFile = "", string speed = "", string eta = "");
    void InitializeDownloadProgress(long totalBytes);
    void UpdateClientVersion(string version, string source);
    void ShowError(string message, string detail = "");
    void ShowSuccess(string message = "Готово!");
    void AddLogLine(string message);
    event EventHandler RetryRequested;
    event EventHandler OpenLogRequested;
    event EventHandler ExitRequested;
}
