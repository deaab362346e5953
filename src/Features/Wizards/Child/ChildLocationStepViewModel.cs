using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Wizards.Child;

/// <summary>
/// Where the child goes. The step loads the brand's locations and offers a
/// picker with a "no fixed location" option first; the step is always valid,
/// so continuing without a location is allowed.
/// </summary>
public sealed partial class ChildLocationStepViewModel : ChildStepViewModel
{
    public override string Key => "location";

    public override string Heading => Loc.T("wizard-child.location.heading", ChildLabel);
    public override string Lead => Loc.T("wizard-child.location.lead", ChildLabel);

    public override bool IsValid => true;

    /// <summary>
    /// Null or the "none" option both count as continuing without a location.
    /// </summary>
    public override string ContinueLabel => Selected?.IsNone != false ? Loc.T("wizard-child.location.continue_without") : Loc.T("wizard-child.continue");

    public override string? Value => Selected is null or { IsNone: true } ? Loc.T("wizard-child.location.none_short") : Selected.Name;

    /// <summary>The location the review will land the child at (null = none).</summary>
    public HubLocation? Location => Selected is null or { IsNone: true } ? null : Selected.Location;

    public ObservableCollection<LocationOption> Options { get; } = [];

    public bool ShowSkeleton => IsLoading && !_loaded;
    /// <summary>
    /// The "none" option is always present, so one option means no real locations came back.
    /// </summary>
    public bool IsEmpty => _loaded && !IsLoading && Error is null && Options.Count <= 1;
    public string EmptyText => Loc.T("wizard-child.location.empty", (Wizard.BrandName ?? Loc.T("wizard-child.brand.yours")));
    /// <summary>
    /// After an error the list stays visible if an earlier load succeeded, so the old options
    /// remain pickable.
    /// </summary>
    public bool ShowList => !ShowSkeleton && (Error is null || _loaded);

    private void States()
    {
        OnPropertyChanged(nameof(ShowSkeleton));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(ShowList));
        OnPropertyChanged(nameof(EmptyText));
    }

    [ObservableProperty] private LocationOption? _selected;

    partial void OnSelectedChanged(LocationOption? value)
    {
        // SetSelected only raises the change and never calls back into Pick, so syncing the rows
        // cannot loop back into Selected.
        foreach (var o in Options) o.SetSelected(o == value);
        Changed();
    }

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _error;

    partial void OnIsLoadingChanged(bool value) => States();
    partial void OnErrorChanged(string? value) => States();

    // Brand the options were last loaded for (null until a load succeeds).
    // Reads from an older generation are dropped.
    private string? _loadedFor;
    private bool _loaded;
    private int _generation;

    public ChildLocationStepViewModel(AddChildViewModel wizard) : base(wizard) { }

    internal void Pick(LocationOption option) => Selected = option;

    public override void OnEntered()
    {
        if (IsLoading) return;
        // A finished load for the same brand is reused. Loading only happens again when the brand
        // differs or nothing has loaded yet.
        if (_loaded && _loadedFor == Wizard.BrandId) return;
        _ = LoadAsync();
    }

    public override Task ReloadAsync() => LoadAsync();

    [RelayCommand]
    private Task Retry() => LoadAsync();

    /// <summary>Called by the orchestrator when the brand changes: every read in flight is stale.</summary>
    internal void BrandChanged()
    {
        // Bumping the generation makes any read in flight finish silently, so the loading flag has
        // to be reset here because that read's finally will not do it.
        _generation++;
        IsLoading = false;
        _loaded = false;
        _loadedFor = null;
        Options.Clear();
        Selected = null;
        States();
    }

    /// <summary>Selects the "none" option.</summary>
    public void ClearChoice() => Selected = Options.FirstOrDefault(o => o.IsNone);

    public async Task LoadAsync()
    {
        if (PageViewModel.DesignMode) return;

        // Each load takes a new generation number. A later load or a brand change bumps it, so
        // this read's result, error and loading flag are ignored once it is superseded.
        var generation = ++_generation;
        var brandId = Wizard.BrandId;
        IsLoading = true;
        Error = null;
        try
        {
            // The continuation has to stay on the captured context because it changes the bound
            // collection and properties.
            var result = await ChildWizardApi.Locations(brandId).ConfigureAwait(true);
            if (generation != _generation) return;

            switch (result)
            {
                case ApiResult<List<HubLocation>>.Ok ok:
                    Fill(ok.Value, brandId);
                    _loadedFor = brandId;
                    break;
                default:
                    Error = result.ErrorMessage;
                    break;
            }
        }
        catch (Exception exc)
        {
            Log.Error("child wizard: locations load failed", exc);
            if (generation == _generation) Error = Loc.T("common.load_failed");
        }
        finally
        {
            // Only the current load clears the loading state. A superseded load leaves it to the
            // load or brand change that replaced it.
            if (generation == _generation)
            {
                IsLoading = false;
                States();
            }
        }
    }

    /// <summary>
    /// Fills the picker. The chosen location is preserved when it is still
    /// in the list.
    /// </summary>
    internal void Fill(IEnumerable<HubLocation> locations, string? brandId)
    {
        // The "none" option has a null Id, so a null kept value matches it first.
        var keep = Selected?.Id;
        Options.Clear();
        Options.Add(LocationOption.None(this));
        foreach (var location in locations
                     .Where(l => brandId is null || l.BrandId is null || l.BrandId == brandId)
                     .OrderBy(l => l.Active == false)
                     .ThenBy(l => l.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            Options.Add(new LocationOption(location, this, Wizard.BrandName));
        }

        // A kept location that is no longer in the list falls back to the
        // "none" option.
        Selected = Options.FirstOrDefault(o => o.Id == keep) ?? Options[0];
        _loaded = true;
        States();
    }
}

