using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Core.Security;

/// <summary>
/// The "Screen lock &amp; re-authentication" settings page.
///
/// This page owns every setting of the lock/reauth area:
/// the active unlock method, the Passphrase change/remove controls,
/// auto-lock on/off and its delay, a "Lock now" action, an inactivity
/// explanation card, and a destructive-action reauthentication <i>preview</i>.
///
///This page deliberately does not own the global grace-window, inactivity
/// timer or lockout thresholds, because those already exist in
/// <c>ReauthService</c>. Reusing that engine keeps one authority for sign-in
/// state and focus checks; a second copy of the timer rules would drift.
/// </summary>
[NavFeature(
    "security-reauth",
    TitleKey = "security-reauth.nav",
    Icon = "ShieldLockOutline",
    Section = NavSection.Account,
    Hidden = true)]
public sealed partial class ScreenLockPageViewModel : PageViewModel
{
    [ObservableProperty] private bool _isWindowsMethod;
    [ObservableProperty] private bool _hasPassphrase;
    [ObservableProperty] private string _passphraseStatus = "";
    [ObservableProperty] private bool _autoLockEnabled;
    [ObservableProperty] private AutoLockOption? _selectedOption;
    [ObservableProperty] private ReauthPromptViewModel? _preview;

    /// <summary>The fixed set of auto-lock delays; small enough that a `Select`
    /// is easier to navigate than a free-entry number field, and a clean 30→60
    /// jump is worth the lower granularity.</summary>
    public IReadOnlyList<AutoLockOption> Options { get; } =
        new[] { 1, 2, 5, 10, 15, 30, 60 }
            .Select(m => new AutoLockOption(m, Loc.T("security-reauth.autolock.minutes", m)))
            .ToList();

    /// <summary>Walking a selection changes two properties; the autolock
    /// persistence handler checks this so only a real user action writes it.</summary>
    private bool _applying;

    protected override string TitleKey => "security-reauth.page.title";

    public override string Subtitle => Loc.T("security-reauth.page.subtitle");

    public string MethodTitle => Loc.T(IsWindowsMethod
        ? "security-reauth.method.windows" : "security-reauth.method.passphrase");

    public string MethodBody => Loc.T(IsWindowsMethod
        ? "security-reauth.method.windows_body" : "security-reauth.method.passphrase_body");

    public string MethodIcon => IsWindowsMethod ? "MicrosoftWindows" : "FormTextboxPassword";

    public bool ShowPassphraseTools => !IsWindowsMethod;

    public string PassphraseButton => Loc.T(HasPassphrase
        ? "security-reauth.passphrase.change" : "security-reauth.passphrase.set");

    /// <summary>
    /// The cast truncates fractional minutes, so a window of 90 seconds shows as 1.
    /// </summary>
    public string GraceText => Loc.T("security-reauth.rules.grace",
        (int)ReauthService.GraceWindow.TotalMinutes);

    public string LockoutRuleText => Loc.T("security-reauth.rules.lockout",
        ReauthService.MaxAttempts,
        (int)ReauthService.LockoutDuration.TotalMinutes);

    protected override Task LoadAsync()
    {
        // Svc.Auth may be null, in which case a null user id is passed on.
        Refresh(Svc.Reauth.Method == ReauthMethod.WindowsSignIn,
                Svc.Reauth.HasPassphrase,
                Svc.Reauth.CanSetPassphraseWithoutProof,
                PassphraseStore.SetAt(Svc.Auth?.UserId),
                Svc.Settings.AutoLockEnabled,
                Svc.Settings.AutoLockMinutes);
        return Task.CompletedTask;
    }

