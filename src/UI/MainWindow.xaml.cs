using System.Windows;
using System.Windows.Media;

namespace Dubbing_Studio.UI;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Title = L.T("UI.WindowTitle", "Dubbing Studio");
        CurrentFileLabel.Text = L.T("UI.CurrentFile", "File:");
        SpeedLabel.Text = L.T("UI.Speed", "Speed:");
        EtaLabel.Text = L.T("UI.Eta", "Time left:");
        ClientVersionLabel.Text = L.T("UI.ClientVersion", "Client version:");
        RetryButton.Content = L.T("UI.RetryButton", "Retry");
        OpenLogButton.Content = L.T("UI.OpenLogButton", "Open log");
        ExitButton.Content = L.T("UI.ExitButton", "Exit");
    }

    /// <summary>
    /// The logo declared in the window's resources; Program hands it to the view model, which
    /// the logo image binds to.
    /// </summary>
    public ImageSource? LogoSource => Resources["Logo"] as ImageSource;
}
