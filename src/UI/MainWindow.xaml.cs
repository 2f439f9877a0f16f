using System.Windows;
using System.Windows.Media;

namespace Dubbing_Studio.UI;

// SKELETON
public partial class MainWindow : Window
{
    public MainWindow() { InitializeComponent(); }
    public ImageSource? LogoSource => LogoImage.Source;
}
