/*
 * Backs the Account tab. LoadAsync fetches the "me" result and a separate preview flag into an
 * AccountSnapshot, and Apply spreads it into bound properties, detail rows and the two-step
 * options. A new photo is encoded locally, sent with "me.photo", and on success shown from the
 * encoded bytes. Each two-step option calls back into ChooseAsync. It may open the authenticator
 * set-up, removes an enrolled authenticator before switching away, then saves with "me.set-2fa".
 * After the first display, OnViewShown refreshes the page so changes made on other screens appear.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Features.Auth.SecondStep;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Account;

/// <summary>
/// The Account tab: who is signed in (name, email, roles, brand and site), their photo, the
/// two-step method, and the ways on to Settings, the screen lock and sign-out.
/// </summary>
[NavFeature("account", TitleKey = "account.nav", Icon = "AccountCircleOutline", Section = NavSection.Account, Order = 10)]
public sealed partial class AccountPageViewModel : PageViewModel
{
    /// <summary>
    /// Stays false until the first OnViewShown, so only later displays trigger a refresh.
    /// </summary>
    private bool _shown;

    protected override string TitleKey => "account.title";

    public AccountSnapshot Snapshot { get; private set; } = new();

    [ObservableProperty] private string _fullName = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _initials = "?";
    [ObservableProperty] private bool _isPreview;
    public ObservableCollection<RoleChip> Roles { get; } = new();
    public ObservableCollection<DetailRow> Details { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPhoto))] private Bitmap? _avatar;
    public bool HasPhoto => Avatar is not null;
    [ObservableProperty] private bool _isPhotoBusy;
    [ObservableProperty] private string? _photoError;

    /// <summary>The saved method: one of <see cref="TwoStepMethods"/>.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MethodSummary))] private string _method = TwoStepMethods.None;
    [ObservableProperty] private bool _totpEnrolled;
    /// <summary>Staff-type accounts are held to the authenticator app.</summary>
    [ObservableProperty] private bool _isStaffType;
    [ObservableProperty] private bool _showPicker;
    [ObservableProperty] private string? _securityError;
    public ObservableCollection<TwoStepOption> Methods { get; } = new();
    public string MethodSummary => Loc.T("account.twostep." + Method);

    public string AppVersion => Loc.T("account.version", Svc.Updates.CurrentVersion);

    /// <summary>Called by the view each time it is put on screen; coming back to it (after the
    /// authenticator set-up or Settings) reloads what may have changed there.</summary>
    public void OnViewShown()
    {
        // A load already running is not started again.
        if (_shown && !IsLoading) RefreshCommand.Execute(null);
        _shown = true;
    }

    protected override async Task LoadAsync()
    {
        // Any non-Ok result, or an Ok without a value, keeps the previous snapshot on screen and
        // only sets the error.
        var me = await People.CallAsync<MeResponse>("me");
        if (me is not ApiResult<MeResponse>.Ok { Value: { } value })
        {
            ErrorMessage = me.ErrorMessage ?? Loc.T("common.load_failed");
            return;
        }
        ErrorMessage = null;
        // The profile's user id is preferred; the signed-in id is used when the profile has none.
        var uid = value.Profile?.UserId ?? Auth.UserId;
        // The preview flag is a second request. If it fails, ValueOrDefault is null and the flag
        // reads false.
        var flag = await Api.GetAsync<List<PreviewFlagRow>>($"profiles?select=is_preview_account&user_id=eq.{uid}");
        // The comparison with true treats a missing row, a missing value and a failed request all
        // as not preview.
        Snapshot = new AccountSnapshot { Me = value, IsPreview = flag.ValueOrDefault?.FirstOrDefault()?.IsPreviewAccount == true };
        Apply(Snapshot);
        // The text is applied before the image loads, so names show first. A null or empty URL
        // clears the avatar.
        Avatar = value.Profile?.AvatarUrl is { Length: > 0 } url ? await AccountImages.LoadAsync(url) : null;
    }

    private void Apply(AccountSnapshot s)
    {
        var p = s.Me.Profile;
        // Falls back to the display name, then to an empty string.
        FullName = p?.FullName ?? p?.DisplayName ?? "";
        Email = p?.Email ?? "";
        Initials = p?.Initials ?? "?";
        IsPreview = s.IsPreview;

        Roles.Clear();
        foreach (var role in s.Me.Roles) Roles.Add(new RoleChip(Loc.T("role." + role), role));

        var missing = Loc.T("account.detail.missing");
        Details.Clear();
        Details.Add(new DetailRow(MaterialIconKind.EmailOutline, Loc.T("account.detail.email"), p?.Email, missing));
        Details.Add(new DetailRow(MaterialIconKind.PhoneOutline, Loc.T("account.detail.phone"), p?.PhoneNumber, missing));
        Details.Add(new DetailRow(MaterialIconKind.Domain, Loc.T("account.detail.brand"), s.Me.Brand?.Name, missing));
        // The address line joins number and name and trims the result. A null number with the
        // street "High St" gives "High St". A location with neither gives "", not null.
        Details.Add(new DetailRow(MaterialIconKind.MapMarkerOutline, Loc.T("account.detail.site"), s.Me.Location?.DisplayName ?? s.Me.Location?.Name, missing,
            s.Me.Location is { } l ? $"{l.StreetNumber} {l.StreetName}".Trim() : null));
        if (!string.IsNullOrWhiteSpace(p?.JobTitle))
            Details.Add(new DetailRow(MaterialIconKind.BriefcaseOutline, Loc.T("account.detail.job"), p.JobTitle, missing));
        // The four fixed rows are always present, so this marks the job row when it was added,
        // otherwise the site row.
        Details[^1].IsLast = true;

        TotpEnrolled = s.Me.TotpEnrolled;
        // An account counts as staff type if its profile requires it or if any role matches the
        // staff-type list, ignoring case.
        IsStaffType = p?.MfaRequired == true
            || s.Me.Roles.Any(r => MfaGate.StaffTypeRoles.Contains(r, StringComparer.OrdinalIgnoreCase));
        // An enrolled authenticator overrides whatever method the profile has saved.
        Method = TotpEnrolled ? TwoStepMethods.Totp : TwoStepMethods.Normalise(p?.Parent2faMethod);
        BuildMethods();
    }

    // ——— photo ———

    [RelayCommand]
    private async Task ChangePhoto()
    {
        // Does nothing while an upload is running or when the picker is cancelled.
        if (IsPhotoBusy || await Files.PickImageAsync() is not { } picked) return;
        await SetPhotoAsync(picked.Bytes);
    }

    /// <summary>Encodes the picked picture (512 px JPEG) and sends it as the account's photo.</summary>
    public async Task SetPhotoAsync(byte[] picked)
    {
        PhotoError = null;
        // Input over the size limit is not encoded. It ends in the same "unreadable" error as an
        // image the encoder rejects.
        var encoded = picked.Length <= AccountPhotoEncoder.MaxInputBytes ? AccountPhotoEncoder.Encode(picked) : null;
        if (encoded is null)
        {
            PhotoError = Loc.T("account.photo.unreadable");
            return;
        }
        IsPhotoBusy = true;
        try
        {
            var r = await People.CallAsync<MyPhotoResponse>("me.photo", new { image = encoded.Base64, mime = encoded.Mime });
            // Success needs both an Ok call and Ok true in the response. Anything else shows the
            // returned message or a generic failure.
            if (r is ApiResult<MyPhotoResponse>.Ok { Value.Ok: true })
            {
                // The avatar is built from the encoded bytes already held, without fetching the
                // photo back.
                Avatar = AccountImages.FromBytes(encoded.Bytes);
                Toast?.Show(Loc.T("account.photo.saved"), ToastKind.Success);
            }
            else PhotoError = r.ErrorMessage ?? Loc.T("account.photo.failed");
        }
        finally { IsPhotoBusy = false; }
    }

    // ——— two-step method ———

    [RelayCommand]
    private void TogglePicker() => ShowPicker = !ShowPicker;

    private void BuildMethods()
    {
        Methods.Clear();
        // Fixed display order. Only the authenticator is marked recommended. For a staff-type
        // account, every row except the authenticator is disabled. For any account without a phone
        // number, the text-message row is disabled.
        foreach (var (key, icon) in new[]
                 {
                     (TwoStepMethods.Totp, MaterialIconKind.CellphoneKey),
                     (TwoStepMethods.Email, MaterialIconKind.EmailOutline),
                     (TwoStepMethods.Sms, MaterialIconKind.MessageTextOutline),
                     (TwoStepMethods.None, MaterialIconKind.ShieldOffOutline),
                 })
            Methods.Add(new TwoStepOption(key, icon, ChooseAsync)
            {
                Title = Loc.T("account.twostep." + key),
                Subtitle = Loc.T("account.twostep." + key + ".desc"),
                IsRecommended = key == TwoStepMethods.Totp,
                IsSelected = key == Method,
                // Staff are held to the authenticator; a text code needs a phone number.
                IsEnabled = (!IsStaffType || key == TwoStepMethods.Totp)
                            && (key != TwoStepMethods.Sms || !string.IsNullOrWhiteSpace(Snapshot.Me.Profile?.PhoneNumber)),
            });
    }

    /// <summary>
    /// Choosing the authenticator without one set up opens its set-up; leaving the authenticator
    /// removes it first (AccountMfa); then the method is saved.
    /// </summary>
    private async Task ChooseAsync(TwoStepOption option)
    {
        // Ignored when the option is already the method, is disabled, or while any option is
        // mid-save.
        if (option.Key == Method || !option.IsEnabled || Methods.Any(m => m.IsSaving)) return;
        SecurityError = null;
        // Nothing is saved on this path. The set-up screen takes over, and the refresh in
        // OnViewShown picks up the result on return.
        if (option.Key == TwoStepMethods.Totp && !TotpEnrolled)
        {
            Nav.Open("two-step-enrol");
            return;
        }
        option.IsSaving = true;
        try
        {
            // The authenticator is removed before the new method is saved. If removal fails, the
            // save is never sent and the method stays as it was.
            if (Method == TwoStepMethods.Totp && TotpEnrolled)
            {
                if (await AccountMfa.RemoveAuthenticatorAsync() is { } error)
                {
                    SecurityError = error;
                    return;
                }
                // The local flag and the auth state's flag are cleared together so both agree.
                TotpEnrolled = Auth.TotpEnrolled = false;
            }
            var r = await People.CallAsync<SetTwoFactorResponse>("me.set-2fa", new { method = option.Key });
            if (r is not ApiResult<SetTwoFactorResponse>.Ok { Value.Ok: true } ok)
            {
                SecurityError = r.ErrorMessage ?? Loc.T("account.twostep.failed");
                return;
            }
            // The server's returned method takes priority over the clicked key. Both are
            // normalised.
            Method = TwoStepMethods.Normalise(ok.Value.Method ?? option.Key);
            // Keeps the cached profile in step with the saved method.
            if (Auth.Profile is { } profile) profile.Parent2faMethod = Method;
            // Selection moves in one pass, so exactly the row matching Method is selected.
            foreach (var m in Methods) m.IsSelected = m.Key == Method;
        }
        finally { option.IsSaving = false; }
        // A brief "saved" mark on the chosen row.
        option.ShowSaved = option.IsSelected;
        // Reached only after a successful save, because every early return inside the try skips
        // it. The mark shows only if the saved method matches this row.
        await Task.Delay(1600);
        option.ShowSaved = false;
    }

    // ——— elsewhere ———

    [RelayCommand] private void OpenSettings() => Nav.Open("settings");

    /// <summary>My forms and Data rights sit under the Account tab; each row shows only to the
    /// accounts that can see its page.</summary>
    public bool ShowForms => Views.Shell.ShellViewModel.ValidLanding("forms") is not null;
    public bool ShowDataRights => Views.Shell.ShellViewModel.ValidLanding("data-rights") is not null;

    [RelayCommand] private void OpenForms() => Nav.GoTo("forms");

    [RelayCommand] private void OpenDataRights() => Nav.GoTo("data-rights");

    [RelayCommand] private void OpenScreenLock() => Nav.Open("security-reauth");

    [RelayCommand]
    private async Task SignOut()
    {
        // Only the confirm text is supplied; the cancel text is left to the dialog service.
        if (await Dialogs.ConfirmAsync(Loc.T("shell.signout.title"), Loc.T("shell.signout.body"), Loc.T("shell.signout.confirm")))
            await Auth.SignOutAsync();
    }
}
