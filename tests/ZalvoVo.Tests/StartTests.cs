/*
 * Checks how the app starts and shows its root screens, running under Avalonia's headless xUnit
 * runner. The first test drives a fresh root view model with no stored session. The second runs
 * App's own start under a temporary desktop lifetime and reads the culture afterwards. Because
 * that start replaces static services, tray fields and the single-instance handle, the test
 * snapshots them by reflection and restores them in a finally block. The third test opens each
 * root screen in a window and collects any binding errors.
 */
using System.Globalization;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Xunit;
using ZalvoVo.Desktop;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Auth;
using ZalvoVo.Desktop.Core.Platform.Desktop;
using ZalvoVo.Desktop.Features.Auth;
using ZalvoVo.Desktop.Features.SystemGates;
using ZalvoVo.Desktop.ViewModels;
using ZalvoVo.Desktop.ViewModels.Shell;

namespace ZalvoVo.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task Start_without_a_stored_session_routes_to_sign_in()
    {
        Harness.InitApp();
        // Signing out first leaves no stored session for StartAsync to resume.
        await Svc.Auth.SignOutAsync();
        var root = Harness.NewRoot();
        await root.StartAsync();
        Assert.Equal(AuthState.SignedOut, Svc.Auth.State);
        Assert.IsType<SignInViewModel>(root.Current);
    }

    /// <summary>
    /// The program's own start (App) with a desktop lifetime: the chosen language's culture is
    /// still set once the start has gone on to await, so date pickers read day-first in en-GB.
    /// The services, tray and instance it replaces are put back afterwards.
    /// </summary>
    [AvaloniaFact]
    public async Task Start_keeps_the_chosen_language_so_dates_read_day_first()
    {
        Harness.InitApp();
        await Svc.Auth.SignOutAsync();
        // The language is saved before the start runs, so the start reads it from settings.
        Svc.Settings.Language = "en-GB";
        Svc.Settings.Save();
        var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        // Snapshots every static Svc property that has a setter, keyed by its PropertyInfo, so the
        // finally block can put back whatever the start replaces.
        var services = typeof(Svc).GetProperties(flags).Where(p => p.SetMethod is not null).ToDictionary(p => p, p => p.GetValue(null));
        // Snapshots every static TrayIntegration field in the same way, public or not.
        var tray = typeof(TrayIntegration).GetFields(flags).ToDictionary(f => f, f => f.GetValue(null));
        var instance = SingleInstance.Current;
        var app = Application.Current!;
        // Application holds its lifetime in a non-public instance field. Single throws unless
        // there is exactly one field of type IApplicationLifetime, so the test fails loudly if
        // that field changes.
        var lifetimeField = typeof(Application).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
            .Single(f => f.FieldType == typeof(IApplicationLifetime));
        var lifetime = app.ApplicationLifetime;
        var desktop = new ClassicDesktopStyleApplicationLifetime();
        SingleInstance.Current = null;
        lifetimeField.SetValue(app, desktop);
        // The invariant culture's short date pattern is MM/dd/yyyy. The assertion can only pass if
        // the start itself sets en-GB.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            app.OnFrameworkInitializationCompleted();
            var root = (RootViewModel)desktop.MainWindow!.DataContext!;
            // Reaching sign-in means the start has already gone past its awaits. A culture set
            // before an await must still hold at this point.
            await Harness.WaitUntil(() => root.Current is SignInViewModel);
            Harness.Release(root);
            // en-GB gives dd/MM/yyyy, so 3 April reads 03/04/2025 rather than 04/03/2025.
            Assert.Equal("dd/MM/yyyy", CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
        }
        finally
        {
            desktop.MainWindow?.Close();
            lifetimeField.SetValue(app, lifetime);
            SingleInstance.Current = instance;
            foreach (var (p, v) in services) p.SetValue(null, v);
            foreach (var (f, v) in tray) f.SetValue(null, v);
            Svc.Reauth.AttachTo(new Window());
        }
    }

    /// <summary>Each root screen's view opens with no binding error.</summary>
    [AvaloniaFact]
    public void Root_screens_bind_without_errors()
    {
        Harness.InitApp();
        var screens = new ViewModelBase[]
        {
            new SplashViewModel(),
            new SignInViewModel(),
            new OfflineViewModel(),
            new SystemGateViewModel(GateKind.Maintenance),
            new RoleProblemViewModel(),
            new ZalvoVo.Desktop.Views.Shell.ShellViewModel(),
            new ZalvoVo.Desktop.Core.Security.ScreenLockPageViewModel(),
        };
        // Drains errors gathered by earlier work, so only errors from these windows are counted.
        Harness.TakeBindingErrors();
        foreach (var vm in screens)
        {
            var window = new Window { Content = vm, Width = 1200, Height = 800 };
            window.Show();
            // Runs queued dispatcher work so that templates, bindings and layout are applied
            // before the window closes.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            window.Close();
        }
        var errors = Harness.TakeBindingErrors();
        // On failure, the message lists each binding error on its own line.
        Assert.True(errors.Count == 0, string.Join("\n", errors));
    }
}
