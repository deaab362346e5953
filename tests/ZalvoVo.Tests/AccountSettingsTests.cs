using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using OtpNet;
using SkiaSharp;
using Xunit;
using ZalvoVo.Backend;
using ZalvoVo.Desktop;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Auth;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Platform;
using ZalvoVo.Desktop.Core.Settings;
using ZalvoVo.Desktop.Features.Account;
using ZalvoVo.Desktop.Features.Auth.SecondStep;
using ZalvoVo.Desktop.Features.Settings;
using ZalvoVo.Desktop.Views.Shell;

namespace ZalvoVo.Tests;

public class AccountSettingsTests
{
    private const string ParentId = "30000000-0000-4000-8000-000000000005";

    private static async Task<(ShellViewModel Shell, AccountPageViewModel Page)> OpenAccountAsync(string role)
    {
        await SignInSettledAsync(role);
        var shell = new ShellViewModel();
        shell.OpenAccountCommand.Execute(null);
        await Harness.WaitUntil(() => shell.CurrentPage is AccountPageViewModel { IsLoading: false });
        return (shell, (AccountPageViewModel)shell.CurrentPage!);
    }

    private static async Task<SettingsPageViewModel> OpenSettingsAsync(ShellViewModel shell)
    {
        shell.OpenSettingsCommand.Execute(null);
        await Harness.WaitUntil(() => shell.CurrentPage is SettingsPageViewModel { IsLoading: false });
        return (SettingsPageViewModel)shell.CurrentPage!;
    }

