using Avalonia.Controls;

namespace ProtonReplay.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loads the window's markup; code that reads its controls must run after this call.
    /// </summary>
    public MainWindow() => InitializeComponent();
}
