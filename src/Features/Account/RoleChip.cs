/*
 * Holds the display records for the account page. RoleChip and DetailRow are plain data holders
 * whose computed properties derive display text and flags from what they were given. TwoStepOption
 * is observable, so changes to its selected, saving and saved states reach bindings, and ShowCheck
 * combines those three states.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;

namespace ZalvoVo.Desktop.Features.Account;

/// <summary>A role badge on the profile.</summary>
public sealed class RoleChip
{
    /// <summary>
    /// Both style flags default to false, giving a plain chip.
    /// </summary>
    public RoleChip(string label, bool isTeal = false, bool isWarn = false)
    {
        Label = label;
        IsTeal = isTeal;
        IsWarn = isWarn;
    }

    public string Label { get; }
    public bool IsTeal { get; }
    public bool IsWarn { get; }
}

/// <summary>One selectable two-step sign-in method.</summary>
public sealed partial class TwoStepOption : ObservableObject
{
    public TwoStepOption(
        object token,
        string title,
        string subtitle,
        MaterialIconKind icon,
        bool isSelected,
        bool isEnabled)
    {
        Token = token;
        Title = title;
        Subtitle = subtitle;
        Icon = icon;
        // The backing fields are assigned directly, so construction raises no change
        // notifications.
        _isSelected = isSelected;
        _isEnabled = isEnabled;
    }

    public object? Token { get; }
    public string Title { get; set; }
    public string Subtitle { get; set; }
    public MaterialIconKind Icon { get; }
    /// <summary>
    /// The setter is internal so the owning view model can attach a command that captures this
    /// instance after it is built.
    /// </summary>
    public IRelayCommand? ChooseCommand { get; internal set; }

    /// <summary>
    /// Two-way bound by the selection list's radio (IsChecked), which also
    /// flips this off when another option is chosen.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowCheck))] private bool _isSelected;
    [ObservableProperty] private bool _isEnabled;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowCheck))] private bool _isSaving;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowCheck))]
    private bool _showSaved;

    /// <summary>
    /// For example, a selected option that is saving gives false. The check mark is hidden while
    /// either the saving or the saved state is showing.
    /// </summary>
    public bool ShowCheck => IsSelected && !IsSaving && !ShowSaved;
    /// <summary>
    /// True only when Token holds the boxed Totp value.
    /// </summary>
    public bool ShowRecommended => Token is TwoFactorMethodKind.Totp;
}

/// <summary>A profile detail row; optionally an action.</summary>
public sealed class DetailRow
{
    public MaterialIconKind Icon { get; init; }
    public string Label { get; init; } = "";
    public string? Value { get; set; }
    /// <summary>
    /// A null or empty Value shows "Not on file", but a whitespace-only Value counts as present.
    /// IsMissing follows the same rule.
    /// </summary>
    public string DisplayValue => Value is { Length: > 0 } ? Value : "Not on file";
    public string? Secondary { get; init; }
    public bool HasSecondary => !string.IsNullOrWhiteSpace(Secondary);
    public bool IsMissing => Value is not { Length: > 0 };
    public bool IsAction { get; set; }
    public bool IsLast { get; set; }
}
