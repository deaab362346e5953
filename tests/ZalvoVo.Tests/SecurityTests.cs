/*
 * Drives the re-authentication service, the screen-lock page and the desktop hooks through
 * headless Avalonia windows, and checks what they show, store and report. Every security test
 * starts with StartAsync and ends with Finish. StartAsync signs HR in, attaches the service to a
 * shown window, clears the grace time and sets the stored passphrase. Finish moves the service to
 * a window that is never shown. Prompts are found as ReauthPromptView controls on the window's
 * overlay layer and answered through their view models. The desktop tests share one main window,
 * lifetime and first single-instance lock in static fields, built by whichever test runs first.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Xunit;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Platform;
using ZalvoVo.Desktop.Core.Platform.Desktop;
using ZalvoVo.Desktop.Core.Security;
using ZalvoVo.Desktop.Views.Shell;

namespace ZalvoVo.Tests;

/// <summary>The screen lock and re-authentication, with the app passphrase (the Linux method).</summary>
public class SecurityTests
{
    /// <summary>
    /// Stored by StartAsync and entered to pass a prompt. It is longer than the 8 characters the
    /// too-short message is formatted with, so it passes a create prompt.
    /// </summary>
    private const string Secret = "correct horse battery";

    /// <summary>A shown window the service draws its prompts on; HR signed in afresh.</summary>
    private static async Task<(Window Window, ShellViewModel Shell)> StartAsync(bool withPassphrase = true)
    {
        // Attaching to a throwaway window first keeps any prompt raised during sign-in off the
        // window the test will watch.
        Harness.InitApp();
        // Until the sign-in has settled, prompts (a root screen's passphrase offer) are refused.
        Svc.Reauth.AttachTo(new Window());
        await AccountSettingsTests.SignInSettledAsync("hr");
        var window = new Window { Width = 1000, Height = 700, Content = new TextBlock() };
        window.Show();
        // Prompts must appear on this shown window, because PromptAsync reads only its overlay
        // layer.
        Svc.Reauth.AttachTo(window);
        // Confirmations left by an earlier test would let RequireAsync return true without a
        // prompt.
        Svc.Reauth.ClearGrace();
        // The passphrase is cleared in every case, so the withPassphrase: false path really starts
        // with none.
        PassphraseStore.Clear(Svc.Auth.UserId!);
        if (withPassphrase) PassphraseStore.Set(Svc.Auth.UserId!, Secret);
        // The caller must hand this shell to Finish, which disposes it.
        return (window, new ShellViewModel());
    }

    /// <summary>Leaves the service on a window that was never shown, so no prompt outlives the test.</summary>
    private static void Finish(Window window, ShellViewModel shell)
    {
        // The service is moved off the test window before the window closes.
        Svc.Reauth.AttachTo(new Window());
        window.Close();
        shell.Dispose();
    }

    /// <summary>Waits for a prompt other than <paramref name="previous"/> on the window.</summary>
    private static async Task<ReauthPromptViewModel> PromptAsync(Window window, ReauthPromptViewModel? previous = null)
    {
        // LastOrDefault returns the newest prompt when several are stacked. The result is null
        // while the overlay layer is missing or holds no prompt.
        ReauthPromptViewModel? Current() => OverlayLayer.GetOverlayLayer(window)?.Children
            .OfType<ReauthPromptView>().LastOrDefault()?.DataContext as ReauthPromptViewModel;
        // Passing the prompt just answered makes the wait ignore it until the service shows the
        // next one, such as the create prompt after the current passphrase is checked.
        await Harness.WaitUntil(() => Current() is { } p && p != previous);
        return Current()!;
    }

    /// <summary>
    /// Both the passphrase and its confirmation get the same text, so one helper serves both create
    /// prompts and plain passphrase prompts. Awaiting the submit means ErrorText is set by the time
    /// this returns.
    /// </summary>
    private static async Task EnterAsync(ReauthPromptViewModel prompt, string passphrase)
    {
        prompt.Passphrase = passphrase;
        prompt.ConfirmPassphrase = passphrase;
        await prompt.SubmitCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Without a passphrase, setting one opens a create prompt. Changing it first asks for the
    /// current one and then opens a create prompt. Trying it ends in a success toast.
    /// </summary>
    [AvaloniaFact]
    public async Task Passphrase_is_set_changed_and_tried()
    {
        var (window, shell) = await StartAsync(withPassphrase: false);
        var page = new ScreenLockPageViewModel();
        await page.EnsureLoadedAsync();
        Assert.True(page.ShowPassphraseTools);
        Assert.False(page.HasPassphrase);

        // Not awaited yet, because the command finishes only after the prompt it opens is
        // answered.
        var setting = page.SetPassphraseCommand.ExecuteAsync(null);
        var prompt = await PromptAsync(window);
        Assert.True(prompt.IsCreate);
        // Five characters are refused with the too-short message formatted with 8, and the same
        // prompt stays open for the next attempt.
        await EnterAsync(prompt, "short");
        Assert.Equal(Loc.T("security-reauth.error.too_short", 8), prompt.ErrorText);
        await EnterAsync(prompt, "first passphrase");
        await setting;
        Assert.True(page.HasPassphrase);

        setting = page.SetPassphraseCommand.ExecuteAsync(null);
        prompt = await PromptAsync(window);
        Assert.True(prompt.IsPassphrase);
        await EnterAsync(prompt, "first passphrase");
        // Passing the answered prompt makes the wait skip it and return the create prompt that
        // follows the current-passphrase check.
        prompt = await PromptAsync(window, prompt);
        Assert.True(prompt.IsCreate);
        await EnterAsync(prompt, Secret);
        await setting;
        // The stored passphrase now matches what the second create prompt received.
        Assert.True(PassphraseStore.Verify(Svc.Auth.UserId!, Secret));

        var trying = page.TryItNowCommand.ExecuteAsync(null);
        // The try-it prompt is a new one, so the previous create prompt is passed in to skip it.
        await EnterAsync(await PromptAsync(window, prompt), Secret);
        await trying;
        Assert.Contains(shell.Toasts, t => t.Message == Loc.T("security-reauth.test.ok"));
        Finish(window, shell);
    }

    /// <summary>
    /// Locking hides the window content and shows a prompt that cannot be cancelled. A second
    /// ReauthService on another window picks up the stored lock. A wrong passphrase keeps the lock
    /// and Secret lifts it.
    /// </summary>
    [AvaloniaFact]
    public async Task Lock_now_shows_the_lock_screen_the_passphrase_unlocks_it_and_it_survives_a_restart()
    {
        var (window, shell) = await StartAsync();
        shell.LockNowCommand.Execute(null);
        await Harness.WaitUntil(() => Svc.Reauth.IsLocked);
        var lockScreen = await PromptAsync(window);
        Assert.True(lockScreen.ScreenLock && !lockScreen.CanCancel);
        // While locked, the window's content is hidden behind the lock screen.
        Assert.False(((Control)window.Content!).IsVisible);

        // A new start of the app reads the stored lock and locks again.
        var window2 = new Window { Width = 800, Height = 600, Content = new TextBlock() };
        window2.Show();
        // This ReauthService is created after the lock was stored and has nothing else to go on
        // but RestoreLockIfNeeded.
        var restarted = new ReauthService();
        restarted.AttachTo(window2);
        // The returned task is not awaited, because the prompt it raises has to be answered first;
        // IsLocked is polled instead.
        _ = restarted.RestoreLockIfNeeded();
        await Harness.WaitUntil(() => restarted.IsLocked);
        await EnterAsync(await PromptAsync(window2), Secret);
        await Harness.WaitUntil(() => !restarted.IsLocked);
        window2.Close();

        // The first service's lock screen is still open; a wrong passphrase leaves it locked.
        await EnterAsync(lockScreen, "wrong passphrase");
        Assert.True(Svc.Reauth.IsLocked);
        await EnterAsync(lockScreen, Secret);
        await Harness.WaitUntil(() => !Svc.Reauth.IsLocked);
        // Unlocking makes the window content visible again.
        Assert.True(((Control)window.Content!).IsVisible);
        Finish(window, shell);
    }

    /// <summary>
    /// The idle time is moved back through the monitor's private fields, so the test does not have
    /// to wait out real minutes.
    /// </summary>
    [AvaloniaFact]
    public async Task Auto_lock_shows_the_lock_screen_after_the_chosen_idle_time()
    {
        var (window, shell) = await StartAsync();
        // The auto-lock monitor, its last-input time and its Check method are private, so they are
        // reached by reflection on the instance.
        var monitor = typeof(ReauthService).GetField("_autoLock", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Svc.Reauth)!;
        var lastInput = monitor.GetType().GetField("_lastInput", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var check = monitor.GetType().GetMethod("Check", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Svc.Settings.AutoLockMinutes = 5;

        // Four minutes idle against a five-minute limit is under the limit, so Check must not
        // lock.
        lastInput.SetValue(monitor, DateTimeOffset.UtcNow.AddMinutes(-4));
        check.Invoke(monitor, null);
        // Running the queued UI jobs ensures a lock posted by Check would already have happened
        // before the assertion.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.False(Svc.Reauth.IsLocked);

        // Six minutes is past the five-minute limit, so this Check locks.
        lastInput.SetValue(monitor, DateTimeOffset.UtcNow.AddMinutes(-6));
        check.Invoke(monitor, null);
        await Harness.WaitUntil(() => Svc.Reauth.IsLocked);
        await EnterAsync(await PromptAsync(window), Secret);
        await Harness.WaitUntil(() => !Svc.Reauth.IsLocked);
        // Auto-lock is left at 10 minutes for the tests that follow.
        Svc.Settings.AutoLockMinutes = 10;
        Finish(window, shell);
    }

    [AvaloniaFact]
    public async Task Five_wrong_passphrases_pause_confirmation_for_a_minute()
    {
        var (window, shell) = await StartAsync();
        // Not awaited, because it completes only when the prompt is answered or cancelled.
        var asking = Svc.Reauth.RequireAsync("security-test.lockout", "test", alwaysRequire: true);
        var prompt = await PromptAsync(window);
        for (var i = 1; i <= 4; i++)
        {
            await EnterAsync(prompt, "wrong " + i);
            // The remaining count falls by one each time: after "wrong 1" the message reports 4,
            // and after "wrong 4" it reports 1.
            Assert.Equal(Loc.T("security-reauth.error.wrong_passphrase", 5 - i), prompt.ErrorText);
        }
        await EnterAsync(prompt, "wrong 5");
        Assert.True(prompt.IsLockedOut);
        // The pause is a minute; the 55 to 60 range allows for time passing between the fifth
        // failure and these checks.
        Assert.InRange(prompt.LockoutSeconds, 55, 60);
        Assert.InRange((Svc.Reauth.LockedOutUntil!.Value - DateTimeOffset.UtcNow).TotalSeconds, 55, 60);

        // A right passphrase is not even tried while paused.
        await EnterAsync(prompt, Secret);
        // The request is still pending because the right passphrase was not accepted during the
        // pause.
        Assert.False(asking.IsCompleted);
        prompt.CancelCommand.Execute(null);
        // Cancelling completes the request with false.
        Assert.False(await asking);
        // Confirmations are cleared so this test leaves none behind.
        Svc.Reauth.ClearGrace();
        Finish(window, shell);
    }

    [AvaloniaFact]
    public async Task Sensitive_action_asks_again_after_its_grace_time()
    {
        var (window, shell) = await StartAsync();
        var asking = Svc.Reauth.RequireAsync("security-test.sensitive", "test");
        await EnterAsync(await PromptAsync(window), Secret);
        Assert.True(await asking);

        // Within the grace time no prompt is shown.
        var again = Svc.Reauth.RequireAsync("security-test.sensitive", "test");
        // Inside the grace time, RequireAsync hands back an already completed true task.
        Assert.True(again.IsCompleted && again.Result);

        // The per-action confirmation times are private, so the dictionary is read by reflection
        // and edited in place.
        var confirmed = (Dictionary<string, DateTimeOffset>)typeof(ReauthService)
            .GetField("_confirmedAt", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Svc.Reauth)!;
        // Setting the time one second past GraceWindow puts this action outside its grace time, so
        // the next request must prompt.
        confirmed["security-test.sensitive"] = DateTimeOffset.UtcNow - ReauthService.GraceWindow - TimeSpan.FromSeconds(1);
        asking = Svc.Reauth.RequireAsync("security-test.sensitive", "test");
        Assert.False(asking.IsCompleted);
        (await PromptAsync(window)).CancelCommand.Execute(null);
        // Cancelling the prompt makes the request return false.
        Assert.False(await asking);
        Finish(window, shell);
    }

    [AvaloniaFact]
    public async Task Screen_lock_page_and_prompts_bind_without_errors()
    {
        var (window, shell) = await StartAsync();
        var page = new ScreenLockPageViewModel();
        await page.EnsureLoadedAsync();
        // Binding errors from earlier work are drained, so only those from this page and prompt
        // are counted.
        Harness.TakeBindingErrors();
        var pageWindow = new Window { Content = page, Width = 1200, Height = 800 };
        pageWindow.Show();
        var asking = Svc.Reauth.RequireAsync("security-test.bindings", "test", alwaysRequire: true);
        (await PromptAsync(window)).CancelCommand.Execute(null);
        await asking;
        // Pending UI jobs run before pageWindow closes, so bindings made while it was shown have
        // reported their errors.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        pageWindow.Close();
        var errors = Harness.TakeBindingErrors();
        // Any errors found are joined into the failure message.
        Assert.True(errors.Count == 0, string.Join("\n", errors));
        Finish(window, shell);
    }
}

/// <summary>Desktop integration on Linux: one instance, window placement, tray, notifications, crash notice.</summary>
public class DesktopTests
{
    /// <summary>
    /// A stand-in for the desktop lifetime (Avalonia's own would stop the test dispatcher on
    /// Shutdown): it knows the main window and records a shutdown.
    /// </summary>
    public class Lifetime : DispatchProxy
    {
        /// <summary>
        /// The main window the lifetime reports; set by Desktop and by set_MainWindow.
        /// </summary>
        public Window? Main;
        /// <summary>
        /// Set by Shutdown or TryShutdown, which here do not stop the dispatcher.
        /// </summary>
        public bool ShutDown;

        /// <summary>
        /// Property getters and setters arrive as get_ and set_ calls and are answered by name. The
        /// assignment expressions return their value, so TryShutdown reports true. Any member not
        /// listed returns null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "get_MainWindow" => Main,
            "set_MainWindow" => Main = (Window?)args![0],
            "get_Args" => Array.Empty<string>(),
            "get_Windows" => Main is null ? Array.Empty<Window>() : new[] { Main },
            "get_ShutdownMode" => ShutdownMode.OnMainWindowClose,
            "Shutdown" => ShutDown = true,
            "TryShutdown" => ShutDown = true,
            _ => null,
        };
    }

    /// <summary>
    /// Shared by every DesktopTests test: built on the first call to Desktop and reused afterwards,
    /// so DesktopIntegration.Attach runs once.
    /// </summary>
    private static IClassicDesktopStyleApplicationLifetime? _desktop;
    private static Lifetime? _life;
    private static Window? _main;
    /// <summary>
    /// The first instance's lock, held so that a later Acquire in the same run is not primary.
    /// </summary>
    private static SingleInstance? _first;
    /// <summary>
    /// Set by the sign-out callback handed to Attach, so the tray test can see that the callback
    /// ran.
    /// </summary>
    private static bool _traySignOut;

    /// <summary>
    /// The main window with the desktop hooks attached once, as App does at start, as the first
    /// instance, with a stand-in desktop lifetime.
    /// </summary>
    private static async Task Desktop(Func<Lifetime, Window, Task> test)
    {
        Harness.InitApp();
        // A null _main marks the first call; later tests skip straight to running the test on the
        // existing window.
        if (_main is null)
        {
            var runtime = Path.Combine(Harness.Home, "run");
            Directory.CreateDirectory(runtime);
            // The runtime directory points at a folder under the test home before the first
            // Acquire runs.
            Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", runtime);
            SingleInstance.Current = _first = SingleInstance.Acquire([]);
            // DispatchProxy.Create returns an object implementing the lifetime interface that
            // routes each call to Lifetime.Invoke. Casting it gives the test the Lifetime fields
            // behind it.
            _desktop = DispatchProxy.Create<IClassicDesktopStyleApplicationLifetime, Lifetime>();
            _life = (Lifetime)_desktop;
            _main = new Window { Width = 900, Height = 640, MinWidth = 400, MinHeight = 300, Content = new TextBlock() };
            DesktopIntegration.Attach(_desktop, _main, () => { _traySignOut = true; return Task.CompletedTask; });
            _life.Main = _main;
            _main.Show();
        }
        await test(_life!, _main);
    }

    [AvaloniaFact]
    public Task A_second_start_brings_the_first_window_to_the_front() => Desktop(async (_, main) =>
    {
        Assert.True(_first!.IsPrimary);
        main.WindowState = WindowState.Minimized;
        // Disposed at the end of the test, so the second instance's handle does not outlive it.
        using var second = SingleInstance.Acquire([]);
        Assert.False(second.IsPrimary);
        // The primary instance receives the signal and restores the minimised window
        // asynchronously, hence the wait for Normal.
        Assert.True(second.SignalPrimary(["--minimised"]));
        await Harness.WaitUntil(() => main.WindowState == WindowState.Normal);
    });

    [AvaloniaFact]
    public Task Window_size_is_restored_at_the_next_start() => Desktop(async (_, main) =>
    {
        main.Width = 1010;
        main.Height = 705;
        // Running the queued jobs applies the new size before Save reads it.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        WindowPlacement.Save(main);
        // The new window starts at 500 by 400, so ending up at 1010 by 705 can only come from the
        // saved placement.
        var next = new Window { Width = 500, Height = 400, MinWidth = 400, MinHeight = 300 };
        WindowPlacement.Restore(next);
        Assert.Equal((1010d, 705d), (next.Width, next.Height));
        // Save also writes the width into the settings file, where a fresh Load finds it.
        Assert.Equal(1010d, ZalvoVo.Desktop.Core.Settings.AppSettings.Load().WindowWidth);
    });

    /// <summary>
    /// The headless platform has no tray (Avalonia's TrayIcon needs the desktop lifetime), so the
    /// menu's items are driven as the tray would: Open brings the window back, Sign out signs
    /// out, Quit shuts the app down.
    /// </summary>
    [AvaloniaFact]
    public Task Tray_menu_opens_signs_out_and_quits() => Desktop(async (life, main) =>
    {
        // The sign-out item is a private static field of TrayIntegration, so it is read by
        // reflection.
        var signOut = (NativeMenuItem)typeof(TrayIntegration)
            .GetField("_signOutItem", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        Assert.Equal(Loc.T("desktop-integration.tray.signout"), signOut.Header);
        ((INativeMenuItemExporterEventsImplBridge)signOut).RaiseClicked();
        // The sign-out callback runs after the click, so the flag is polled.
        await Harness.WaitUntil(() => _traySignOut);

        main.WindowState = WindowState.Minimized;
        DesktopIntegration.BringToFront(main);
        Assert.Equal(WindowState.Normal, main.WindowState);

        // Quit ends in a shutdown call on the lifetime, which here only sets ShutDown.
        TrayIntegration.Quit(_desktop!, main);
        Assert.True(life.ShutDown && TrayIntegration.IsQuitting);
    });

    [AvaloniaFact]
    public Task A_desktop_notification_goes_through_notify_send() => Desktop(async (_, _) =>
    {
        var bin = Path.Combine(Harness.Home, "bin");
        var calls = Path.Combine(Harness.Home, "notify-send.txt");
        Directory.CreateDirectory(bin);
        // A shell script named notify-send appends each argument it gets, one per line, to a file
        // the test reads afterwards.
        File.WriteAllText(Path.Combine(bin, "notify-send"), $"#!/bin/sh\nprintf '%s\\n' \"$@\" >> '{calls}'\n");
        // 0b111_101_101 is 755 in octal: the owner may read, write and execute, and everyone else
        // may read and execute, so PATH lookup can run the script.
        if (OperatingSystem.IsLinux()) File.SetUnixFileMode(Path.Combine(bin, "notify-send"), (UnixFileMode)0b111_101_101);
        var path = Environment.GetEnvironmentVariable("PATH");
        // The script's folder is put first so it is found before any notify-send already on PATH;
        // the finally block puts the old PATH back.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            Svc.Settings.DesktopNotifications = true;
            Svc.Notifier.SendTest();
            // LastChannel names the route the notifier used; the test waits for it to be
            // notify-send.
            await Harness.WaitUntil(() => Svc.Notifier.LastChannel == "notify-send");
            Assert.Contains(Loc.T("notifications.test.title"), File.ReadAllText(calls));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    });

    [AvaloniaFact]
    public Task After_a_crash_the_next_start_shows_the_crash_notice() => Desktop(async (_, main) =>
    {
        // What the crash hook leaves behind when the process dies.
        File.WriteAllText(Path.Combine(AppPaths.ConfigDir, "crashed.marker"), DateTimeOffset.Now.ToString("O"));
        // The class handler records the first CrashNoticeWindow whose visibility changes, and ??=
        // keeps that first one. Disposing the subscription after the call stops later windows from
        // being recorded.
        CrashNoticeWindow? notice = null;
        using (Window.IsVisibleProperty.Changed.AddClassHandler<CrashNoticeWindow>((w, _) => notice ??= w))
            CrashHandler.ShowPreviousCrashNoticeIfAny();
        Assert.NotNull(notice);
        // The shown window's title must match the one the view model builds for a previous crash.
        Assert.Equal(CrashNoticeViewModel.ForPreviousRun().Title, ((CrashNoticeViewModel)notice.DataContext!).Title);
        // The marker is removed once the notice is shown, so the next start shows nothing.
        Assert.False(File.Exists(Path.Combine(AppPaths.ConfigDir, "crashed.marker")));
        notice.Close();
    });
}
