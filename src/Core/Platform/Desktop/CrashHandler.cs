using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace ZalvoVo.Desktop.Core.Platform.Desktop;

/// <summary>
/// The last line of defence. A failure on the UI thread is logged and shown in the crash notice,
/// which offers to carry on (not for a second crash within a minute) or to close. A failure that
/// ends the process is logged and leaves a marker, so the next start says what happened.
/// </summary>
public static class CrashHandler
{
    private static DateTime _lastUiCrash = DateTime.MinValue;

    private static string Marker => Path.Combine(AppPaths.ConfigDir, "crashed.marker");

    public static void Install()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Log.Error("fatal unhandled exception", e.ExceptionObject as Exception);
            try { File.WriteAllText(Marker, DateTimeOffset.Now.ToString("O")); } catch { /* nothing left to do */ }
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error("unobserved task exception", e.Exception);
            e.SetObserved();
        };
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Log.Error("unhandled exception on the UI thread", e.Exception);
            var repeated = DateTime.UtcNow - _lastUiCrash < TimeSpan.FromMinutes(1);
            _lastUiCrash = DateTime.UtcNow;
            e.Handled = true;
            Show(CrashNoticeViewModel.ForException(e.Exception, repeated));
        };
    }

    /// <summary>Shows the notice for a crash that ended the previous run, once.</summary>
    public static void ShowPreviousCrashNoticeIfAny()
    {
        if (!File.Exists(Marker)) return;
        try { File.Delete(Marker); } catch { /* shown once more next time */ }
        Show(CrashNoticeViewModel.ForPreviousRun());
    }

    private static void Show(CrashNoticeViewModel vm)
    {
        var desktop = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        var window = new CrashNoticeWindow { DataContext = vm };
        vm.CloseRequested += close =>
        {
            window.Close();
            if (close) desktop?.Shutdown(1);
        };
        if (desktop?.MainWindow is { IsVisible: true } owner) window.ShowDialog(owner);
        else window.Show();
    }
}
