/*
 * Starts the desktop app. Once the framework is ready, services are set up synchronously. The main
 * window is then built over a root view model, wired to desktop integration and re-authentication,
 * and shown. Background update checks begin only after the root's asynchronous start has finished.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Config;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Platform.Desktop;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        base.OnFrameworkInitializationCompleted();
        // Under any lifetime other than a classic desktop one, no services are set up and no
        // window opens.
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop) return;

        // Init sets the chosen culture (Loc.SetLanguage); the culture is async-local, so it is set
        // here, outside the async start, where the first await would undo it.
        Svc.Init(this);
        Start(desktop);
    }

    private async void Start(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var root = new RootViewModel();
        var main = new MainWindow
        {
            DataContext = root,
            Icon = BrandAssets.Icon,
            FlowDirection = Loc.Instance.IsRightToLeft
                ? Avalonia.Media.FlowDirection.RightToLeft : Avalonia.Media.FlowDirection.LeftToRight,
        };
        desktop.MainWindow = main;
        DesktopIntegration.Attach(desktop, main, () => Svc.Auth.SignOutAsync());
        Svc.Reauth.AttachTo(main);
        main.Show();

        // Update checks wait until the root view model's start has completed.
        await root.StartAsync();
        Svc.Updates.StartBackgroundChecks();
    }
}
