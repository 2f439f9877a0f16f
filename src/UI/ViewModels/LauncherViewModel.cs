/*
 * Holds everything the main window binds to, as properties that raise PropertyChanged through Set,
 * which ignores a write equal to the current value. Read-only state changes through grouped
 * methods such as SetState, UpdateProgress and ShowSuccess, while the commands and the logo keep
 * public setters. Each property that actually changes raises its own event, so one method call can
 * raise several.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Media;

namespace Dubbing_Studio.UI.ViewModels;

/// <summary>
/// What the main window shows. It is changed only on the UI thread (UiController dispatches).
/// </summary>
public class LauncherViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Strings start empty rather than null, so bound text shows nothing before the first update.
    /// </summary>
    private LauncherState _state = LauncherState.Startup;
    private string _message = "";
    private string _detail = "";
    private double _progressPercent;
    private string _currentFile = "";
    private string _speed = "";
    private string _eta = "";
    private string _clientVersion = "";
    private ICommand? _retryCommand;
    private ICommand? _openLogCommand;
    private ICommand? _exitCommand;
    private ImageSource? _logoSource;

    public event PropertyChangedEventHandler? PropertyChanged;

    public LauncherState State { get => _state; private set => Set(ref _state, value); }
    public string Message { get => _message; private set => Set(ref _message, value); }
    public string Detail { get => _detail; private set => Set(ref _detail, value); }
    public double ProgressPercent { get => _progressPercent; private set => Set(ref _progressPercent, value); }
    public string CurrentFile { get => _currentFile; private set => Set(ref _currentFile, value); }
    public string Speed { get => _speed; private set => Set(ref _speed, value); }
    public string Eta { get => _eta; private set => Set(ref _eta, value); }
    public string ClientVersion { get => _clientVersion; private set => Set(ref _clientVersion, value); }
    /// <summary>
    /// The collection raises its own change events, so AddLogLine needs no PropertyChanged.
    /// </summary>
    public ObservableCollection<string> LogLines { get; } = new ObservableCollection<string>();

    // Program sets the commands and the logo after the DataContext, so these notify as well.
    public ICommand? RetryCommand { get => _retryCommand; set => Set(ref _retryCommand, value); }
    public ICommand? OpenLogCommand { get => _openLogCommand; set => Set(ref _openLogCommand, value); }
    public ICommand? ExitCommand { get => _exitCommand; set => Set(ref _exitCommand, value); }
    public ImageSource? LogoSource { get => _logoSource; set => Set(ref _logoSource, value); }

    /// <summary>
    /// Raises up to three events, in the order State, Message, Detail; a property that already
    /// holds the given value raises nothing.
    /// </summary>
    public void SetState(LauncherState state, string message, string detail)
    {
        State = state;
        Message = message;
        Detail = detail;
    }

    public void UpdateProgress(double percent, string currentFile, string speed, string eta)
    {
        ProgressPercent = percent;
        CurrentFile = currentFile;
        Speed = speed;
        Eta = eta;
    }

    /// <summary>
    /// Progress is a percentage, so a new download of any size starts again from 0.
    /// </summary>
    public void InitializeDownloadProgress(long totalBytes)
    {
        UpdateProgress(0, "", "", "");
    }

    public void UpdateClientVersion(string version, string source)
    {
        // For version "1.4.0" and source "server" this shows "1.4.0 (server)".
        ClientVersion = $"{version} ({source})";
    }

    public void AddLogLine(string line)
    {
        LogLines.Add(line);
    }

    public void ShowSuccess(string message)
    {
        // Empties Detail, so no earlier detail text stays under the success message.
        SetState(LauncherState.Success, message, "");
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so each setter reports itself. The
    /// default comparer compares strings by value and RelayCommand, which does not override Equals,
    /// by reference, so assigning a new command object always raises an event.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
