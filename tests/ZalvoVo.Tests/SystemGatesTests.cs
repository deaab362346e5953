/*
 * Drives the app's root and shell view models against seeded rows in the test database and checks
 * which screen each system gate leaves the user on. Tests write gate settings with Setting, then
 * start a root or sign in, and poll with Harness.WaitUntil until root.Current becomes a gate,
 * sign-in, role-problem or shell view model. SystemGate keeps static state that every test shares,
 * so settings are written before the app reads them. Each test switches its gate off again in a
 * finally block so later tests start with an open app.
 */
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Xunit;
using ZalvoVo.Backend;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Features.Auth;
using ZalvoVo.Desktop.Features.Auth.SecondStep;
using ZalvoVo.Desktop.Features.SystemGates;
using ZalvoVo.Desktop.Views.Shell;
using static ZalvoVo.Tests.AuthExtrasTests;

namespace ZalvoVo.Tests;

/// <summary>Maintenance mode, the launch lock, the announcement and the role problem.</summary>
public class SystemGatesTests
{
    /// <summary>
    /// Rewrites the value of the system_settings row whose key matches. Callers pass every field
    /// the gate reads, including empty and null ones.
    /// </summary>
    private static void Setting(string key, JsonObject value)
        => Db.Update("system_settings", r => Store.Text(r["key"]) == key, new JsonObject { ["value"] = value });

    /// <summary>Both gates off again, and the app's view of them re-read.</summary>
    private static async Task GatesOff()
    {
        // Writes both gates as disabled, then re-reads them, because SystemGate otherwise keeps
        // the last state it loaded.
        Setting("maintenance_mode", new JsonObject { ["enabled"] = false, ["message"] = "" });
        Setting("launch_lock", new JsonObject { ["enabled"] = false, ["title"] = "", ["subtitle"] = "", ["unlock_at"] = null });
        await SystemGate.RefreshAsync();
    }

    [AvaloniaFact]
    public async Task Maintenance_mode_covers_the_app_and_lifts_when_cleared()
    {
        try
        {
            // Written before signing in, so the gate is already on when the app checks it after
            // sign-in.
            Setting("maintenance_mode", new JsonObject { ["enabled"] = true, ["message"] = "Back at noon." });
            var (root, signIn) = await AtSignIn();
            await SignIn(signIn, NewAccount("parent"), "Start#2026");
            // The root switches screens asynchronously, so the test polls instead of asserting at
            // once.
            await Harness.WaitUntil(() => root.Current is SystemGateViewModel);
            var gate = (SystemGateViewModel)root.Current;
            Assert.Equal((GateKind.Maintenance, "Back at noon."), (gate.Kind, gate.Body));

            // While maintenance is still on, trying again keeps the same gate instance and only
            // sets a note that a check ran.
            await gate.TryAgainCommand.ExecuteAsync(null);
            Assert.Same(gate, root.Current);
            Assert.NotNull(gate.CheckedNote);

            // Once the setting is cleared, the next try again reads it and moves the root on to
            // the shell.
            Setting("maintenance_mode", new JsonObject { ["enabled"] = false, ["message"] = "" });
            await gate.TryAgainCommand.ExecuteAsync(null);
            await Harness.WaitUntil(() => root.Current is ShellViewModel);
        }
        finally { await GatesOff(); }
    }

    [AvaloniaFact]
    public async Task Launch_lock_counts_down_reveals_staff_sign_in_and_lifts_when_cleared()
    {
        try
        {
            // The unlock time is two days and one hour ahead, in round-trip format. The extra hour
            // keeps the leading countdown cell at "02" while the test runs.
            Setting("launch_lock", new JsonObject
            {
                ["enabled"] = true, ["title"] = "Opening in spring", ["subtitle"] = "",
                ["unlock_at"] = DateTimeOffset.UtcNow.AddDays(2).AddHours(1).ToString("O"),
            });
            // A fresh, signed-out root sees the lock before anyone signs in.
            Harness.InitApp();
            await Svc.Auth.SignOutAsync();
            var root = new ZalvoVo.Desktop.ViewModels.RootViewModel();
            await root.StartAsync();
            await Harness.WaitUntil(() => root.Current is SystemGateViewModel);
            var gate = (SystemGateViewModel)root.Current;
            Assert.Equal((GateKind.LaunchLock, "Opening in spring", true), (gate.Kind, gate.Title, gate.HasCountdown));
            Assert.Equal("02", gate.Countdown[0].Value);
            // A signed-out user behind the lock can still reach the staff sign-in.
            Assert.True(gate.CanRevealStaffSignIn);

            // An admin gets in behind the lock.
            gate.StaffSignInCommand.Execute(null);
            await Harness.WaitUntil(() => root.Current is SignInViewModel);
            await SignIn((SignInViewModel)root.Current, "admin@nursery.test", "admin-pass");
            // The admin completes the MFA step and gets past the lock.
            await Passes(await Step<MfaChallengeViewModel>(root), "ADMINTOTPSEEDAAAAAAAAAAAAAAAAAAA", root);

            // Anyone else signed in stays behind it until the lock is cleared.
            await Svc.Auth.SignOutAsync();
            await Harness.WaitUntil(() => root.Current is SignInViewModel);
            await SignIn((SignInViewModel)root.Current, NewAccount("parent"), "Start#2026");
            // The pattern waits for a gate shown to a signed-in user, not the earlier signed-out
            // gate.
            await Harness.WaitUntil(() => root.Current is SystemGateViewModel { IsSignedIn: true });
            gate = (SystemGateViewModel)root.Current;
            Setting("launch_lock", new JsonObject { ["enabled"] = false, ["title"] = "", ["subtitle"] = "", ["unlock_at"] = null });
            await gate.TryAgainCommand.ExecuteAsync(null);
            await Harness.WaitUntil(() => root.Current is ShellViewModel);
        }
        finally { await GatesOff(); }
    }

