using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.Features.Account;
using ZalvoVo.Desktop.ViewModels;
using Material.Icons;

namespace ZalvoVo.Desktop.Features.Auth.SecondStep;

/// <summary>
/// Second-step method options
///
/// Drives the option cards. Choosing a card makes it the active method and saves it
/// straight away - a saved choice, not a pending one.
///
/// <b>Switching off TOTP unenrols every authenticator enrolment first.</b> If that fails,
/// the method stays as it was and the server's message is shown.
///
/// Two things gate the switch before it is sent:
/// <list type="bullet">
/// <item><description>SMS is blocked without a phone number - there is nothing for the
/// text code to reach.</description></item>
/// <item><description>A staff account is locked to TOTP outright, so no other option can
/// be chosen.</description></item>
/// </list>
/// </summary>
public sealed partial class TwoStepMethodViewModel : ViewModelBase
{
    /// <summary>
    /// Null when the settings page hosts the view, which hides Done.
    /// </summary>
    private readonly Action _onDone;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowOptions))]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLoadError), nameof(ShowOptions))]
    private string _loadError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSaveError))]
    private string _saveError;

    [ObservableProperty]
    private bool _totpEnrolled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InfoBody))]
    private string _phone;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InfoBody))]
    private string _email;

    /// <summary>
    /// The method being saved, or null when no save is in flight.
    /// </summary>
    [ObservableProperty]
    private string _savingKey;

    [ObservableProperty]
    private string _savedFlashKey;

    /// <summary>
    /// Non-null only while an authenticator is being enrolled.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEnrolling))]
    private MfaEnrolViewModel _enrol;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowOptions))]
    private bool _isStaffAccount;

    [ObservableProperty]
    private bool _loaded;

    /// <summary>The saved method: totp, sms, email or none.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InfoTitle), nameof(InfoBody), nameof(InfoIsOn))]
    private string _current = "none";

    /// <summary>
    /// The selectable choices, ordered strongest-first, with TOTP marked as the
    /// recommended one.
    /// </summary>
    public TwoStepMethodViewModel(Action onDone = null)
    {
        _onDone = onDone;
        // Ordered strongest-first; only the TOTP card gets true, which marks it as recommended.
        Options = new ObservableCollection<TwoStepOptionVm>(new[]
        {
            new TwoStepOptionVm(this, "totp", "auth-mfa.method.totp", MaterialIconKind.CellphoneKey, true),
            new TwoStepOptionVm(this, "sms", "auth-mfa.method.sms", MaterialIconKind.MessageTextOutline, false),
            new TwoStepOptionVm(this, "email", "auth-mfa.method.email", MaterialIconKind.EmailOutline, false),
            new TwoStepOptionVm(this, "none", "auth-mfa.method.none", MaterialIconKind.ShieldOffOutline, false),
        });
    }

    /// <summary>Always populated: totp, sms, email, none.</summary>
    public ObservableCollection<TwoStepOptionVm> Options { get; }

    /// <summary>
    /// True while the TOTP code-entry form is active, replacing the whole option list.
    /// A verified enrolment is what causes the switch to be sent.
    /// </summary>
    public bool IsEnrolling => Enrol != null;

    /// <summary>
    /// Null means no error; an empty string still counts as one.
    /// </summary>
    public bool HasLoadError => LoadError != null;
    public bool HasSaveError => SaveError != null;

    /// <summary>
    /// Option cards - hidden while loading / failed to load, and for staff accounts,
    /// which have no say in the method.
    /// </summary>
    public bool ShowOptions =>
        !IsLoading && !HasLoadError && !IsStaffAccount;

    /// <summary>
    /// True when the host supplied a <c>Done</c> action - where choosing a method is the
    /// final step of a flow. False when the settings page hosts it, which takes the
    /// method as it is the instant it is chosen.
    /// </summary>
    public bool ShowDone => _onDone != null;

    /// <summary>
    /// "None" turns verification off, so committing it reads as declining rather than as
    /// picking. Only the caption changes.
    /// </summary>
    public string DoneLabel =>
        Loc.T(Current == "none" ? "auth-mfa.method.not_now" : "auth-mfa.method.done");

    /// <summary>
    /// Everything but <c>none</c> is a method that does something, so only it reads as
    /// "off".
    /// </summary>
    public bool InfoIsOn => Current != "none";
    /// <summary>
    /// The resource key is built from Current, so Current must be one of the four method names.
    /// </summary>
    public string InfoTitle => Loc.T($"auth-mfa.method.info.{Current}.title");

    /// <summary>
    /// Explains <b>the method that's in effect</b>, not a pending selection.
    /// </summary>
    /// <remarks>
    /// Hand-composed for SMS and e-mail - the only methods carrying a destination - because
    /// the body wants it woven into the sentence rather than tacked on.
    /// </remarks>
    public string InfoBody => Current switch
    {
        "totp"  => Loc.T("auth-mfa.method.info.totp.body"),
        "sms"   => Loc.T("auth-mfa.method.info.sms.body",
                         Mask.Phone(Phone) ?? Loc.T("auth-mfa.otp.your_phone")),
        "email" => Loc.T("auth-mfa.method.info.email.body",
                         Mask.Email(Email) ?? Loc.T("auth-mfa.otp.your_email")),
        _       => Loc.T("auth-mfa.method.info.none.body"),
    };

    /// <summary>
    /// Re-evaluates every option card's state.
    ///
    /// The selection lives on <see cref="Current"/> (the server value), not here.
    /// </summary>
    private void RefreshOptions()
    {
        foreach (var option in Options)
        {
            option.Refresh();
        }
    }

    partial void OnCurrentChanged(string value)
    {
        // DoneLabel depends on Current but is not listed in its notifications, so it is raised
        // here.
        OnPropertyChanged(nameof(DoneLabel));
        RefreshOptions();
    }

    /// <summary>
    /// Each of these handlers exists because the option cards read the property, so every change
    /// re-evaluates them.
    /// </summary>
    partial void OnTotpEnrolledChanged(bool value) => RefreshOptions();

    partial void OnPhoneChanged(string value) => RefreshOptions();

    partial void OnSavingKeyChanged(string value) => RefreshOptions();

    partial void OnSavedFlashKeyChanged(string value) => RefreshOptions();

    partial void OnLoadedChanged(bool value) => RefreshOptions();

    /// <summary>
    /// Loads the logged-in account's current method, its contact details, and whether it
    /// has a TOTP enrolment - all from one call.
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        IsLoading = true;
        // Clears any earlier error so a retry starts clean.
        LoadError = null;

        try
        {
            var result = await People.CallAsync<MeResponse>("me", null);
            switch (result)
            {
                // An Ok result with a null value falls through to the next case and is shown as a
                // load failure.
                case ApiResult<MeResponse>.Ok ok when ok.Value != null:
                    var me = ok.Value;
                    // Missing roles are treated as no roles.
                    var roles = me.Roles ?? [];

                    // Staff means either the profile requires MFA or any role matches a staff
                    // role, ignoring case.
                    IsStaffAccount = me.Profile?.MfaRequired == true
                        || roles.Any(role => MfaGate.StaffTypeRoles.Contains(
                            role, StringComparer.OrdinalIgnoreCase));

                    // Normalised straight away so the matching option card is selected.
                    Current = TwoStepMethods.Normalise(me.Profile?.Parent2faMethod);

                    TotpEnrolled = me.TotpEnrolled == true;
                    Phone = me.Profile?.PhoneNumber;
                    Email = me.Profile?.Email;
                    // Set last, once every field above holds server values.
                    Loaded = true;
                    break;

                case ApiResult<MeResponse> failure:
                    LoadError = failure.ErrorMessage ?? Loc.T("auth-mfa.method.load_failed");
                    break;
            }
        }
        finally
        {
            // Runs on every path, so a thrown call still ends the loading state and ShowOptions is
            // recomputed.
            IsLoading = false;
        }
    }

    /// <summary>Whether SMS has nothing to send to.</summary>
    internal bool IsSmsBlocked => string.IsNullOrWhiteSpace(Phone);

    /// <summary>
    /// Responds to a card's Choose.
    ///
    /// Choosing TOTP without an enrolment starts enrolling an authenticator app first; the
    /// switch is sent once it verifies. Any other choice is saved straight away.
    /// </summary>
    internal void Choose(string method)
    {
        // A choice is ignored when it is already in effect, while any save is in flight, or on a
        // staff account, which is locked to TOTP.
        if (method == Current || SavingKey != null || IsStaffAccount)
        {
            return;
        }
        // A whitespace-only phone counts as none, so SMS is refused without any message.
        if (method == "sms" && IsSmsBlocked)
        {
            return;
        }

        SaveError = null;

        if (method == "totp" && !TotpEnrolled)
        {
            // No authenticator app has proved itself, so turning the method on means
            // provisioning one - the switch itself is not sent until it verifies.
            // Dismissing cancels it and leaves the selection untouched.
            Enrol = new MfaEnrolViewModel(
                false,
                () =>
                {
                    // Cleared first so the code-entry form gives way to the option cards while the
                    // save runs.
                    Enrol = null;
                    TotpEnrolled = true;
                    // TotpEnrolled is set before the save is sent, so a later switch away from
                    // TOTP goes through the unenrol step.
                    _ = ApplyAsync("totp");
                },
                () => { Enrol = null; });

            // Design previews never start a real enrolment.
            if (!PageViewModel.DesignMode)
            {
                _ = Enrol.StartAsync();
            }
            return;
        }

        _ = ApplyAsync(method);
    }

    private async Task ApplyAsync(string method)
    {
        // One save at a time - a second selection during the round trip is ignored
        // rather than raced.
        if (SavingKey != null)
        {
            return;
        }
        // Marks the card being saved and blocks further choices until the round trip ends.
        SavingKey = method;
        SaveError = null;

        try
        {
            // The unenrol runs first so a failure aborts the change entirely; the
            // server's message is shown as it is. Only when there is something to
            // unenrol - a plain switch is just the save.
            if (Current == "totp" && method != "totp" && TotpEnrolled)
            {
                if (await MfaApi.UnenrolAllTotpAsync() is MfaOutcome.Failed failed)
                {
                    SaveError = failed.Message;
                    // Current is left unchanged, and the finally block still releases SavingKey.
                    return;
                }
                // Cleared as soon as the unenrol succeeds, so choosing TOTP again goes back
                // through enrolment.
                TotpEnrolled = false;
            }

            var result = await MfaApi.SetTwoFactorAsync(method);
            switch (result)
            {
                case ApiResult<SetTwoFactorResponse>.Ok ok:
                    // The method the server echoes back wins over the requested one; the requested
                    // one is used only when the reply carries none.
                    Current = TwoStepMethods.Normalise(ok.Value?.Method ?? method);
                    // Flashes the normalised value, so the flash lands on the card that is
                    // actually selected.
                    FlashSaved(Current);
                    break;
                case ApiResult<SetTwoFactorResponse> failure:
                    SaveError = failure.ErrorMessage ?? Loc.T("auth-mfa.err.generic");
                    break;
            }
        }
        finally
        {
            // Released on every path, including exceptions, so a failed save never locks the
            // cards.
            SavingKey = null;
        }
    }

    /// <summary>
    /// Confirms a committed change, then lets it go - an ambient marker rather than a
    /// modal "saved" state.
    /// </summary>
    private async void FlashSaved(string key)
    {
        SavedFlashKey = key;
        await Task.Delay(1600);
        // The key check stops an older timer from clearing a newer flash: if another method was
        // flashed during the 1600 ms, this one leaves it alone.
        if (SavedFlashKey == key)
        {
            SavedFlashKey = null;
        }
    }

    /// <summary>"Done" closes the flow.</summary>
    [RelayCommand]
    private void Done() => _onDone?.Invoke();

    /// <summary>
    /// Designer / tests. <paramref name="state"/> picks the page state to preview.
    /// </summary>
    public static TwoStepMethodViewModel Design(string state = "sms", bool withDone = false)
    {
        // withDone supplies a no-op action so the preview shows the Done button.
        var vm = new TwoStepMethodViewModel(withDone ? () => { } : null)
        {
            Phone = "07700 900482",
            Email = "sample.user@mail.example",
            Loaded = true,
        };

        switch (state)
        {
            case "loading":
                vm.Loaded = false;
                vm.IsLoading = true;
                break;
            case "error":
                vm.Loaded = false;
                vm.LoadError = Loc.T("auth-mfa.method.load_failed");
                break;
            case "staff":
                vm.IsStaffAccount = true;
                vm.Current = "totp";
                vm.TotpEnrolled = true;
                break;
            case "none":
                vm.Current = "none";
                vm.Phone = null;
                break;
            case "saving":
                vm.Current = "sms";
                vm.SavingKey = "email";
                break;
            case "enrol":
                vm.Current = "none";
                vm.Enrol = MfaEnrolViewModel.Design(false, "ready");
                break;
            default:
                vm.Current = "sms";
                vm.SavedFlashKey = "sms";
                break;
        }

        return vm;
    }
}
