using Avalonia;
using Velopack;
using ZalvoVo.Desktop.Core.Platform.Desktop;
using ZalvoVo.Desktop.Core.Updates;

namespace ZalvoVo.Desktop;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Velopack first: install, update and uninstall hooks run and exit here.
        VelopackApp.Build()
            .OnAfterUpdateFastCallback(_ => UpdateService.MarkJustUpdated())
            .Run();

        // One copy per user: a second start wakes the first and leaves.
        SingleInstance.Current = SingleInstance.Acquire(args);
        if (!SingleInstance.Current.IsPrimary)
        {
            SingleInstance.Current.SignalPrimary(args);
            return 0;
        }

        // The crash hooks go in once the platform is set up, which the UI thread's hook needs.
        return BuildAvaloniaApp().AfterSetup(_ => CrashHandler.Install()).StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
