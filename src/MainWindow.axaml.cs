using Avalonia.Controls;

namespace ZalvoVo.Desktop;

/// <summary>The one window: it shows whichever root screen the RootViewModel routes to.</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
