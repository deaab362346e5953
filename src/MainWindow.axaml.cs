using Avalonia.Controls;

namespace ZalvoVo.Desktop;

/// <summary>The one window: it shows whichever root screen the RootViewModel routes to.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Settings -> "Run setup again" opens the wizard in rerun mode over this window.
        Features.Settings.SettingsHooks.RunSetupAgain = () => Setup.SetupWizardViewModel.RunAgainAsync(this);
    }
}
