using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Wizards.Child;

/// <summary>
/// The wizard step that picks which brand the child signs in under. A brand is required, so the
/// step is only valid once one is selected. The list comes from the brands API.
/// </summary>
public sealed partial class ChildBrandStepViewModel : ChildStepViewModel
{
    /// <summary>The loaded brands, sorted by name. Empty until <see cref="LoadAsync"/> lands.</summary>
    public ObservableCollection<BrandOption> Options { get; } = new();

    [ObservableProperty] private BrandOption? _selected;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _isEmpty;

    private bool _loaded;

    public ChildBrandStepViewModel(AddChildViewModel wizard) : base(wizard)
    {
    }

    public override string Key => "brand";

    public override string Heading => Loc.T("wizard-child.brand.heading");

    public override string Lead => Loc.T("wizard-child.brand.lead", ChildLabel);

    public override bool IsValid => Selected is not null;

    public override string? Value => Selected?.Name;

    /// <summary>True for the first load so the list area shows a skeleton rather than blank space.</summary>
    public bool ShowSkeleton => IsLoading && Options.Count == 0;

    [RelayCommand]
    private Task Retry() => LoadAsync();

    /// <summary>
    /// Picks a row. Routed through <see cref="Selected"/> so the single-select invariant
    /// (no two rows selected at once) lives in one place.
    /// </summary>
    internal void Pick(BrandOption option) => Selected = option;

    public override void OnEntered()
    {
        // Re-entering the step after a successful load keeps the list. A load still in flight
        // isn't started twice.
        if (!_loaded && !IsLoading)
        {
            // Not awaited; LoadAsync catches its own exceptions and reports them through Error.
            _ = LoadAsync();
        }
    }

    public override Task ReloadAsync() => LoadAsync();

    public async Task LoadAsync()
    {
        // Also makes Retry and ReloadAsync no-ops while a load is running.
        if (PageViewModel.DesignMode || IsLoading)
        {
            return;
        }

        IsLoading = true;
        Error = null;
        try
        {
            var result = await ChildWizardApi.Brands();
            switch (result)
            {
                case ApiResult<List<HubBrand>>.Ok ok:
                    Fill(ok.Value);
                    // Set only on success, so entering the step again after a failure loads again.
                    _loaded = true;
                    break;
                case var failed:
                    Error = failed.ErrorMessage;
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Error("child wizard: brands load failed", ex);
            Error = Loc.T("common.load_failed");
        }
        finally
        {
            // Reset even after an exception, or the IsLoading guard would block every later retry.
            IsLoading = false;
        }
    }

    /// <summary>Replaces <see cref="Options"/>, keeping the prior pick when it's still there.</summary>
    internal void Fill(IEnumerable<HubBrand> brands)
    {
        // Captured before Clear, because the rows it came from are about to be replaced.
        var keep = Selected?.Id;
        Options.Clear();
        foreach (var brand in brands.OrderBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            Options.Add(new BrandOption(brand, this));
        }

        IsEmpty = Options.Count == 0;

        // A reload builds new rows, so the pick is matched by Id rather than by reference. With no
        // match, a single brand is picked automatically, since it is the only valid choice.
        Selected = Options.FirstOrDefault(o => o.Id == keep)
                   ?? (Options.Count == 1 ? Options[0] : null);
        // ShowSkeleton reads Options.Count, which raises no change of its own for that property.
        OnPropertyChanged(nameof(ShowSkeleton));
    }

    partial void OnSelectedChanged(BrandOption? oldValue, BrandOption? newValue)
    {
        foreach (var option in Options)
        {
            // SetSelected only notifies, so this loop doesn't re-enter Pick and this handler.
            option.SetSelected(ReferenceEquals(option, newValue));
        }

        // Compared by Id so that a reload re-picking the same brand as a new row doesn't reset
        // later wizard choices.
        if (oldValue?.Id != newValue?.Id)
        {
            Wizard.BrandChanged();
        }

        Changed();
    }

    partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(ShowSkeleton));
}

/// <summary>
/// One row in the brand picker — a name, a header-colour swatch, and a selection state.
/// </summary>
public sealed class BrandOption : ObservableObject
{
    private readonly ChildBrandStepViewModel _step;
    private bool _isSelected;

    public BrandOption(HubBrand brand, ChildBrandStepViewModel step)
    {
        _step = step;
        Brand = brand;

        // An unparseable or empty colour just leaves the swatch off; the name still reads.
        if (!string.IsNullOrWhiteSpace(brand.BackgroundColour)
            && Color.TryParse(brand.BackgroundColour, out var colour))
        {
            Swatch = new SolidColorBrush(colour);
        }
    }

    public HubBrand Brand { get; }

    public string Id => Brand.Id;

    /// <remarks>Some brands have no name; those show a localized placeholder.</remarks>
    public string Name => string.IsNullOrWhiteSpace(Brand.Name)
        ? Loc.T("wizard-child.brand.unnamed")
        : Brand.Name!;

    /// <summary>The brand's header colour, or <c>null</c> when it didn't parse.</summary>
    public IBrush? Swatch { get; }

    public bool HasSwatch => Swatch is not null;

    /// <summary>A one-letter stand-in for the swatch when there's no colour at all.</summary>
    public string Initial => Name.Length > 0 ? Name[..1].ToUpperInvariant() : "?";

    /// <summary>
    /// Bound from the row. Setting it to true picks this row on the step through
    /// <see cref="ChildBrandStepViewModel.Pick"/>.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;

        set
        {
            if (value == _isSelected)
            {
                return;
            }

            _isSelected = value;
            OnPropertyChanged();
            // Only a true value picks. Clearing a row from the view leaves the step's selection as
            // it is.
            if (value)
            {
                _step.Pick(this);
            }
        }
    }

    /// <summary>
    /// Notify-only variant the step uses, so re-projecting the invariant across
    /// <see cref="ChildBrandStepViewModel.Options"/> doesn't bounce back through
    /// <see cref="ChildBrandStepViewModel.Pick"/>.
    /// </summary>
    internal void SetSelected(bool value)
    {
        if (value == _isSelected)
        {
            return;
        }

        _isSelected = value;
        OnPropertyChanged(nameof(IsSelected));
    }
}
