/*
 * Covers the panic alarm watch: a signed-in shell shows an overlay that polls or receives new open
 * panic_alerts rows, sounds a siren, notifies and raises the window. Tests insert rows straight
 * into the store, wait for PanicWatcher.Current's shared overlay to react, and remove their rows
 * and close the shell in finally blocks so the watch stops between tests. External programs
 * (players, notify-send, xdg-open) are replaced by scripts on a private PATH that log their calls,
 * so the tests can check what was run. Other tests cover resolving, silencing, the lock screen,
 * the degraded banner, the history page and the formatting helpers.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Xunit;
using ZalvoVo.Backend;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Security;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Features.Home;
using ZalvoVo.Desktop.Features.Panic;
using ZalvoVo.Desktop.Views.Shell;

namespace ZalvoVo.Tests;

/// <summary>Panic alarms: the overlay the shell hosts and its watch, resolving, the history.</summary>
public class PanicTests
{
    private static Store Db => Harness.Backend.Store;
    /// <summary>
    /// The watcher and its overlay are process-wide, so a test must close its shell before the next
    /// one starts a new watch.
    /// </summary>
    private static PanicOverlayViewModel Overlay => PanicWatcher.Current.Overlay;

    /// <summary>Where the alarm waits: a realtime push at once, else the next poll.</summary>
    private const int Soon = 20000;

    /// <summary>The shell on a shown window after a sign-in; its overlay starts the watch.</summary>
    private static async Task<(Window Window, ShellViewModel Shell)> ShellAsync()
    {
        // Until the sign-in has settled, prompts (a root screen's passphrase offer) are refused.
        Svc.Reauth.AttachTo(new Window());
        await AccountSettingsTests.SignInSettledAsync("admin");
        var shell = new ShellViewModel();
        var window = new Window { Width = 1200, Height = 800, Content = shell };
        window.Show();
        // Waiting for the first check to finish means any alarm raised afterwards reaches the
        // overlay as new.
        await Harness.WaitUntil(() => PanicWatcher.Current.IsRunning && !Overlay.IsChecking);
        return (window, shell);
    }

    /// <summary>Closing the window takes the overlay away, which ends the watch and the siren.</summary>
    private static void Close(Window window, ShellViewModel shell)
    {
        window.Close();
        shell.Dispose();
    }

    /// <summary>An alarm as a terminal raises it: a new open <c>panic_alerts</c> row.</summary>
    private static JsonObject Raise(string name, string? note = null, double? lat = null, double? lng = null) =>
        Db.Insert("panic_alerts", new JsonObject
        {
            ["staff_name"] = name, ["note"] = note, ["location_lat"] = lat, ["location_lng"] = lng,
            ["resolved"] = false, ["created_at"] = Store.Now(),
        });

    private static void Remove(params JsonObject[] rows)
    {
        // Rows are removed by their stored ids, so callers pass back the objects Raise or Insert
        // returned.
        var ids = rows.Select(r => Store.Text(r["id"])).ToHashSet();
        Db.Delete("panic_alerts", r => ids.Contains(Store.Text(r["id"])));
    }

    /// <summary>
    /// Runs with PATH holding only stand-in programs that write their name and arguments to a log:
    /// the players (paplay, aplay), notify-send and xdg-open.
    /// </summary>
    private static async Task WithFakeProgramsAsync(Func<string, string, Task> test, params string[] programs)
    {
        // A fresh folder per call keeps logs and scripts from different tests apart.
        var bin = Path.Combine(Harness.Home, "panic-bin-" + Guid.NewGuid().ToString("N")[..6]);
        var log = Path.Combine(bin, "calls.txt");
        Directory.CreateDirectory(bin);
        foreach (var p in programs)
        {
            // Each script appends its own name and its arguments to the shared log and then sleeps
            // a second, so the process stays alive for a moment.
            File.WriteAllText(Path.Combine(bin, p), $"#!/bin/sh\necho \"{p} $*\" >> '{log}'\nexec /bin/sleep 1\n");
            // Owner gets read, write and execute, and everyone else read and execute, so the shell
            // can run the script.
            File.SetUnixFileMode(Path.Combine(bin, p), (UnixFileMode)0b111_101_101);
        }
        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH is replaced rather than extended, so only the scripts written here can be found and
        // no real player is reached.
        Environment.SetEnvironmentVariable("PATH", bin);
        try { await test(bin, log); }
        finally
        {
            // Any siren still going is stopped before PATH is restored, so no player keeps running
            // after the test.
            PanicAlarm.Stop();
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    /// <summary>Stops the stand-in without waiting out the open realtime sockets.</summary>
    private static Task StopBackendAsync() => Harness.BackendHost.StopAsync(new CancellationTokenSource(500).Token);

    /// <summary>
    /// Before any script has run the log does not exist, which reads as no calls.
    /// </summary>
    private static string Calls(string log) => File.Exists(log) ? File.ReadAllText(log) : "";

    [AvaloniaFact]
    public Task A_new_alarm_shows_who_where_and_when_sounds_notifies_and_brings_the_window_forward() =>
        WithFakeProgramsAsync(async (bin, log) =>
        {
            // Notifications are switched on so that notify-send is run alongside the siren.
            Svc.Settings.DesktopNotifications = true;
            var (window, shell) = await ShellAsync();
            // The window is minimised first so that being brought forward can be seen in its
            // state.
            window.WindowState = WindowState.Minimized;
            var alarm = Raise("Sky Staff", "Garden gate — need a second adult", 51.50135, -0.14189);
            try
            {
                await Harness.WaitUntil(() => Overlay.IsActive, Soon);
                var item = Assert.Single(Overlay.Alerts);
                Assert.Equal("Sky Staff needs help", item.Headline);
                Assert.Equal("Garden gate — need a second adult", item.Note);
                Assert.Equal("51.50135, -0.14189", item.LocationText);
                Assert.StartsWith("Raised at ", item.When);
                Assert.EndsWith("(just now)", item.When);

                // The notification and the player are started asynchronously, so both are polled
                // for in the log.
                await Harness.WaitUntil(() => Calls(log).Contains("notify-send") && Calls(log).Contains("paplay"));
                Assert.Contains("--urgency=critical", Calls(log));
                Assert.Contains(Loc.T("panic.notify.body", "Sky Staff"), Calls(log));
                Assert.Contains("panic-alarm.wav", Calls(log));
                // Every paplay is taken out before looking for aplay, since aplay is part of that
                // name; this shows only the first player was used.
                Assert.DoesNotContain("aplay", Calls(log).Replace("paplay", ""));
                Assert.True(PanicAlarm.IsPlaying);
                Assert.Equal(WindowState.Normal, window.WindowState);

                // The map link opens in the browser; without one it is copied instead.
                await item.OpenMapCommand.ExecuteAsync(null);
                await Harness.WaitUntil(() => Calls(log).Contains("xdg-open " + item.MapUrl));
                // Without the browser opener the second attempt has to fall back to copying the
                // link and saying so.
                File.Delete(Path.Combine(bin, "xdg-open"));
                await item.OpenMapCommand.ExecuteAsync(null);
                Assert.Equal(Loc.T("panic.map.failed_copied", item.MapUrl!), Overlay.Notice);
                Assert.Equal(item.MapUrl, await window.Clipboard!.GetTextAsync());
            }
            finally
            {
                Remove(alarm);
                Close(window, shell);
            }
            // Closing the shell has to end the alarm state and stop the siren.
            Assert.False(Overlay.IsActive);
            Assert.False(PanicAlarm.IsPlaying);
        }, "paplay", "aplay", "notify-send", "xdg-open");

    [AvaloniaFact]
    public Task The_siren_is_silenced_and_restored_and_several_alarms_are_listed() =>
        WithFakeProgramsAsync(async (_, _) =>
        {
            var (window, shell) = await ShellAsync();
            var first = Raise("Sky Staff");
            var second = Raise("Kit Keyworker", "Child left the group");
            try
            {
                // Both rows are open at once, so the heading counts them and the names put the
                // newer alarm first.
                await Harness.WaitUntil(() => Overlay.Alerts.Count == 2, Soon);
                Assert.Equal("2 PANIC ALARMS", Overlay.Heading);
                Assert.Equal("Kit Keyworker, Sky Staff", Overlay.Names);
                Assert.True(PanicAlarm.IsPlaying);

                // Silencing stops the siren but keeps the alarms on screen; toggling again starts
                // it while alarms are still open.
                Overlay.ToggleSilenceCommand.Execute(null);
                Assert.True(Overlay.IsMuted);
                Assert.Equal("Unmute", Overlay.SilenceLabel);
                Assert.False(PanicAlarm.IsPlaying);

                Overlay.ToggleSilenceCommand.Execute(null);
                Assert.False(Overlay.IsMuted);
                Assert.True(PanicAlarm.IsPlaying);
            }
            finally
            {
                Remove(first, second);
                Close(window, shell);
            }
        }, "paplay");

    [AvaloniaFact]
    public async Task Resolving_asks_first_takes_the_alarm_away_and_a_failed_resolve_brings_it_back()
    {
        var (window, shell) = await ShellAsync();
        var alarm = Raise("Sky Staff");
        var id = Store.Text(alarm["id"]);
        try
        {
            await Harness.WaitUntil(() => Overlay.IsActive, Soon);
            // Resolving asks for confirmation first; cancelling leaves the alert in place.
            Overlay.Alerts[0].ResolveCommand.Execute(null);
            Assert.True(Overlay.IsConfirming);
            Assert.Equal("Confirm that Sky Staff is safe and the alarm is dealt with.", Overlay.ConfirmBody);
            Overlay.CancelResolveCommand.Execute(null);
            Assert.Single(Overlay.Alerts);

            Overlay.Alerts[0].ResolveCommand.Execute(null);
            // The alert leaves the overlay as soon as the confirm starts, before the store write
            // has finished.
            var resolving = Overlay.ConfirmResolveCommand.ExecuteAsync(null);
            Assert.False(Overlay.IsActive);
            await resolving;
            var row = Db.Find("panic_alerts", "id", id)!;
            Assert.Equal("true", Store.Text(row["resolved"]));
            // The resolver's name comes from the admin account signed in by ShellAsync.
            Assert.Equal("Alex Admin", Store.Text(row["resolved_by_name"]));
            Assert.NotNull(Store.Text(row["resolved_at"]));

            var second = Raise("Kit Keyworker");
            await Harness.WaitUntil(() => Overlay.IsActive, Soon);
            // With the backend stopped the resolve fails, and the alert returns with an error
            // notice.
            await StopBackendAsync();
            try
            {
                Overlay.Alerts[0].ResolveCommand.Execute(null);
                await Overlay.ConfirmResolveCommand.ExecuteAsync(null);
                Assert.Equal("Kit Keyworker", Assert.Single(Overlay.Alerts).Name);
                Assert.Equal(Loc.T("panic.resolve.failed"), Overlay.Notice);
                Assert.True(Overlay.NoticeIsError);
            }
            finally { Harness.RestartBackend(); }
        }
        finally
        {
            Remove(alarm);
            Close(window, shell);
        }
    }

    [AvaloniaFact]
    public async Task Over_the_lock_screen_the_alarm_shows_above_the_unlock_prompt()
    {
        const string secret = "correct horse battery";
        var (window, shell) = await ShellAsync();
        // The prompt has to open in this window's overlay layer, and ClearGrace makes locking ask
        // for the passphrase straight away.
        Svc.Reauth.AttachTo(window);
        Svc.Reauth.ClearGrace();
        PassphraseStore.Set(Svc.Auth.UserId!, secret);
        var layer = OverlayLayer.GetOverlayLayer(window)!;
        ReauthPromptViewModel? Prompt() => layer.Children.OfType<ReauthPromptView>().LastOrDefault()?.DataContext as ReauthPromptViewModel;
        var alarm = Raise("Sky Staff");
        try
        {
            await Harness.WaitUntil(() => Overlay.IsActive, Soon);
            shell.LockNowCommand.Execute(null);
            await Harness.WaitUntil(() => Svc.Reauth.IsLocked && Prompt() is not null);
            // The panic overlay sits in the same overlay layer as the lock prompt, inside a
            // ScaleHost.
            var host = layer.Children.OfType<ScaleHost>().Single(h => h.Child is PanicOverlayView);
            Assert.True(((PanicOverlayView)host.Child!).OverLock);
            Assert.True(host.IsVisible && host.IsEnabled && host.IsHitTestVisible);
            // The alarm has to stay visible and usable and sit above the unlock prompt, so staff
            // can act on it while the app is locked.
            Assert.True(host.ZIndex > layer.Children.OfType<ReauthPromptView>().Single().ZIndex);
        }
        finally
        {
            // The app is unlocked and the passphrase cleared in finally so later tests do not
            // start locked.
            if (Prompt() is { } prompt)
            {
                prompt.Passphrase = secret;
                await prompt.SubmitCommand.ExecuteAsync(null);
            }
            await Harness.WaitUntil(() => !Svc.Reauth.IsLocked);
            PassphraseStore.Clear(Svc.Auth.UserId!);
            // Prompts are sent back to a throwaway window, as at the start of ShellAsync.
            Svc.Reauth.AttachTo(new Window());
            Remove(alarm);
            Close(window, shell);
        }
    }

    [AvaloniaFact]
    public async Task A_failing_watch_shows_the_degraded_banner_until_check_now_succeeds()
    {
        var (window, shell) = await ShellAsync();
        try
        {
            Assert.False(Overlay.ShowDegradedBanner);
            await StopBackendAsync();
            try
            {
                // A check made while the backend is down fails and turns on the degraded banner.
                await Overlay.CheckNowCommand.ExecuteAsync(null);
                Assert.True(Overlay.ShowDegradedBanner);
            }
            finally { Harness.RestartBackend(); }
            // Once the backend is back a manual check succeeds and clears the banner.
            await Overlay.CheckNowCommand.ExecuteAsync(null);
            Assert.False(Overlay.ShowDegradedBanner);
        }
        finally { Close(window, shell); }
    }

    [AvaloniaFact]
    public async Task Panic_history_shows_stats_filters_resolves_and_tests_the_siren()
    {
        var (window, shell) = await ShellAsync();
        var alarm = Raise("Robin Open", "Stuck lift");
        // A resolved alert with no resolved time still loads; it has no span for the average.
        var untimed = Db.Insert("panic_alerts", new JsonObject
            { ["staff_name"] = "Wren Untimed", ["resolved"] = true, ["created_at"] = "2025-03-04T09:00:00Z" });
        try
        {
            HomeRoutes.Panics.Go();
            // The page is found through the shell after navigation, once it has finished loading
            // at least one row.
            await Harness.WaitUntil(() => shell.CurrentPage is PanicHistoryViewModel { IsLoading: false, Rows.Count: > 0 });
            var page = (PanicHistoryViewModel)shell.CurrentPage!;
            // Totals are checked against every row in the store, because seeded or leftover rows
            // count too.
            var all = Db.All("panic_alerts");
            var open = all.Count(r => Store.Text(r["resolved"]) != "true");
            Assert.Equal(all.Count.ToString(), page.TotalText);
            Assert.Equal(open.ToString(), page.OpenText);
            Assert.True(page.HasOpen);
            Assert.Equal("Robin Open", page.Rows[0].Name);

            // Filters are chosen by position: the third shows resolved alarms and the second open
            // ones.
            page.Filters[2].SelectCommand.Execute(null);
            Assert.Equal(all.Count - open, page.Rows.Count);
            Assert.All(page.Rows, r => Assert.True(r.IsResolved));
            page.Filters[1].SelectCommand.Execute(null);
            Assert.All(page.Rows, r => Assert.True(r.IsOpen));
            // The query matches the note text of the alarm raised here, leaving a single open row.
            page.Query = "lift";
            var row = Assert.Single(page.Rows);
            page.Selected = row;

            // Resolving from the history goes through the shell's confirmation dialog rather than
            // the overlay's own confirm.
            var resolving = page.ResolveSelectedCommand.ExecuteAsync(null);
            await Harness.WaitUntil(() => shell.Dialog is not null);
            shell.Dialog!.ConfirmCommand.Execute(null);
            await resolving;
            Assert.Equal("true", Store.Text(Db.Find("panic_alerts", "id", row.Id)!["resolved"]));
            // With the open filter still on, resolving the only match leaves an empty list and the
            // no-match state.
            await Harness.WaitUntil(() => page.Rows.Count == 0 && page.NoMatches);

            // Without a player the test says so; with one it plays for three seconds.
            await WithFakeProgramsAsync(async (_, log) =>
            {
                // No programs were passed, so PATH holds only an empty folder and the test sound
                // reports failure.
                page.TestSoundCommand.Execute(null);
                Assert.Equal(Loc.T("panic.test.failed"), shell.Toasts.Last().Message);
                // A player script is added to the folder PATH points at, so the second attempt
                // finds it.
                File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("PATH")!, "pw-play"),
                    $"#!/bin/sh\necho \"pw-play $*\" >> '{log}'\nexec /bin/sleep 1\n");
                File.SetUnixFileMode(Path.Combine(Environment.GetEnvironmentVariable("PATH")!, "pw-play"), (UnixFileMode)0b111_101_101);
                page.TestSoundCommand.Execute(null);
                Assert.Equal(Loc.T("panic.test.playing"), shell.Toasts.Last().Message);
                Assert.True(PanicAlarm.IsPlaying);
                await Harness.WaitUntil(() => Calls(log).Contains("pw-play"));
                // The wait allows more time than the three-second test sound lasts.
                await Harness.WaitUntil(() => !PanicAlarm.IsPlaying, 6000);
            });
        }
        finally
        {
            Remove(alarm, untimed);
            Close(window, shell);
        }
    }

    [AvaloniaFact]
    public async Task The_watch_runs_for_admins_and_support_only()
    {
        // Each role signs in in turn, with whether the watch should run for it.
        foreach (var (role, watches) in new[] { ("support", true), ("staff", false), ("admin", true) })
        {
            // Prompts are sent to a throwaway window before signing in, as ShellAsync does.
            Svc.Reauth.AttachTo(new Window());
            await AccountSettingsTests.SignInSettledAsync(role);
            var shell = new ShellViewModel();
            var window = new Window { Content = shell };
            window.Show();
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            await Harness.WaitUntil(() => PanicWatcher.Current.IsRunning == watches);
            // The watch records which user it runs for, and holds no user when it is not running.
            Assert.Equal(watches ? Svc.Auth.UserId : null, PanicWatcher.Current.WatchingUserId);
            Close(window, shell);
            // Closing the shell stops the watch whatever the role.
            Assert.False(PanicWatcher.Current.IsRunning);
        }
    }

    [AvaloniaFact]
    public void Only_a_new_alarm_sounds_again_after_a_silence_and_a_repeated_id_shows_once()
    {
        Harness.InitApp();
        // Sound and notifications are off so that Apply can be called directly without starting
        // any program.
        var overlay = new PanicOverlayViewModel { SoundEnabled = false, NotificationsEnabled = false };
        var attention = 0;
        overlay.AttentionRequested += () => attention++;
        // Every row shares one padded staff name and creation time; only the id changes.
        PanicAlertRow Row(string id) => new() { Id = id, StaffName = " Sky  Staff ", CreatedAt = "2026-01-05T09:00:00Z" };

        // The same id twice gives one alert; the name is trimmed at both ends but keeps its inner
        // spaces, and the initials take the first letter of each word.
        overlay.Apply([Row("a"), Row("a")]);
        Assert.Single(overlay.Alerts);
        Assert.Equal("Sky  Staff", overlay.Alerts[0].Name);
        Assert.Equal("SS", overlay.Alerts[0].Initials);
        Assert.Equal(1, attention);

        overlay.ToggleSilenceCommand.Execute(null);
        // Applying an alert that is already shown keeps the silence and asks for no attention.
        overlay.Apply([Row("a")]);
        Assert.True(overlay.IsMuted);
        Assert.Equal(1, attention);

        // A new id ends the silence and asks for attention again; the alerts follow the order
        // given to Apply.
        overlay.Apply([Row("b"), Row("a")]);
        Assert.False(overlay.IsMuted);
        Assert.Equal(2, attention);
        Assert.Equal(["b", "a"], overlay.Alerts.Select(a => a.Id));

        // An empty list means no open alarms, so the overlay turns inactive.
        overlay.Apply([]);
        Assert.False(overlay.IsActive);
    }

    [Fact]
    public void Times_spans_names_and_places_read_plainly()
    {
        var now = DateTimeOffset.Parse("2026-03-02T12:00:00Z");
        // Under a minute reads as just now; larger gaps use whole minutes, hours or days rounded
        // down, so three and a half hours reads as 3 h.
        Assert.Equal("just now", PanicFormat.Ago(now.AddSeconds(-30), now));
        Assert.Equal("4 min ago", PanicFormat.Ago(now.AddMinutes(-4), now));
        Assert.Equal("3 h ago", PanicFormat.Ago(now.AddHours(-3.5), now));
        Assert.Equal("2 d ago", PanicFormat.Ago(now.AddDays(-2), now));
        Assert.Equal("50 s", PanicFormat.Span(TimeSpan.FromSeconds(50)));
        // Spans drop seconds once past a minute and show two units at most: 65 minutes gives 1 h 5
        // min, 51 hours gives 2 d 3 h.
        Assert.Equal("6 min", PanicFormat.Span(TimeSpan.FromMinutes(6.5)));
        Assert.Equal("1 h 5 min", PanicFormat.Span(TimeSpan.FromMinutes(65)));
        Assert.Equal("2 d 3 h", PanicFormat.Span(TimeSpan.FromHours(51)));
        // A blank name falls back to a generic word.
        Assert.Equal("Someone", PanicFormat.Name("  "));
        // A time written without an offset is read as UTC.
        Assert.Equal(now, PanicFormat.Parse("2026-03-02T12:00:00"));
        Assert.Null(PanicFormat.Parse("soon"));
        Assert.True(PanicFormat.HasLocation(51.5, -0.1));
        Assert.False(PanicFormat.HasLocation(51.5, null));
        // A latitude beyond 90 degrees counts as no location, and so does a missing coordinate.
        Assert.False(PanicFormat.HasLocation(95, 10));
        // The map link is a search query with latitude and longitude joined by a comma.
        Assert.Equal("https://www.google.com/maps/search/?api=1&query=51.50135,-0.14189", PanicFormat.MapUrl(51.50135, -0.14189));
    }

    /// <summary>The history page, with the overlay it can show on top, opens with no binding error.</summary>
    [AvaloniaFact]
    public void Panic_views_bind_without_errors()
    {
        Harness.InitApp();
        var page = new PanicHistoryViewModel();
        // The environment variable picks which design state is loaded, and it is cleared in
        // finally so no later test sees it.
        Environment.SetEnvironmentVariable("PANIC_DESIGN_STATE", "overlay-confirm");
        try { page.ApplyDesignData(); }
        finally { Environment.SetEnvironmentVariable("PANIC_DESIGN_STATE", null); }
        // Errors from earlier steps are drained so only this window's bindings are judged.
        Harness.TakeBindingErrors();
        var window = new Window { Content = page, Width = 1200, Height = 800 };
        window.Show();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        window.Close();
        var errors = Harness.TakeBindingErrors();
        Assert.True(errors.Count == 0, string.Join("\n", errors));
    }
}
