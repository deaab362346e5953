/*
 * Drives an account page through profile photo loading, changing and removing, staff two-factor
 * method selection, and informational and navigation commands. The constructor wires every command
 * and then calls Reload. All three photo operations check the identity phase, and change and
 * remove also share the IsPhotoBusy flag. Each photo operation updates Avatar, HasPhoto and
 * ViewPhase together. For staff, ApplyStaffTypeState starts the photo and two-factor loads.
 * LoadStaffTwoFactorAsync rebuilds Methods from _twoFactor, and ChooseAsync replaces _twoFactor,
 * reruns that rebuild and then plays a short saving-then-saved sequence on the options.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Core.Models;
using ZalvoVo.Core.Network;
using ZalvoVo.Core.Services;
using ZalvoVo.Desktop.Services;
using ZalvoVo.Desktop.ViewModels;
using ZalvoVo.Desktop.Workspace;
using Material.Icons;

namespace ZalvoVo.Desktop.Features.Account;

/// <summary>Safe profile details / permissions / security rendering.</summary>
public sealed partial class AccountPageViewModel : ObservableObject
{
    /// <summary>
    /// Setting Avatar also raises a change for ChangePhotoLabel, so the button text switches
    /// between "Add photo" and "Change photo" along with the image.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ChangePhotoLabel))]
    private Avalonia.Media.Imaging.Bitmap? _avatar;
    [ObservableProperty] private bool _isPhotoBusy;
    [ObservableProperty] private string _fullName = "";
    [ObservableProperty] private string _headline = "";
    public ObservableCollection<RoleChip> Roles { get; } = new();
    public ObservableCollection<DetailRow> Details { get; } = new();

    public IAsyncRelayCommand ChangePhotoCommand { get; }
    public string ChangePhotoLabel => Avatar is null ? "Add photo" : "Change photo";
    /// <summary>
    /// Changing HasPhoto raises CanExecuteChanged on RemovePhotoCommand.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RemovePhotoCommand))]
    private bool _hasPhoto;
    public IAsyncRelayCommand RemovePhotoCommand { get; }

    /// <summary>
    /// True exactly when MethodSummary has text, which happens only for an active method of "totp"
    /// or "mail". Both properties are computed, so OnVisualStateChanged and LoadStaffTwoFactorAsync
    /// raise their changes by hand.
    /// </summary>
    public bool MethodIsOn => MethodSummary is not null;
    /// <summary>
    /// A null _twoFactor or any other method value yields null. For "mail" with a blank StaffEmail
    /// the result is just "Email code", with no separator.
    /// </summary>
    public string? MethodSummary => _twoFactor?.ActiveMethod switch
    {
        "totp" => "Authenticator app",
        "mail" => "Email code" + (string.IsNullOrWhiteSpace(StaffEmail) ? "" : " · " + StaffEmail),
        _ => null,
    };

    [ObservableProperty] private bool _isStaffType;
    private string? _staffStatus;
    public string? StaffStatus
    {
        get => _staffStatus;
        private set => SetProperty(ref _staffStatus, value);
    }
    private bool _showPicker;
    public bool ShowPicker
    {
        get => _showPicker;
        private set => SetProperty(ref _showPicker, value);
    }
    /// <summary>
    /// Cleared and refilled on each LoadStaffTwoFactorAsync call, so option instances do not
    /// survive a reload.
    /// </summary>
    public ObservableCollection<TwoStepOption> Methods { get; } = new();

    [ObservableProperty] private string? _securityError;
    private string _infoTitle = "";
    public string InfoTitle
    {
        get => _infoTitle;
        private set => SetProperty(ref _infoTitle, value);
    }
    private string _infoBody = "";
    public string InfoBody
    {
        get => _infoBody;
        private set => SetProperty(ref _infoBody, value);
    }
    public IRelayCommand OpenFormsCommand { get; }
    public IRelayCommand OpenDisplayCommand { get; }
    public IRelayCommand ContactSupportCommand { get; }
    public IRelayCommand OpenPrivacyCommand { get; }
    public string AppName => SessionProvider.ProductName ?? SecurityPolicy.ProductNameFallback;
    public string AppVersion => SessionProvider.AppVersion;
    public IRelayCommand OpenDataRightsCommand { get; }
    public IAsyncRelayCommand SignOutCommand { get; }

    public AccountPageViewModel()
    {
        // The context is chosen at click time: "staff_self" when VisualDiffMode.StaffSelfView is
        // set, otherwise "parent_self".
        ChangePhotoCommand = new AsyncRelayCommand(() =>
            ChangePhotoAsync(VisualDiffMode.StaffSelfView
                ? "staff_self"
                : "parent_self"));
        RemovePhotoCommand = new AsyncRelayCommand(RemovePhotoAsync);
        OpenFormsCommand = new RelayCommand(() => NavigationService.Request("Forms"));
        OpenDisplayCommand = new RelayCommand(() => NavigationService.Request("Display"));
        ContactSupportCommand = new RelayCommand(() =>
        {
            InfoTitle = "Contact support";
            // The product name is woven into the text only when SessionProvider.ProductName is
            // non-null.
            InfoBody = SessionProvider.ProductName is { } p
                ? $"Send a note to your school through {p}. If you're unsure who to ask, start " +
                  "with your child's teacher or the office."
                : "Send a note to your school. If you're unsure who to ask, start with your " +
                  "child's teacher or the office.";
        });
        OpenPrivacyCommand = new RelayCommand(() =>
            SecurityPolicy.OpenExternal(PublicLegalPolicy.PrivacyPageUrl));
        // Read-only: a direct protocol link would exercise the tenant
        // scope/purge server surface from a friendly profile screen. The live
        // guided request stays in the verified privacy/account journey.
        OpenDataRightsCommand = new RelayCommand(() =>
        {
            InfoTitle = "How to ask for your data";
            InfoBody = "To ask about the data held on your account, open the privacy details " +
                       "and follow the guided request there.";
        });
        SignOutCommand = new AsyncRelayCommand(SignOutAsync);
        // Reload runs last, after every command property has been assigned.
        Reload();
    }

    // ——— Profile photo ———

    // Shown only if the safety re-check passes; otherwise the user is told
    // why and nothing renders.
    private async Task LoadPhotoAsync()
    {
        // Outside the Active and StaffPending identity phases this returns early and leaves
        // ViewPhase untouched.
        if (IdentityPhase is not (VisualIdentityPhase.Active or VisualIdentityPhase.StaffPending)) return;
        ViewPhase = VisualViewPhase.Loading;
        try
        {
            var policy = await VisualDifficultyService.GetPolicyAsync();
            var (image, status) = await VisualDifficultyService.LoadAvatarAsync(policy);
            switch (status)
            {
                case VisualLoadStatus.Loaded when image is not null:
                    Avatar = image;
                    HasPhoto = true;
                    ViewPhase = VisualViewPhase.Ready;
                    break;
                // NeedsConsent and SensitiveBaseline change only ViewPhase, so any Avatar and
                // HasPhoto from an earlier load stay as they were.
                case VisualLoadStatus.NeedsConsent:
                    ViewPhase = VisualViewPhase.NeedsConsent;
                    break;
                case VisualLoadStatus.SensitiveBaseline:
                    ViewPhase = VisualViewPhase.SensitiveBaseline;
                    break;
                // Any other status, including Loaded with a null image, clears the photo and hides
                // it.
                default:
                    Avatar = null;
                    HasPhoto = false;
                    ViewPhase = VisualViewPhase.Hidden;
                    break;
            }
        }
        catch
        {
            // An exception from either service call sets Failed but keeps the current Avatar.
            ViewPhase = VisualViewPhase.Failed;
        }
    }

    private async Task ChangePhotoAsync(string context)
    {
        // IsPhotoBusy keeps a change and a remove from overlapping. The identity check matches the
        // one in LoadPhotoAsync.
        if (IsPhotoBusy || IdentityPhase is not
            (VisualIdentityPhase.Active or VisualIdentityPhase.StaffPending)) return;
        var picked = await PhotoPicker.PickAsync();
        if (!picked.Success || picked.Local is null) return; // no message — user cancelled/denied
        // The busy flag is set only after the picker returns, so a cancelled pick never leaves the
        // page busy.
        IsPhotoBusy = true;
        try
        {
            var r = await VisualDifficultyService.ChangeAvatarAsync(picked.Local, context);
            // On a SensitiveBaseline result the picked file is not shown. LoadPhotoAsync
            // re-derives the view instead, and the finally block still clears the busy flag.
            if (r.Status == VisualLoadStatus.SensitiveBaseline)
            {
                await LoadPhotoAsync();
                return;
            }
            // The image displayed comes from the local picked file, not from the service response.
            var bytes = await System.IO.File.ReadAllBytesAsync(picked.Local.Local);
            var image = PhotoPicker.Decode(bytes);
            // If the bytes cannot be decoded, the previous Avatar, HasPhoto and ViewPhase are left
            // in place.
            if (image is null)
            {
                await Feedback.ErrorAsync("Photo didn't change", "Please choose a different photo.");
                return;
            }
            Avatar = image;
            HasPhoto = true;
            ViewPhase = VisualViewPhase.Ready;
            await Feedback.SuccessAsync("Profile photo updated");
        }
        finally { IsPhotoBusy = false; }
    }

    private async Task RemovePhotoAsync()
    {
        if (IsPhotoBusy || IdentityPhase is not
            (VisualIdentityPhase.Active or VisualIdentityPhase.StaffPending)) return;
        IsPhotoBusy = true;
        try
        {
            var r = await VisualDifficultyService.RemoveAvatarAsync();
            // The same SensitiveBaseline handling as in ChangePhotoAsync: reload instead of
            // clearing locally.
            if (r.Status == VisualLoadStatus.SensitiveBaseline)
            {
                await LoadPhotoAsync();
                return;
            }
            Avatar = null;
            HasPhoto = false;
            ViewPhase = VisualViewPhase.Hidden;
            await Feedback.SuccessAsync("Profile photo removed");
        }
        finally { IsPhotoBusy = false; }
    }

    // ——— Staff two-factor ———

    private void ApplyStaffTypeState()
    {
        IsStaffType = VisualDiffMode.StaffSelfView;
        ViewPhase = VisualViewPhase.Loading;
        // Staff view also loads the two-factor state. Neither load is awaited.
        if (VisualDiffMode.StaffSelfView) _ = LoadStaffTwoFactorAsync();
        _ = LoadPhotoAsync();
    }

    private void OnVisualStateChanged()
    {
        // The staff state is applied and the details rebuilt before MethodIsOn and MethodSummary
        // are re-announced, so bindings read the refreshed values.
        ApplyStaffTypeState();
        BuildDetails();
        OnPropertyChanged(nameof(MethodIsOn));
        OnPropertyChanged(nameof(MethodSummary));
    }

    private async Task LoadStaffTwoFactorAsync()
    {
        // With "totp" and recovery codes set this gives "On · Authenticator app · recovery codes
        // set". A null _twoFactor gives "Off".
        StaffStatus = _twoFactor?.ActiveMethod switch
        {
            "totp" => "On · Authenticator app" + (HasRecoveryCodes ? " · recovery codes set" : ""),
            "mail" => "On · Email" + (string.IsNullOrWhiteSpace(StaffEmail)
                ? ""
                : " · " + StaffEmail),
            _ => "Off",
        };
        OnPropertyChanged(nameof(MethodIsOn));
        OnPropertyChanged(nameof(MethodSummary));
        // The picker is hidden and the list cleared before rebuilding, so repeated calls do not
        // duplicate options.
        ShowPicker = false;
        Methods.Clear();
        foreach (
            var kind in new[] { TwoFactorMethodKind.Totp, TwoFactorMethodKind.Mail })
        {
            var meta = MethodMeta(kind);
            // An option is marked selected only if it matches CurrentTwoFactorMethod and
            // _twoFactor is active. Only the Totp option is enabled.
            var option = new TwoStepOption(
                kind,
                meta.title,
                meta.subtitle,
                meta.icon,
                kind == CurrentTwoFactorMethod && _twoFactor?.Active == true,
                kind == TwoFactorMethodKind.Totp);
            // The lambda captures this option instance. The task it starts is not awaited.
            option.ChooseCommand = new RelayCommand(() => _ = ChooseAsync(option));
            Methods.Add(option);
        }
    }

    private async Task ChooseAsync(TwoStepOption option)
    {
        // Repeated clicks on an option that is still saving are ignored.
        if (option.IsSaving) return;
        foreach (var m in Methods) m.IsSaving = false;
        option.IsSaving = true;
        CurrentTwoFactorMethod = (string)option.Token!;
        // The new state is set locally, and the following LoadStaffTwoFactorAsync rebuilds the
        // status text and the option list from it.
        _twoFactor = new TwoFactorState
        {
            Active = true,
            ActiveMethod = (string)option.Token!,
        };
        await LoadStaffTwoFactorAsync();
        await Task.Delay(350);
        // This clears IsSaving on the captured instance, which the reload has already replaced in
        // Methods.
        option.IsSaving = false;
        // Because Methods now holds new instances, the saved badge is applied by matching Token
        // rather than on the captured option.
        foreach (var m in Methods) if (Equals(m.Token, option.Token)) m.ShowSaved = true;
        // The badge shows for 1100 ms after a 350 ms pause, then is cleared on every current
        // option.
        await Task.Delay(1100);
        foreach (var m in Methods) m.ShowSaved = false;
    }
}