/// <summary>
/// One row of the location picker; the "none" option carries no location.
/// </summary>
public sealed class LocationOption : ObservableObject
{
    private readonly ChildLocationStepViewModel _step;
    private readonly string? _brandName;
    private bool _isSelected;

    /// <summary>
    /// null = the "none" option.
    /// </summary>
    public LocationOption(HubLocation? location, ChildLocationStepViewModel step, string? brandName = null)
    {
        Location = location;
        _step = step;
        _brandName = brandName;
    }

    public static LocationOption None(ChildLocationStepViewModel step) => new(null, step);

    public HubLocation? Location { get; }
    public bool IsNone => Location is null;
    public string? Id => Location?.Id;

    public string Name =>
        Location is null ? Loc.T("wizard-child.location.none")
        : string.IsNullOrWhiteSpace(Location.DisplayName) ? Loc.T("wizard-child.location.unnamed")
        : Location.DisplayName!;

    /// <summary>Street line under the name.</summary>
    public string Caption
    {
        get
        {
            if (Location is null) return Loc.T("wizard-child.location.none_hint");
            var street = StreetLine;
            // A street equal to the name would repeat the name, so the brand name or a generic
            // label is shown instead.
            return !string.IsNullOrWhiteSpace(street) && street != Name
                ? street
                : _brandName ?? Loc.T("wizard-child.location.site");
        }
    }

    /// <summary>
    /// A missing number or street concatenates as empty, so only the present part survives the
    /// trim. For example, number "12" with no street gives "12".
    /// </summary>
    private string? StreetLine => (Location?.StreetNumber + " " + Location?.StreetName).Trim() is { Length: > 0 } s ? s : null;

    public bool IsInactive => Location?.Active == false;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (value == _isSelected) return;
            _isSelected = value;
            OnPropertyChanged();
            // Only a check calls Pick, which then unchecks the other rows through
            // OnSelectedChanged. An uncheck leaves Selected unchanged.
            if (value) _step.Pick(this);
        }
    }

    internal void SetSelected(bool value)
    {
        if (value == _isSelected) return;
        _isSelected = value;
        OnPropertyChanged(nameof(IsSelected));
    }
}