    /// <summary>
    /// Signs in; when that ends a signed-out spell, root screens left by earlier tests route the
    /// sign-in and open shells of their own, so this waits until they have.
    /// </summary>
    internal static async Task SignInSettledAsync(string role)
    {
        Harness.InitApp();
        // Read before signing in, because only the step from signed out to signed in sets the root
        // screens routing.
        var wasSignedIn = Svc.Auth.State == AuthState.SignedIn;
        await Harness.SignInAsync(role);
        if (wasSignedIn) return;
        var (nav, since) = (Svc.Nav, DateTime.UtcNow);
        // Each change of Svc.Nav restarts the 400 ms window, so this returns only once navigation
        // has stayed put that long.
        while (DateTime.UtcNow - since < TimeSpan.FromMilliseconds(400))
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
            if (Svc.Nav != nav) (nav, since) = (Svc.Nav, DateTime.UtcNow);
        }
    }

    private static JsonObject Profile(string userId) => Harness.Backend.Store.Find("profiles", "user_id", userId)!;

    // ----- Account ---------------------------------------------------------------------------

    [AvaloniaFact]
    public async Task Account_shows_the_signed_in_name_email_roles_and_brand()
    {
        var (shell, page) = await OpenAccountAsync("parent");
        Assert.Equal("Pat Parent", page.FullName);
        Assert.Equal("parent@nursery.test", page.Email);
        Assert.Equal(Loc.T("role.parent"), Assert.Single(page.Roles).Label);
        Assert.Contains(page.Details, d => d.Value == "Little Acorns");
        Assert.False(page.IsPreview);
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task Parent_opens_my_forms_and_data_rights_from_the_account_page()
    {
        var (shell, page) = await OpenAccountAsync("parent");
        Assert.True(page.ShowForms && page.ShowDataRights);
        page.OpenFormsCommand.Execute(null);
        Assert.IsType<ZalvoVo.Desktop.Features.Consent.Mine.MyFormsViewModel>(shell.CurrentPage);
        shell.OpenAccountCommand.Execute(null);
        ((AccountPageViewModel)shell.CurrentPage!).OpenDataRightsCommand.Execute(null);
        Assert.IsType<ZalvoVo.Desktop.Features.DataRights.DataRightsPageViewModel>(shell.CurrentPage);
        // The data rights page still counts as part of the account tab.
        Assert.Equal("account", shell.Tabs.Single(t => t.IsActive).Key);
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task Account_photo_is_stored_and_shown_again_after_a_restart()
    {
        var (shell, page) = await OpenAccountAsync("parent");
        using var bitmap = new SKBitmap(800, 600);
        bitmap.Erase(SKColors.Teal);
        var png = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100).ToArray();

        await page.SetPhotoAsync(png);
        Assert.Null(page.PhotoError);
        Assert.True(page.HasPhoto);
        var url = Profile(ParentId)["avatar_url"]!.GetValue<string>();
        using var served = SKBitmap.Decode(await new HttpClient().GetByteArrayAsync(url));
        // 800 x 600 comes back as 512 x 384: scaled by 0.64 so the long side is 512, keeping the
        // 4:3 shape.
        Assert.Equal((512, 384), (served.Width, served.Height));

        // A new start reads the photo back from the profile.
        shell.Dispose();
        (shell, page) = await OpenAccountAsync("parent");
        Assert.True(page.HasPhoto);
        shell.Dispose();

        // Bytes that are no image give the unreadable error.
        await page.SetPhotoAsync([1, 2, 3]);
        Assert.Equal(Loc.T("account.photo.unreadable"), page.PhotoError);
    }

    [AvaloniaFact]
    public async Task Two_step_method_is_chosen_and_the_authenticator_enrolled_and_removed()
    {
        var (shell, page) = await OpenAccountAsync("parent");
        page.TogglePickerCommand.Execute(null);
        Assert.True(page.ShowPicker);

        page.Methods.First(m => m.Key == "email").ChooseCommand.Execute(null);
        await Harness.WaitUntil(() => page.Method == "email");
        Assert.Equal("email", Profile(ParentId)["parent_2fa_method"]!.GetValue<string>());

        // The authenticator is set up on its own page, then the account page shows it.
        page.Methods.First(m => m.Key == "totp").ChooseCommand.Execute(null);
        await Harness.WaitUntil(() => shell.CurrentPage is TwoStepEnrolPageViewModel { Enrol.HasEnrolment: true });
        var enrol = ((TwoStepEnrolPageViewModel)shell.CurrentPage!).Enrol;
        // Computes the current code from the base32 secret, as an authenticator app would.
        enrol.Code = new Totp(Base32Encoding.ToBytes(enrol.Enrolment!.Secret)).ComputeTotp();
        await enrol.VerifyCommand.ExecuteAsync(null);
        await Harness.WaitUntil(() => shell.CurrentPage == page);
        // The account page is refreshed to read the new method and enrolment back.
        page.RefreshCommand.Execute(null);
        await Harness.WaitUntil(() => page.Method == "totp" && page.TotpEnrolled);

        // Leaving the authenticator removes it (AccountMfa), then saves the new method.
        page.Methods.First(m => m.Key == "none").ChooseCommand.Execute(null);
        await Harness.WaitUntil(() => page.Method == "none");
        Assert.False(page.TotpEnrolled);
        Assert.Empty(Harness.Backend.Store.Where("auth_factors", f => f["user_id"]!.GetValue<string>() == ParentId));
        Assert.Null(page.SecurityError);
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task Staff_are_held_to_the_authenticator_and_sms_needs_a_phone()
    {
        var (shell, page) = await OpenAccountAsync("staff");
        Assert.True(page.IsStaffType);
        Assert.False(page.ShowDataRights);
        Assert.All(page.Methods.Where(m => m.Key != "totp"), m => Assert.False(m.IsEnabled));
        // The server refuses email for staff as well, not only the disabled choices on the page.
        var refused = await Svc.People.CallAsync<SetTwoFactorResponse>("me.set-2fa", new { method = "email" });
        Assert.False(refused.ValueOrDefault?.Ok);
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task Sign_out_from_account_asks_first()
    {
        var (shell, page) = await OpenAccountAsync("parent");
        // Left running while the dialog is answered; cancelling keeps the user signed in.
        var asking = page.SignOutCommand.ExecuteAsync(null);
        await Harness.WaitUntil(() => shell.Dialog is not null);
        shell.Dialog!.CancelCommand.Execute(null);
        await asking;
        Assert.Equal(AuthState.SignedIn, Svc.Auth.State);

        asking = page.SignOutCommand.ExecuteAsync(null);
        await Harness.WaitUntil(() => shell.Dialog is not null);
        shell.Dialog!.ConfirmCommand.Execute(null);
        await asking;
        Assert.Equal(AuthState.SignedOut, Svc.Auth.State);
        shell.Dispose();
    }

    // ----- Settings --------------------------------------------------------------------------

    [AvaloniaFact]
    public async Task Settings_rows_commit_at_once_and_survive_a_restart()
    {
        var (shell, _) = await OpenAccountAsync("parent");
        var s = await OpenSettingsAsync(shell);
        try
        {
            s.TextSizes.First(c => (double)c.Value == 1.3).IsSelected = true;
            s.Densities.First(c => (bool)c.Value).IsSelected = true;
            s.ReducedMotion = true;
            s.SelectedLanguage = s.Languages.First(l => (string)l.Value == "cy-GB");
            s.DesktopNotifications = false;
            s.Topics.First(t => t.Key == "consent").IsOn = false;
            s.SelectedLock = s.LockOptions.First(o => (int)o.Value == 30);

            // Read back from disk with no save step, so each change above was written as it was
            // made.
            var again = AppSettings.Load();
            Assert.Equal(1.3, again.TextScale);
            Assert.True(again.CompactDensity && again.ReducedMotion);
            Assert.Equal("cy-GB", again.Language);
            Assert.False(again.DesktopNotifications);
            Assert.False(again.NotificationTopics["consent"]);
            Assert.Equal(30, again.AutoLockMinutes);
            Assert.Null(s.ErrorMessage);
            Assert.Contains(shell.Toasts, t => t.Message == Loc.T("settings.saved"));
        }
        finally
        {
            // Restores the defaults so later tests do not start in another language, scale or lock
            // time.
            s.TextSizes.First(c => (double)c.Value == 1.0).IsSelected = true;
            s.Densities.First(c => !(bool)c.Value).IsSelected = true;
            s.ReducedMotion = false;
            s.SelectedLanguage = s.Languages.First(l => (string)l.Value == "en-GB");
            s.DesktopNotifications = true;
            s.SelectedLock = s.LockOptions.First(o => (int)o.Value == 10);
            shell.Dispose();
        }
    }

    [AvaloniaFact]
    public async Task Settings_forget_email_reset_layout_and_downloads_folder()
    {
        var (shell, _) = await OpenAccountAsync("parent");
        // Values set first so there is something to forget and reset.
        Svc.Settings.WindowWidth = 1200;
        Svc.Settings.WindowHeight = 800;
        Svc.Settings.DownloadsFolder = Path.Combine(Harness.Home, "exports");
        var s = await OpenSettingsAsync(shell);
        Assert.True(s.HasRememberedEmail && s.HasRememberedLayout);
        Assert.False(s.IsDefaultDownloads);

        s.ForgetEmailCommand.Execute(null);
        s.ResetLayoutCommand.Execute(null);
        s.OpenDownloadsCommand.Execute(null);
        // Opening the downloads folder creates it when it is missing.
        Assert.True(Directory.Exists(Path.Combine(Harness.Home, "exports")));
        s.UseDefaultFolderCommand.Execute(null);

        var again = AppSettings.Load();
        Assert.Null(again.LastSignedInEmail);
        Assert.Null(again.LastPage);
        Assert.Null(again.WindowWidth);
        Assert.Null(again.DownloadsFolder);
        // The stored folder is cleared while the page shows the default path.
        Assert.Equal(AppPaths.DefaultDownloadsDir, s.DownloadsFolder);
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task Settings_clear_cache_asks_then_clears()
    {
        var (shell, _) = await OpenAccountAsync("parent");
        var dir = Path.Combine(AppPaths.CacheDir, Svc.Auth.UserId!);
        Directory.CreateDirectory(dir);
        // A non-empty file, so the cache has a size and can be cleared.
        File.WriteAllBytes(Path.Combine(dir, "page.json"), new byte[4096]);
        var s = await OpenSettingsAsync(shell);
        Assert.True(s.CanClearCache);

        var clearing = s.ClearCacheCommand.ExecuteAsync(null);
        await Harness.WaitUntil(() => shell.Dialog is not null);
        Assert.True(shell.Dialog!.Danger);
        shell.Dialog.ConfirmCommand.Execute(null);
        await clearing;
        Assert.False(s.CanClearCache);
        Assert.Equal(0, FolderChecks.SizeOf(dir));
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task Settings_check_for_updates_run_setup_again_and_licences()
    {
        var (shell, _) = await OpenAccountAsync("parent");
        var s = await OpenSettingsAsync(shell);
        new MainWindow().Close();   // the window hands Settings its update check
        await s.CheckUpdatesCommand.ExecuteAsync(null);
        Assert.Equal(Loc.T("core.update.not_installed"), s.UpdateStatus);

        // The setup hook may be absent; only then the command should be disabled and answer with a
        // toast.
        if (SettingsHooks.RunSetupAgain is null)
        {
            Assert.False(s.CanRunSetupAgain);
            await s.RunSetupAgainCommand.ExecuteAsync(null);
            Assert.Contains(shell.Toasts, t => t.Message == Loc.T("settings.about.rerun_unavailable"));
        }

        s.ToggleLicencesCommand.Execute(null);
        Assert.True(s.ShowLicences);
        Assert.Contains(s.Licences, l => l.Component == "Avalonia");
        // These only have to run without throwing.
        s.ContactSupportCommand.Execute(null);
        s.OpenLogsCommand.Execute(null);
        s.OpenSettingsFolderCommand.Execute(null);
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task Settings_sign_out_asks_first()
    {
        var (shell, _) = await OpenAccountAsync("parent");
        var s = await OpenSettingsAsync(shell);
        var asking = s.SignOutCommand.ExecuteAsync(null);
        await Harness.WaitUntil(() => shell.Dialog is not null);
        shell.Dialog!.ConfirmCommand.Execute(null);
        await asking;
        Assert.Equal(AuthState.SignedOut, Svc.Auth.State);
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task Launch_at_login_writes_and_removes_the_autostart_entry()
    {
        var (shell, _) = await OpenAccountAsync("parent");
        var s = await OpenSettingsAsync(shell);
        // The autostart folder under XDG_CONFIG_HOME is where the freedesktop autostart entry is
        // written.
        var entry = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "autostart", "zalvovo.desktop");

        // Tray is set first, so the entry written when launch at login turns on carries
        // --minimised.
        s.MinimiseToTray = true;
        s.LaunchAtLogin = true;
        Assert.Contains("--minimised", File.ReadAllText(entry));
        Assert.True(AppSettings.Load().LaunchAtLogin);

        s.LaunchAtLogin = false;
        s.MinimiseToTray = false;
        Assert.False(File.Exists(entry));
        Assert.False(AppSettings.Load().LaunchAtLogin);
        shell.Dispose();
    }

    /// <summary>The Account and Settings pages (every category) open with no binding error.</summary>
    [AvaloniaFact]
    public async Task Account_and_settings_views_bind_without_errors()
    {
        var (shell, page) = await OpenAccountAsync("parent");
        page.TogglePickerCommand.Execute(null);
        var settings = await OpenSettingsAsync(shell);
        settings.ToggleLicencesCommand.Execute(null);
        Harness.TakeBindingErrors();
        var window = new Window { Content = page, Width = 1200, Height = 800 };
        window.Show();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // The same window shows Settings; each category is selected and laid out in turn.
        window.Content = settings;
        foreach (var category in settings.Categories)
        {
            category.SelectCommand.Execute(null);
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        }
        window.Close();
        var errors = Harness.TakeBindingErrors();
        Assert.True(errors.Count == 0, string.Join("\n", errors));
        shell.Dispose();
    }
}