    private void Refresh(bool windows, bool hasPassphrase, bool canCreate,
                         DateTimeOffset? setAt, bool autoLock, int minutes)
    {
        // Suppresses the two persistence handlers while stored values are pushed in, so loading
        // never writes settings back to disk. Ties on the nearest delay keep the earlier option:
        // 45 minutes becomes 30, and 0 becomes 1.
        _applying = true;
        try
        {
            IsWindowsMethod = windows;
            HasPassphrase = hasPassphrase;

            // One line that always answers the only question a user has here:
            // "is a passphrase set, and how do I proceed?".
            PassphraseStatus = hasPassphrase
                ? setAt is { } at
                    ? Loc.T("security-reauth.passphrase.status_set_on", Formats.Date(at))
                    : Loc.T("security-reauth.passphrase.status_set")
                : Loc.T(canCreate
                    ? "security-reauth.passphrase.status_none"
                    : "security-reauth.passphrase.status_none_signin",
                    (int)ReauthService.FreshSignInWindow.TotalMinutes);

            AutoLockEnabled = autoLock;
            // Select the nearest allowed delay, so a settings file that was
            // hand-edited (or written by a newer build) can never leave the
            // dropdown blank.
            SelectedOption = Options.FirstOrDefault(o => o.Minutes == minutes)
                ?? Options.OrderBy(o => Math.Abs(o.Minutes - minutes)).First();

            // A render-only preview of the prompt this account would see.
            Preview = new ReauthPromptViewModel(null,
                Loc.T("security-reauth.preview.reason"),
                windows ? ReauthPromptKind.WindowsSignIn
                    : hasPassphrase ? ReauthPromptKind.Passphrase
                    : canCreate ? ReauthPromptKind.CreatePassphrase
                    : ReauthPromptKind.NoPassphrase, screenLock: false)
            { IsPreview = true };
        }
        finally
        {
            // Reset in finally so a throwing lookup cannot leave later user changes permanently
            // unsaved.
            _applying = false;
        }
    }

    [RelayCommand]
    private async Task TryItNow()
    {
        // Design mode must never raise a real prompt or toast.
        if (DesignMode) return;
        var ok = await Svc.Reauth.RequireAsync("security-reauth.test", Loc.T("security-reauth.test.reason"), alwaysRequire: true);
        Svc.Toast.Show(Loc.T(ok ? "security-reauth.test.ok" : "security-reauth.test.cancelled"),
                       ok ? Ui.ToastKind.Success : Ui.ToastKind.Info);
    }

    [RelayCommand]
    private async Task SetPassphrase()
    {
        if (DesignMode) return;
        // Reloads only after a successful change, which refreshes the status line, button text and
        // preview through the guarded Refresh without saving anything.
        if (await Svc.Reauth.ChangePassphraseAsync()) await LoadAsync();
    }

    [RelayCommand]
    private void LockNow()
    {
        // Design mode must never actually lock the session.
        if (DesignMode) return;
        Svc.Reauth.LockNow();
    }

    /// <summary>
    /// These computed properties derive from IsWindowsMethod and have no change events of their
    /// own; any new dependent property needs a notification here too.
    /// </summary>
    partial void OnIsWindowsMethodChanged(bool value)
    {
        OnPropertyChanged(nameof(MethodTitle));
        OnPropertyChanged(nameof(MethodBody));
        OnPropertyChanged(nameof(MethodIcon));
        OnPropertyChanged(nameof(ShowPassphraseTools));
    }

    /// <summary>
    /// PassphraseButton has no change event of its own, so the binding updates only through this
    /// notification.
    /// </summary>
    partial void OnHasPassphraseChanged(bool value) => OnPropertyChanged(nameof(PassphraseButton));

    // The two settings below are persisted to disk on every change.
    partial void OnAutoLockEnabledChanged(bool value)
    {
        // Runs for user toggles only; Refresh sets the same property with the guard raised.
        if (_applying || DesignMode || Svc.Settings is null) return;
        Svc.Settings.AutoLockEnabled = value;
        Svc.Settings.Save();
    }

    partial void OnSelectedOptionChanged(AutoLockOption? value)
    {
        // A null selection is never persisted, so the stored delay keeps its last real value.
        if (_applying || DesignMode || Svc.Settings is null || value is null) return;
        Svc.Settings.AutoLockMinutes = value.Minutes;
        Svc.Settings.Save();
    }

    public override void ApplyDesignData()
    {
        // An environment variable switches the design data to the passphrase
        // method and its prompt.
        var linux = Environment.GetEnvironmentVariable("ELTADOR_REAUTH_DESIGN") == "linux";
        // Otherwise the Windows sign-in method is shown.
        Refresh(windows: !linux, hasPassphrase: linux, canCreate: false,
                setAt: new DateTimeOffset(2026, 9, 14, 9, 30, 0, TimeSpan.Zero),
                autoLock: true, minutes: 10);
        // Preview is assigned in Refresh; the error line shows the passphrase prompt in its
        // failed-attempt state.
        if (linux && Preview is not null)
            Preview.ErrorText = Loc.T("security-reauth.error.wrong_passphrase", 3);
    }
}
