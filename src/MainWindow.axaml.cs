using Avalonia.Controls;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Features.Settings;

namespace ZalvoVo.Desktop;

/// <summary>The one window: it shows whichever root screen the RootViewModel routes to.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Settings' "Check for updates" asks the update service.
        SettingsHooks.CheckForUpdates = Svc.Updates.CheckAndDescribeAsync;
        // Settings -> "Run setup again" opens the wizard in rerun mode over this window.
        SettingsHooks.RunSetupAgain = () => Setup.SetupWizardViewModel.RunAgainAsync(this);
    }
}
