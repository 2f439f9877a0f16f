using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Media;

namespace Dubbing_Studio.UI.ViewModels;

// SKELETON
public class LauncherViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    public ICommand? RetryCommand { get; set; }
    public ICommand? OpenLogCommand { get; set; }
    public ICommand? ExitCommand { get; set; }
    public ImageSource? LogoSource { get; set; }
    public void SetState(LauncherState state, string message, string detail) => throw new System.NotImplementedException();
    public void UpdateProgress(double percent, string currentFile, string speed, string eta) => throw new System.NotImplementedException();
    public void InitializeDownloadProgress(long totalBytes) => throw new System.NotImplementedException();
    public void UpdateClientVersion(string version, string source) => throw new System.NotImplementedException();
    public void AddLogLine(string line) => throw new System.NotImplementedException();
    public void ShowSuccess(string message) => throw new System.NotImplementedException();
}
