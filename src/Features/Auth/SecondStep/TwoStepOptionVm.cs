/*
 * Models one choosable second-step method as a row whose state is read entirely from the owning
 * TwoStepMethodViewModel. After construction the row's state changes only inside Refresh, so it
 * reflects owner changes only when Refresh is called again. Choose passes the key back to the
 * owner.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Localization;
using Material.Icons;

namespace ZalvoVo.Desktop.Features.Auth.SecondStep;

/// <summary>One selectable row of the second-step method screen.</summary>
public sealed partial class TwoStepOptionVm : ObservableObject
{
    private readonly TwoStepMethodViewModel _owner;
    private readonly string _defaultSubtitle;

    public TwoStepOptionVm(
        TwoStepMethodViewModel owner,
        string key,
        string keyPrefix,
        MaterialIconKind icon,
        bool recommended = false)
    {
        _owner = owner;
        Key = key;
        Title = Loc.T(keyPrefix + ".title");
        _defaultSubtitle = Loc.T(keyPrefix + ".body");
        Icon = icon;
        IsRecommended = recommended;
        Refresh();
    }

    public string Key { get; }

    public string Title { get; }

    public MaterialIconKind Icon { get; }

    public bool IsRecommended { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowRadio))]
    private bool _isSaving;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowRadio))]
    private bool _showSaved;

    [ObservableProperty]
    private string _subtitle = "";

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isBlocked;

    [ObservableProperty]
    private bool _isEnabled = true;

    /// <summary>
    /// The radio is hidden while this row is saving or flashing saved, and the attributes on those
    /// two fields raise change notifications for it.
    /// </summary>
    public bool ShowRadio => !IsSaving && !ShowSaved;

    /// <summary>Re-pulls selection / saving / availability state from the owning screen.</summary>
    internal void Refresh()
    {
        IsSelected = _owner.Current == Key;
        IsSaving = _owner.SavingKey == Key;
        ShowSaved = IsSelected && _owner.SavedFlashKey == Key;
        // Only the sms row can be blocked, and not before the owner has loaded.
        IsBlocked = Key == "sms" && _owner.Loaded && _owner.IsSmsBlocked;
        // While any row is saving, every row is disabled.
        IsEnabled = _owner.SavingKey == null && !IsBlocked;

        // The blocked text takes precedence, and the already-enrolled note shows only on an
        // unselected totp row.
        Subtitle = IsBlocked
            ? Loc.T("auth-mfa.method.sms.no_phone")
            : Key == "totp" && _owner.TotpEnrolled && !IsSelected
                ? Loc.T("auth-mfa.method.totp.already")
                : _defaultSubtitle;
    }

    [RelayCommand]
    private void Choose() => _owner.Choose(Key);
}
