/*
 * Runs the setup wizard on a first run, on a rerun from Settings and on a start with an older
 * setup version. It checks which choices reach the settings file, the language, the autostart
 * entry and the start page. All but the catalog test run inside KeepingSettings. KeepingSettings
 * snapshots the shared settings as a JSON copy and writes every property back afterwards.
 * ContinueTo moves the wizard by waiting for CanContinue and pressing Continue until a step of the
 * wanted type is shown, so each call also passes every step before that one.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;
using ZalvoVo.Desktop;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Platform;
using ZalvoVo.Desktop.Core.Settings;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Features.Settings;
using ZalvoVo.Desktop.Setup;
using ZalvoVo.Desktop.Setup.Engine;
using ZalvoVo.Desktop.Setup.Steps.Device;
using ZalvoVo.Desktop.Setup.Steps.Identity;
using ZalvoVo.Desktop.Setup.Steps.Personalise;
using ZalvoVo.Desktop.ViewModels;
using ZalvoVo.Desktop.Views.Shell;

namespace ZalvoVo.Tests;

public class SetupTests
{
    /// <summary>
    /// Where the startup step's launch-at-login entry appears under the test home; KeepingSettings
    /// deletes it afterwards.
    /// </summary>
    private static readonly string Autostart = Path.Combine(Harness.Home, "config", "autostart", "zalvovo.desktop");

    /// <summary>Runs a test over the shared settings and puts every setting (and the language,
    /// the autostart entry) back afterwards.</summary>
    private static async Task KeepingSettings(Func<Task> test)
    {
        Harness.InitApp();
        // A serialize-then-deserialize round trip gives a separate object, so changes the test
        // makes to Svc.Settings do not reach the snapshot.
        var saved = JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(Svc.Settings))!;
        try { await test(); }
        finally
        {
            // Each readable and writable property is set back on the live settings object, rather
            // than swapping the object out.
            foreach (var p in typeof(AppSettings).GetProperties().Where(p => p.CanRead && p.CanWrite))
                p.SetValue(Svc.Settings, p.GetValue(saved));
            Svc.Settings.Save();
            // Language and accessibility are applied again because steps change them as they are
            // chosen, for example fr-FR and the larger text scale.
            Loc.Instance.SetLanguage(saved.Language);
            Svc.ApplyAccessibility();
            // Only an existing entry is deleted, so tests that never reach the startup step do not
            // fail here.
            if (File.Exists(Autostart)) File.Delete(Autostart);
        }
    }

    /// <summary>
    /// Fails the test unless the shown step is a T, and returns it typed.
    /// </summary>
    private static T Step<T>(SetupWizardViewModel w) => Assert.IsType<T>(w.Frame!.Body);

    /// <summary>Continues (waiting for each step to allow it) until the step shown is a T.</summary>
    private static async Task<T> ContinueTo<T>(SetupWizardViewModel w)
    {
        // The type is checked before any wait, so when T is already shown nothing is pressed.
        while (w.Frame?.Body is not T)
        {
            await Harness.WaitUntil(() => w.CanContinue);
            await w.ContinueCommand.ExecuteAsync(null);
        }
        return (T)w.Frame.Body;
    }

    /// <summary>
    /// Read from the file each time, so the assertions see what was saved rather than the values in
    /// memory.
    /// </summary>
    private static JsonElement SettingsOnDisk() => JsonDocument.Parse(File.ReadAllText(AppPaths.SettingsFile)).RootElement;

    [AvaloniaFact]
    public Task First_run_walks_the_steps_and_Finish_stores_the_choices_then_opens_the_shell() => KeepingSettings(async () =>
    {
        // Signed out and marked not set up, so the root's start opens the first-run wizard.
        await Svc.Auth.SignOutAsync();
        Svc.Settings.SetupCompleted = false;
        var root = Harness.NewRoot();
        // Not awaited yet, because the start finishes only after the wizard is done.
        var start = root.StartAsync();
        await Harness.WaitUntil(() => root.Current is SetupWizardViewModel);
        var w = (SetupWizardViewModel)root.Current;
        Assert.True(w.IsFirstRun);

        await ContinueTo<LanguageStepViewModel>(w);
        Step<LanguageStepViewModel>(w).Choose("fr-FR");
        Assert.Equal("fr-FR", Loc.Instance.Language);
        // Choosing a language also switches the current culture.
        Assert.Equal("fr-FR", System.Globalization.CultureInfo.CurrentCulture.Name);

        var access = await ContinueTo<AccessibilityStepViewModel>(w);
        access.LargerCommand.Execute(null);
        access.HighContrast = true;
        // One press of Larger leaves the scale at 1.1, compared to three decimal places.
        Assert.Equal(1.1, Svc.Settings.TextScale, 3);

        var region = await ContinueTo<RegionStepViewModel>(w);
        // Choosing the "12" option is what makes Use24HourClock false on disk below.
        region.SelectedClock = region.ClockOptions.First(o => o.Key == "12");

        var signIn = await ContinueTo<SignInStepViewModel>(w);
        Assert.False(w.CanSkip);
        // The embedded sign-in form appears some time after the step opens, hence the wait.
        await Harness.WaitUntil(() => signIn.SignIn is not null);
        signIn.SignIn!.Entry.Email = "parent@nursery.test";
        signIn.SignIn.Entry.Password = "parent-pass";
        await signIn.SignIn.Entry.SignInCommand.ExecuteAsync(null);
        await Harness.WaitUntil(() => signIn.IsSignedIn);
        // Signing in inside the wizard keeps the wizard on screen instead of switching the root to
        // the shell.
        Assert.Same(w, root.Current);

        var confirm = await ContinueTo<ConfirmSettingStepViewModel>(w);
        // The confirm step loads its brand before it is ready.
        await Harness.WaitUntil(() => confirm.IsReady);
        Assert.NotNull(confirm.Brand);

        var notify = await ContinueTo<NotificationsStepViewModel>(w);
        notify.DesktopNotifications = true;
        await notify.SendTestCommand.ExecuteAsync(null);
        Assert.NotNull(notify.TestResult);

        (await ContinueTo<AppearanceStepViewModel>(w)).IsCompact = true;
        var files = await ContinueTo<FilesStepViewModel>(w);
        files.Folder = Path.Combine(Harness.Home, "setup-downloads");
        (await ContinueTo<PrivacyStepViewModel>(w)).Acknowledged = true;
        (await ContinueTo<StartupStepViewModel>(w)).LaunchAtLogin = true;

        var summary = await ContinueTo<SummaryStepViewModel>(w);
        // The autostart entry already exists once the startup step is passed, before Finish is
        // pressed.
        Assert.True(File.Exists(Autostart));
        await summary.SaveCopyCommand.ExecuteAsync(null);
        // The copy is written into the folder chosen on the files step.
        Assert.StartsWith(Path.Combine(Harness.Home, "setup-downloads"), summary.SavedPath);
        Assert.Contains(summary.Rows[0].Label, File.ReadAllText(summary.SavedPath!));

        Assert.True(w.IsLastStep);
        // Continue on the last step finishes the wizard, which lets the root's start complete and
        // open the shell.
        await w.ContinueCommand.ExecuteAsync(null);
        await start;
        await Harness.WaitUntil(() => root.Current is ShellViewModel);

        var json = SettingsOnDisk();
        Assert.True(json.GetProperty("SetupCompleted").GetBoolean());
        // Finishing records the current setup version, the value the older-version test compares
        // against.
        Assert.Equal(SetupWizardViewModel.CurrentSetupVersion, json.GetProperty("SetupVersion").GetInt32());
        Assert.Equal("fr-FR", json.GetProperty("Language").GetString());
        Assert.Equal(1.1, json.GetProperty("TextScale").GetDouble(), 3);
        Assert.False(json.GetProperty("Use24HourClock").GetBoolean());
        Assert.True(json.GetProperty("CompactDensity").GetBoolean());
        Assert.True(json.GetProperty("PrivacyAcknowledged").GetBoolean());
        Assert.True(json.GetProperty("LaunchAtLogin").GetBoolean());

        // A second start goes straight to the shell.
        var again = Harness.NewRoot();
        // A setup version that is current and completed skips the wizard.
        await again.StartAsync();
        await Harness.WaitUntil(() => again.Current is ShellViewModel);
    });

    [AvaloniaFact]
    public Task A_required_step_cannot_be_passed_without_its_answer_and_says_why() => KeepingSettings(async () =>
    {
        // A rerun starts signed in and skips the sign-in step, so ContinueTo can walk to the
        // privacy step.
        await Harness.SignInAsync("parent");
        Svc.Settings.PrivacyAcknowledged = false;
        var w = new SetupWizardViewModel(() => { }, SetupWizardMode.Rerun);
        var privacy = await ContinueTo<PrivacyStepViewModel>(w);

        Assert.False(w.CanContinue);
        Assert.False(w.CanSkip);
        Assert.True(w.Frame!.IsRequired);
        // Calling ContinueAsync through the host interface goes around CanContinue, yet the step
        // still refuses and Body stays the same.
        await ((ISetupWizardHost)w).ContinueAsync();
        Assert.Same(privacy, w.Frame.Body);
        // Leaving an unanswered required step returns false and turns on the hint.
        Assert.False(await privacy.OnLeavingAsync());
        Assert.True(privacy.ShowRequiredHint);

        privacy.Acknowledged = true;
        // Answering the step clears the hint.
        Assert.False(privacy.ShowRequiredHint);
        await ContinueTo<StartupStepViewModel>(w);
        // Leaving the answered step saves the acknowledgement.
        Assert.True(Svc.Settings.PrivacyAcknowledged);
    });

    [AvaloniaFact]
    public Task Run_setup_again_from_Settings_has_only_rerunnable_steps_and_saves() => KeepingSettings(async () =>
    {
        await Harness.SignInAsync("parent");
        var main = new MainWindow();
        main.Show();
        // Not awaited yet, because its result arrives only after the wizard's window finishes.
        var run = SettingsHooks.RunSetupAgain!();
        await Harness.WaitUntil(() => main.OwnedWindows.Count > 0);
        var window = main.OwnedWindows[0];
        // The owned window's content is a ScaleHost wrapping a ContentControl whose Content is the
        // wizard.
        var w = Assert.IsType<SetupWizardViewModel>(((ContentControl)((ScaleHost)window.Content!).Child!).Content);

        Assert.True(w.IsRerun);
        var ids = w.Phases.SelectMany(g => g.Steps).Select(e => e.Id).ToList();
        Assert.DoesNotContain("identity.sign-in", ids);
        Assert.Contains("identity.confirm-setting", ids);
        Assert.Contains("personalise.summary", ids);

        // The opposite of the current value, so the value on disk can only match if the rerun
        // saved it.
        var compact = !Svc.Settings.CompactDensity;
        (await ContinueTo<AppearanceStepViewModel>(w)).IsCompact = compact;
        (await ContinueTo<PrivacyStepViewModel>(w)).Acknowledged = true;
        await ContinueTo<SummaryStepViewModel>(w);
        // On a rerun's last step the Continue button reads Done.
        Assert.Equal(Loc.T("setup-engine.action.done"), w.ContinueLabel);
        await w.ContinueCommand.ExecuteAsync(null);

        // Finishing the rerun completes RunSetupAgain with true.
        Assert.True(await run);
        Assert.Equal(compact, SettingsOnDisk().GetProperty("CompactDensity").GetBoolean());
        main.Close();
    });

    [AvaloniaFact]
    public Task The_start_page_chosen_in_setup_is_where_the_next_start_opens() => KeepingSettings(async () =>
    {
        await Harness.SignInAsync("parent");
        var sidebar = new ModulesStepViewModel();
        sidebar.StartPage = sidebar.StartOptions.First(o => o.Key == "forms");
        // Leaving the step saves the chosen start page.
        Assert.True(await sidebar.OnLeavingAsync());

        var root = Harness.NewRoot();
        await root.StartAsync();
        await Harness.WaitUntil(() => root.Current is ShellViewModel);
        // The forms start option opens the shell on MyFormsViewModel.
        Assert.IsType<ZalvoVo.Desktop.Features.Consent.Mine.MyFormsViewModel>(((ShellViewModel)root.Current).CurrentPage);
    });

    [AvaloniaFact]
    public Task The_sidebar_step_offers_a_parent_one_home() => KeepingSettings(async () =>
    {
        await Harness.SignInAsync("parent");
        var sidebar = new ModulesStepViewModel();
        // Exactly one option with the home key is offered to a parent.
        Assert.Single(sidebar.StartOptions, o => o.Key == "home");
    });

    [AvaloniaFact]
    public void The_catalog_orders_steps_by_phase_then_order_and_rerun_drops_the_sign_in()
    {
        Harness.InitApp();
        var first = SetupStepCatalog.CreateEntries(SetupWizardMode.FirstRun).Select(e => e.Id).ToList();
        Assert.Equal(new[]
        {
            "welcome", "language", "accessibility", "region", "identity.sign-in", "identity.confirm-setting",
            "personalise.sidebar", "personalise.notifications", "personalise.appearance", "personalise.files",
            "personalise.privacy", "personalise.startup", "personalise.summary",
        }, first);
        var rerun = SetupStepCatalog.CreateEntries(SetupWizardMode.Rerun).Select(e => e.Id);
        // The rerun list is the first-run list without the sign-in step, in the same order.
        Assert.Equal(first.Where(id => id != "identity.sign-in"), rerun);
    }

    [AvaloniaFact]
    public Task Skip_Back_and_the_rail_move_between_the_steps() => KeepingSettings(async () =>
    {
        await Harness.SignInAsync("parent");
        var w = new SetupWizardViewModel(() => { }, SetupWizardMode.Rerun);
        // The wizard opens on Welcome, which can be neither skipped nor gone back from.
        Step<WelcomeStepViewModel>(w);
        Assert.False(w.CanSkip);
        Assert.False(w.CanGoBack);

        await ContinueTo<LanguageStepViewModel>(w);
        // Skipping moves on and marks the language step as skipped on the rail, while Welcome
        // counts as done.
        await w.SkipCommand.ExecuteAsync(null);
        Step<AccessibilityStepViewModel>(w);
        var rail = w.Phases.SelectMany(g => g.Steps).ToList();
        Assert.True(rail.Single(e => e.Id == "language").IsSkipped);
        Assert.True(rail.Single(e => e.Id == "welcome").IsDone);

        await w.BackCommand.ExecuteAsync(null);
        Step<LanguageStepViewModel>(w);
        // Jumping uses the rail entry itself as the command parameter.
        await w.JumpToCommand.ExecuteAsync(rail.Single(e => e.Id == "welcome"));
        Step<WelcomeStepViewModel>(w);
        Assert.False(w.CanGoBack);
    });

    [AvaloniaFact]
    public Task An_older_setup_version_runs_the_wizard_again_at_start() => KeepingSettings(async () =>
    {
        // One version below the current one is enough to make the wizard run again at start.
        Svc.Settings.SetupVersion = SetupWizardViewModel.CurrentSetupVersion - 1;
        var root = Harness.NewRoot();
        // Not awaited, because the start does not finish while the wizard is open.
        _ = root.StartAsync();
        await Harness.WaitUntil(() => root.Current is SetupWizardViewModel);
    });

    /// <summary>The wizard and every step's view open with no binding error.</summary>
    [AvaloniaFact]
    public Task Setup_views_bind_without_errors() => KeepingSettings(async () =>
    {
        await Harness.SignInAsync("parent");
        // The wizard itself plus every first-run step's view model.
        var screens = new List<object> { new SetupWizardViewModel(() => { }, SetupWizardMode.Rerun) };
        foreach (var e in SetupStepCatalog.CreateEntries(SetupWizardMode.FirstRun))
        {
            // Each step is entered before its view is shown, as the wizard would do.
            await e.Step.OnEnterAsync();
            screens.Add(e.Vm);
        }
        // Errors raised while entering the steps are drained, so only those from showing the views
        // are counted.
        Harness.TakeBindingErrors();
        foreach (var vm in screens)
        {
            var window = new Window { Content = vm, Width = 1200, Height = 800 };
            window.Show();
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            window.Close();
            (vm as ISetupStepExit)?.OnExited();
        }
        var errors = Harness.TakeBindingErrors();
        Assert.True(errors.Count == 0, string.Join("\n", errors));
    });
}
