using System.Windows;

namespace Dubbing_Studio.Views;

// SKELETON
public partial class OneDriveDialog : Window
{
    public enum DialogAction { Move, Pause, Continue }
    public DialogAction SelectedAction { get; private set; }
    public OneDriveDialog(string message, string title, string moveButton, string pauseButton, string continueButton) { InitializeComponent(); }
}
