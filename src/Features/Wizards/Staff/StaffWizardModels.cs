using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.Wizards.Staff;

/// <summary>
/// One entry in the sticky header's step rail. Reachable steps can be
/// jumped to by clicking; everything else stays disabled.
/// </summary>
public sealed partial class WizardStepItem : ObservableObject
{
    private readonly Action<int> _go;

    /// <summary>
    /// go is called with this step's Index when a reachable pill is clicked.
    /// </summary>
    public WizardStepItem(int index, string titleKey, Action<int> go)
    {
        Index = index;
        TitleKey = titleKey;
        _go = go;
    }

    public int Index { get; }

    /// <summary>Loc key for the step's title, resolved per language.</summary>
    public string TitleKey { get; }

    /// <summary>The 1-based number printed in the bubble.</summary>
    public string Number => (Index + 1).ToString(CultureInfo.CurrentCulture);

    /// <summary>
    /// Resolved through Loc on each read, not cached at construction.
    /// </summary>
    public string Title => Loc.T(TitleKey);

    /// <summary>Subtitle for a completed step's summary.</summary>
    [ObservableProperty]
    private string _summary;

    public bool HasSummary => !string.IsNullOrEmpty(Summary);

    /// <summary>Bound by the view to the current step's active-pill style.</summary>
    [ObservableProperty]
    private bool _isCurrent;

    /// <summary>
    /// Stays true for the current step too: the active pill always shows
    /// the step's number, never a tick.
    /// </summary>
    [ObservableProperty]
    private bool _isDone;

    /// <summary>
    /// Exactly one of ShowNumber and ShowTick is true: a step that is not done shows its number, a
    /// done step that is current shows its number, and a done step that is not current shows the
    /// tick.
    /// </summary>
    public bool ShowNumber => !IsDone || IsCurrent;

    public bool ShowTick => IsDone && !IsCurrent;

    [ObservableProperty] private bool _isReachable;

    /// <summary>
    /// HasSummary has no backing field, so it needs its own change notice whenever Summary changes.
    /// </summary>
    partial void OnSummaryChanged(string value) => OnPropertyChanged(nameof(HasSummary));

    /// <summary>
    /// Both derived flags read IsCurrent and IsDone, so a change to either flag must raise both.
    /// </summary>
    partial void OnIsCurrentChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowNumber));
        OnPropertyChanged(nameof(ShowTick));
    }

    /// <summary>
    /// Same reason as for IsCurrent: ShowNumber and ShowTick both depend on this flag.
    /// </summary>
    partial void OnIsDoneChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowNumber));
        OnPropertyChanged(nameof(ShowTick));
    }

    [RelayCommand]
    private void Go()
    {
        // The command has no CanExecute, so this check is what keeps unreachable steps from
        // navigating.
        if (IsReachable)
        {
            _go(Index);
        }
    }
}

/// <summary>A nursery/brand row for the first-step picker.</summary>
public sealed class BrandOption
{
    public BrandOption(HubBrand brand, bool isMine)
    {
        Brand = brand;
        IsMine = isMine;
        Swatch = ParseColour(brand.BackgroundColour);
    }

    public HubBrand Brand { get; }

    /// <summary>
    /// Blank or whitespace-only names fall back to a localized placeholder.
    /// </summary>
    public string Name => string.IsNullOrWhiteSpace(Brand.Name) ? Loc.T("wizard-staff.brand.unnamed") : Brand.Name;

    public bool IsMine { get; }

    /// <summary>Badge colour from <c>backgroundColour</c>; null when it is missing or unparsable.</summary>
    public Avalonia.Media.IBrush? Swatch { get; }

    public bool HasSwatch => Swatch is not null;

    private static Avalonia.Media.IBrush? ParseColour(string? hex)
    {
        // The hex is trimmed before parsing; a blank or unparsable value gives null, and HasSwatch
        // then reports no badge.
        if (string.IsNullOrWhiteSpace(hex) || !Avalonia.Media.Color.TryParse(hex.Trim(), out var color))
        {
            return null;
        }
        return new Avalonia.Media.SolidColorBrush(color);
    }
}

/// <summary>
/// A venue pill: a real location or the no-venue card.
/// <see cref="Location"/> is null for that card; <see cref="IsNone"/>
/// drives its distinct treatment in the view.
/// </summary>
public sealed class LocationOption
{
    public LocationOption(HubLocation? location, string brandName)
    {
        Location = location;
        BrandName = brandName;
    }

    public HubLocation? Location { get; }

    public string BrandName { get; }

    /// <summary>The "no venue" card.</summary>
    public bool IsNone => Location is null;

    /// <summary>A venue explicitly marked inactive.</summary>
    public bool IsInactive => Location is { Active: false };

    /// <summary>
    /// A null location is the no-venue card; a real venue with an empty display name gets the
    /// unnamed placeholder instead.
    /// </summary>
    public string Name => Location is null
        ? Loc.T("wizard-staff.location.none")
        : string.IsNullOrEmpty(Location.DisplayName)
            ? Loc.T("wizard-staff.location.unnamed")
            : Location.DisplayName!;

    /// <summary>The subtitle line: the venue's brand, or the none-card note.</summary>
    public string Detail => Location is null
        ? Loc.T("wizard-staff.location.none_detail")
        : BrandName;
}

/// <summary>
/// One weekday with its AM/PM toggles, bound by the schedule step's row.
/// </summary>
public sealed partial class StaffScheduleDay : ObservableObject
{
    public StaffScheduleDay(string key, Action changed)
    {
        Key = key;
        _changed = changed;
    }

    /// <summary>The day key.</summary>
    public string Key { get; }

    public string Label => Loc.T($"wizard-staff.day.{Key}");

    public string ShortLabel => Loc.T($"wizard-staff.day_short.{Key}");

    /// <summary>Toggle tooltips combine the long day name with AM or PM.</summary>
    public string AmTip => Loc.T("wizard-staff.schedule.toggle_tip", Loc.T($"wizard-staff.day_long.{Key}"), Loc.T("wizard-staff.schedule.am"));

    public string PmTip => Loc.T("wizard-staff.schedule.toggle_tip", Loc.T($"wizard-staff.day_long.{Key}"), Loc.T("wizard-staff.schedule.pm"));

    private readonly Action _changed;

    [ObservableProperty] private bool _am;
    [ObservableProperty] private bool _pm;

    /// <summary>
    /// The generated setter calls this only when the value actually changes, so setting the same
    /// value again does not notify the owner.
    /// </summary>
    partial void OnAmChanged(bool value) => _changed();
    partial void OnPmChanged(bool value) => _changed();
}

/// <summary>One role preset in the title step's suggestion list.</summary>
public sealed class JobTitleSuggestion
{
    public JobTitleSuggestion(string text, Action<string> pick)
    {
        Text = text;
        // Clicking passes this preset's own text to pick.
        PickCommand = new RelayCommand(() => pick(text));
    }

    public string Text { get; }

    public IRelayCommand PickCommand { get; }
}

/// <summary>One subtitle line under the review step's card header.</summary>
public sealed record SummaryRow(string Label, string Value, bool Muted = false);
