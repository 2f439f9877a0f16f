/*
 * Bridges background update work to the WPF launcher window. Each public method forwards to a
 * LauncherViewModel this class owns. The call runs at once on the dispatcher thread and is
 * otherwise queued through SafeBeginInvoke. State, success and error calls also append a
 * timestamped line to the view model's log, and errors bring the main window to the front. Queued
 * calls run later, so a caller off the UI thread returns before the view model reflects the
 * change.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Dubbing_Studio.UI.ViewModels;

namespace Dubbing_Studio.Services
{
    public class UiController : IUiController
    {
        private readonly LauncherViewModel _viewModel;
        private readonly ILogger _logger;
        /// <summary>
        /// Falls back to the application's dispatcher when none is passed; every public method
        /// calls CheckAccess on it.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        private readonly Window _mainWindow;
        
        public LauncherViewModel ViewModel => _viewModel;
        
        public event EventHandler RetryRequested;
        public event EventHandler OpenLogRequested;
        public event EventHandler ExitRequested;
        
        public UiController(ILogger logger, Dispatcher dispatcher, Window mainWindow)
        {
            _logger = logger;
            _dispatcher = dispatcher ?? Application.Current.Dispatcher;
            _mainWindow = mainWindow;
            // Created here and exposed through ViewModel for binding.
            _viewModel = new LauncherViewModel();
        }
        
        /// <summary>
        /// Prefers the stored dispatcher, then the application's, and runs the action inline on the
        /// calling thread only when both are missing or shutting down. The try covers the queuing
        /// call and that inline run; an exception thrown later by a queued action surfaces on the
        /// dispatcher thread, not here.
        /// </summary>
        private void SafeBeginInvoke(Action action)
        {
            try
            {
                if (_dispatcher != null && !_dispatcher.HasShutdownStarted)
                {
                    _dispatcher.BeginInvoke(action);
                }
                else if (Application.Current?.Dispatcher != null && !Application.Current.Dispatcher.HasShutdownStarted)
                {
                    Application.Current.Dispatcher.BeginInvoke(action);
                }
                else
                {
                    // Last resort: try to invoke directly (may block)
                    action();
                }
            }
            catch (Exception ex)
            {
                // Don't let UI updates crash the app
                _logger.LogError($"Failed to invoke UI action: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Logs every call, even with an empty message, but adds a view-model log line only for a
        /// non-empty one; "Checking" at 14:05:09 UTC becomes "[14:05:09] Checking".
        /// </summary>
        public void SetState(LauncherState state, string message = "", string detail = "")
        {
            _logger.LogInfo($"UI State: {state} - {message}");
            
            if (_dispatcher.CheckAccess())
            {
                _viewModel.SetState(state, message, detail);
                if (!string.IsNullOrEmpty(message))
                {
                    _viewModel.AddLogLine($"[{DateTime.UtcNow:HH:mm:ss}] {message}");
                }
            }
            else
            {
                // In this branch the timestamp is taken when the lambda runs, so it can trail the
                // call slightly.
                SafeBeginInvoke(() =>
                {
                    _viewModel.SetState(state, message, detail);
                    if (!string.IsNullOrEmpty(message))
                    {
                        _viewModel.AddLogLine($"[{DateTime.UtcNow:HH:mm:ss}] {message}");
                    }
                });
            }
        }
        
        /// <summary>
        /// Arguments are captured by the closure, and calls queued from one worker thread at the
        /// same priority run on the UI thread in the order they were made.
        /// </summary>
        public void UpdateProgress(double progress, string currentFile = "", string speed = "", string eta = "")
        {
            if (_dispatcher.CheckAccess())
            {
                _viewModel.UpdateProgress(progress, currentFile, speed, eta);
            }
            else
            {
                SafeBeginInvoke(() =>
                {
                    _viewModel.UpdateProgress(progress, currentFile, speed, eta);
                });
            }
        }
        
        public void InitializeDownloadProgress(long totalBytes)
        {
            if (_dispatcher.CheckAccess())
            {
                _viewModel.InitializeDownloadProgress(totalBytes);
            }
            else
            {
                SafeBeginInvoke(() =>
                {
                    _viewModel.InitializeDownloadProgress(totalBytes);
                });
            }
        }
        
        public void UpdateClientVersion(string version, string source)
        {
            if (_dispatcher.CheckAccess())
            {
                _viewModel.UpdateClientVersion(version, source);
            }
            else
            {
                SafeBeginInvoke(() =>
                {
                    _viewModel.UpdateClientVersion(version, source);
                });
            }
        }
        
        /// <summary>
        /// Logs first, then sets the Error state and writes the message, plus an indented detail
        /// line when detail is given.
        /// </summary>
        public void ShowError(string message, string detail = "")
        {
            _logger.LogError($"UI Error: {message} - {detail}");
            if (_dispatcher.CheckAccess())
            {
                _viewModel.SetState(LauncherState.Error, message, detail);
                _viewModel.AddLogLine($"[{DateTime.UtcNow:HH:mm:ss}] ОШИБКА: {message}");
                if (!string.IsNullOrEmpty(detail))
                {
                    _viewModel.AddLogLine($"  {detail}");
                }
                
                // Ensure window is visible and brought to front
                try
                {
                    // Turning Topmost on and then off lifts a visible window above others without
                    // leaving it pinned; a hidden window is left alone, and any failure is only
                    // logged.
                    if (_mainWindow != null && _mainWindow.IsVisible)
                    {
                        _mainWindow.Topmost = true;
                        _mainWindow.Activate();
                        _mainWindow.Focus();
                        _mainWindow.Topmost = false;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Failed to activate main window: {ex.Message}");
                }
            }
            else
            {
                // Same steps as the direct branch, run later on the dispatcher thread.
                SafeBeginInvoke(() =>
                {
                    _viewModel.SetState(LauncherState.Error, message, detail);
                    _viewModel.AddLogLine($"[{DateTime.UtcNow:HH:mm:ss}] ОШИБКА: {message}");
                    if (!string.IsNullOrEmpty(detail))
                    {
                        _viewModel.AddLogLine($"  {detail}");
                    }
                    
                    // Ensure window is visible and brought to front
                    try
                    {
                        if (_mainWindow != null && _mainWindow.IsVisible)
                        {
                            _mainWindow.Topmost = true;
                            _mainWindow.Activate();
                            _mainWindow.Focus();
                            _mainWindow.Topmost = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"Failed to activate main window: {ex.Message}");
                    }
                });
            }
        }
        
        /// <summary>
        /// A null or empty message still switches to Success but adds no log line.
        /// </summary>
        public void ShowSuccess(string message = null)
        {
            _logger.LogInfo($"UI Success: {message}");
            if (_dispatcher.CheckAccess())
            {
                _viewModel.SetState(LauncherState.Success, message, "");
                if (!string.IsNullOrEmpty(message))
                {
                    _viewModel.AddLogLine($"[{DateTime.UtcNow:HH:mm:ss}] ✅ {message}");
                }
            }
            else
            {
                SafeBeginInvoke(() =>
                {
                    _viewModel.SetState(LauncherState.Success, message, "");
                    if (!string.IsNullOrEmpty(message))
                    {
                        _viewModel.AddLogLine($"[{DateTime.UtcNow:HH:mm:ss}] ✅ {message}");
                    }
                });
            }
        }
        
        /// <summary>
        /// Adds the text as given, with no timestamp, unlike the state and message methods.
        /// </summary>
        public void AddLogLine(string message)
        {
            if (_dispatcher.CheckAccess())
            {
                _viewModel.AddLogLine(message);
            }
            else
            {
                SafeBeginInvoke(() =>
                {
                    _viewModel.AddLogLine(message);
                });
            }
        }
    }
}