    /// <summary>Who each gate stops: admin passes both, support passes maintenance, a past unlock time opens the lock.</summary>
    [AvaloniaFact]
    public async Task Gates_apply_by_role_and_time()
    {
        Harness.InitApp();
        var soon = DateTimeOffset.UtcNow.AddHours(1);
        // Positional state: the second argument turns the launch lock on, and UnlockAt is one hour
        // ahead. In the next line, the first argument turns maintenance on.
        var locked = new SystemGateState(false, true, null, null, soon, null);
        var maintenance = new SystemGateState(true, false, null, null, null, null);
        try
        {
            // SetForDesign sets gate state directly, with no database read, so Evaluate can be
            // tested in isolation.
            SystemGate.SetForDesign(locked);
            Assert.Equal(GateKind.LaunchLock, SystemGate.Evaluate(signedIn: false, staffSignInRevealed: false));
            // A revealed staff sign-in lets a signed-out user past the lock, so they can reach the
            // sign-in form.
            Assert.Equal(GateKind.None, SystemGate.Evaluate(signedIn: false, staffSignInRevealed: true));
            // An unlock time one minute in the past means the lock no longer stops anyone.
            SystemGate.SetForDesign(locked with { UnlockAt = DateTimeOffset.UtcNow.AddMinutes(-1) });
            Assert.Equal(GateKind.None, SystemGate.Evaluate(signedIn: false, staffSignInRevealed: false));

            // Each row gives the gate expected for that role under the lock and under maintenance.
            foreach (var (role, lockGate, maintenanceGate) in new[]
                     { ("admin", GateKind.None, GateKind.None), ("support", GateKind.LaunchLock, GateKind.None), ("parent", GateKind.LaunchLock, GateKind.Maintenance) })
            {
                await Harness.SignInAsync(role);
                // State is set after each sign-in, so Evaluate sees exactly the state being
                // checked.
                SystemGate.SetForDesign(locked);
                Assert.Equal(lockGate, SystemGate.Evaluate(signedIn: true, staffSignInRevealed: false));
                SystemGate.SetForDesign(maintenance);
                Assert.Equal(maintenanceGate, SystemGate.Evaluate(signedIn: true, staffSignInRevealed: false));
            }
            // The state is still maintenance-only here. Since a signed-out user gets None,
            // maintenance only stops users who are signed in.
            Assert.Equal(GateKind.None, SystemGate.Evaluate(signedIn: false, staffSignInRevealed: false));
        }
        finally { await SystemGate.RefreshAsync(); }
    }

    [AvaloniaFact]
    public async Task Announcement_is_shown_once_per_device()
    {
        // A fresh id means ids seen in earlier runs cannot hide this announcement.
        var id = "notice-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            await Harness.SignInAsync("parent");
            // Shells of earlier roots in this test run open on the sign-in too; let them settle first.
            // A check still running when an earlier test ended never finishes (the headless
            // dispatcher drops its queue between tests) and would hold the one-at-a-time guard.
            await Settle(1500);
            // Clears the private static one-at-a-time flag through reflection, in case an
            // abandoned check left it set.
            typeof(SystemAnnouncements).GetField("_checking", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, false);
            Setting("system_announcement", new JsonObject { ["active"] = true, ["id"] = id, ["title"] = "Closed on Friday", ["message"] = "Training day." });
            var shell = new ShellViewModel();
            // A new shell starts the announcement check and shows its result as a dialog.
            await Harness.WaitUntil(() => shell.Dialog is not null);
            Assert.Equal(("Closed on Friday", "Training day."), (shell.Dialog!.Title, shell.Dialog.Body));
            shell.Dialog.ConfirmCommand.Execute(null);
            // Confirming the dialog records the id as seen on this device.
            Assert.Contains(id, SystemGatesState.Instance.SeenAnnouncementIds);

            var again = new ShellViewModel();
            // A seen announcement makes CheckAsync return null, so no dialog is built.
            Assert.Null(await SystemAnnouncements.CheckAsync());
            // Gives the second shell's own check time to finish before asserting it opened
            // nothing.
            await Settle(300);
            Assert.Null(again.Dialog);
        }
        finally { Setting("system_announcement", new JsonObject { ["active"] = false, ["id"] = "", ["title"] = "", ["message"] = "" }); }
    }

    [AvaloniaFact]
    public async Task Account_without_a_usable_role_sees_the_role_problem_and_try_again_reloads()
    {
        // An account created with the "user" role, which the app treats as having no usable role.
        var email = NewAccount("user");
        var (root, signIn) = await AtSignIn();
        await SignIn(signIn, email, "Start#2026");
        await Harness.WaitUntil(() => root.Current is RoleProblemViewModel);
        var problem = (RoleProblemViewModel)root.Current;
        Assert.Contains(email, problem.Identity);

        await problem.TryAgainCommand.ExecuteAsync(null);
        // Trying again with nothing changed keeps the role-problem screen and shows the localized
        // "still" note.
        Assert.Equal(Loc.T("system-gates.role.still"), problem.StillNote);

        // Giving the profile the parent role lets the next try again reach the shell.
        Db.Update("profiles", p => Store.Text(p["email"]) == email, new JsonObject { ["roles"] = new JsonArray("parent") });
        await problem.TryAgainCommand.ExecuteAsync(null);
        await Harness.WaitUntil(() => root.Current is ShellViewModel);
    }
}
