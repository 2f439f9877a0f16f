using System.Windows;

namespace Dubbing_Studio.Views;

/// <summary>
/// Asks what to do when the launcher runs from OneDrive. A button sets SelectedAction and closes
/// the dialog with DialogResult true.
/// </summary>
public partial class OneDriveDialog : Window
{
    public enum DialogAction { Move, Pause, Continue }

    public DialogAction SelectedAction { get; private set; }

    public OneDriveDialog(string message, string title, string moveButton, string pauseButton, string continueButton)
    {
        InitializeComponent();
        Title = title;
        MessageText.Text = message;
        MoveButton.Content = moveButton;
        PauseButton.Content = pauseButton;
        ContinueButton.Content = continueButton;
        MoveButton.Click += (s, e) => Choose(DialogAction.Move);
        PauseButton.Click += (s, e) => Choose(DialogAction.Pause);
        ContinueButton.Click += (s, e) => Choose(DialogAction.Continue);
    }

    private void Choose(DialogAction action)
    {
        SelectedAction = action;
        DialogResult = true;
    }
}
