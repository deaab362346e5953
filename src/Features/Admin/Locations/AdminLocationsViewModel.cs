using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Features.Children.List;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Admin.Locations;

/// <summary>
/// The admin page for locations, grouped by brand, with create, edit and delete.
///
/// <para>
/// The fetch is two-stage: the brand list first, then each brand's locations,
/// fetched concurrently. When any call fails, the last cached snapshot is shown
/// with a stale note.
/// </para>
/// </summary>
[NavFeature("admin-locations",
    TitleKey   = "admin-locations.nav",
    Icon       = "MapMarkerOutline",
    Section    = NavSection.Admin,
    Order      = 12,
    Capability = "isAdmin",
    Hidden     = true)]
public sealed partial class AdminLocationsViewModel : PageViewModel
{
    private const string CacheKey = "admin-locations.v1";

    /// <summary>
    /// The event after a <c>Save</c> / <c>Delete</c> / <c>Create</c> — so the sibling
    /// pickers that hold locations re-read rather than keeping a snapshot.
    /// </summary>
    public const string LocationsChangedEvent = "locations.changed";

    // ------------------------------------------------------------- search / filter

    [ObservableProperty]
    private string _query = "";

    [ObservableProperty]
    private BrandOption? _selectedBrand;

    /// <summary>
    /// HasQuery and NoMatchesText are computed properties, not generated ones, so their changes are
    /// raised by hand.
    /// </summary>
    partial void OnQueryChanged(string value)
    {
        OnPropertyChanged(nameof(HasQuery));
        OnPropertyChanged(nameof(NoMatchesText));
        ApplyFilter();
    }

    partial void OnSelectedBrandChanged(BrandOption? value) => ApplyFilter();

    /// <summary><c>Query.Length &gt; 0</c> — shows the clear button.</summary>
    public bool HasQuery => Query.Length > 0;

    /// <summary>The no-match message for the current search.</summary>
    public string NoMatchesText => Loc.T("admin-locations.filter.none", Query.Trim());

    // ------------------------------------------------------------ page status

    /// <summary>The header's count line.</summary>
    [ObservableProperty]
    private string _countText = "";

    /// <summary>Whether a search matched no location.</summary>
    [ObservableProperty]
    private bool _noMatches;

    /// <summary>
    /// The note shown over a cached snapshot, or <see langword="null"/> on a fresh read.
    /// </summary>
    [ObservableProperty]
    private string? _staleNote;

    /// <summary>Whether any brand is loaded.</summary>
    [ObservableProperty]
    private bool _hasRows;

    // ----------------------------------------------------------------- editing

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle), nameof(IsEditing), nameof(IsCreating), nameof(CanCreate), nameof(CanSave))]
    [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private PanelMode _mode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditing), nameof(CanSave))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    private LocationRow? _selected;

    /// <summary>Street number; sent trimmed.</summary>
    [ObservableProperty]
    private string _editNumber = "";

    /// <summary>Street name — the required half.</summary>
    [ObservableProperty]
    private string _editStreet = "";

    /// <summary>Whether the location is active. See <see cref="CanSave"/>.</summary>
    [ObservableProperty]
    private bool _editActive = true;

    /// <summary>The error shown in the edit or create panel.</summary>
    [ObservableProperty]
    private string? _panelError;

    /// <summary>
    /// CanSave depends on the street, so its change and the command's CanExecute are raised here.
    /// </summary>
    partial void OnEditStreetChanged(string value)
    {
        OnPropertyChanged(nameof(CanSave));
        SaveCommand.NotifyCanExecuteChanged();
    }

    partial void OnEditActiveChanged(bool value) => OnPropertyChanged(nameof(ActiveHint));

    // ---------------------------------------------------------------- creating

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// IsBusy feeds CanSave, CanCreate and CanDelete, so all three commands are re-checked.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(CanCreate));
        SaveCommand.NotifyCanExecuteChanged();
        CreateCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The brand a <b>new</b> location joins — it has no brand of its own yet.
    /// Primed from the brand filter on <see cref="StartCreate()"/>.
    /// </summary>
    [ObservableProperty]
    private BrandOption? _newBrand;

    [ObservableProperty]
    private string _newNumber = "";

    [ObservableProperty]
    private string _newStreet = "";

    partial void OnNewBrandChanged(BrandOption? value) => CreateInputsChanged();

    partial void OnNewNumberChanged(string value) => CreateInputsChanged();

    partial void OnNewStreetChanged(string value) => CreateInputsChanged();

    /// <summary>
    /// The brand, the number and the street all feed CanCreate and the preview.
    /// </summary>
    private void CreateInputsChanged()
    {
        OnPropertyChanged(nameof(CanCreate));
        OnPropertyChanged(nameof(CreatePreview));
        CreateCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The one-line preview of the location being created: number and street,
    /// or an example when both are empty, with the chosen brand.
    /// </summary>
    public string CreatePreview
    {
        get
        {
            // The outer Trim drops the gap when one half is empty. For example, " 12 " and "High
            // Street" give "12 High Street", and "" with "High Street" gives "High Street".
            var composed = $"{NewNumber.Trim()} {NewStreet.Trim()}".Trim();
            if (composed.Length == 0) composed = Loc.T("admin-locations.create.example");

            return Loc.T("admin-locations.create.preview", composed, NewBrand?.Name ?? Loc.T("admin-locations.brand.none"));
        }
    }

    /// <summary>Totals of locations (all, active, inactive) and brands.</summary>
    public string SummaryText =>
        Loc.T("admin-locations.idle.summary", _all.Count, _all.Count(r => r.IsActive), _all.Count - _all.Count(r => r.IsActive), _brands.Count);

    public bool IsIdle     => Mode == PanelMode.Idle;
    /// <summary>
    /// Edit mode without a selected row does not count as editing.
    /// </summary>
    public bool IsEditing  => Mode == PanelMode.Edit && Selected is not null;
    public bool IsCreating => Mode == PanelMode.Create;

    public string ActiveHint => Loc.T(EditActive
                                        ? "admin-locations.edit.active_hint"
                                        : "admin-locations.edit.inactive_hint");

    /// <summary>
    /// An open edit, not busy, with a trimmed street of at least 2 characters.
    /// </summary>
    public bool CanSave => IsEditing
                           && !IsBusy
                           && EditStreet.Trim().Length >= 2;

    /// <summary>
    /// Creating, not busy, with a brand chosen and a trimmed street of at least
    /// 2 characters.
    /// </summary>
    public bool CanCreate =>
        IsCreating
        && !IsBusy
        && NewBrand?.Brand is not null
        && NewStreet.Trim().Length >= 2;

    // ------------------------------------------------------------------- data

    private List<HubBrand> _brands = [];
    /// <summary>
    /// Active rows come first, then rows in name order, ignoring case. Groups keep this order.
    /// </summary>
    private List<LocationRow> _all = [];

    public ObservableCollection<LocationGroup> Groups { get; } = [];
    public ObservableCollection<BrandOption> BrandOptions { get; } = [];
    public ObservableCollection<BrandOption> CreateBrandOptions { get; } = [];

    protected override string TitleKey => "admin-locations.title";
    public override string Subtitle => Loc.T("admin-locations.subtitle");

    // ---------------------------------------------------------------- lifecycle

    protected override async Task LoadAsync()
    {
        StaleNote = null;

        // ---- stage 1: the brand list ---- — there is nothing to draw without it.

        var brandsResult = await Svc.People.CallAsync<BrandsListResponse>("brands.list");

        if (brandsResult is not ApiResult<BrandsListResponse>.Ok brandsOk)
        {
            ShowCachedOr(brandsResult.ErrorMessage);
            return;
        }

        // A null brand list is read as empty. This name order drives the groups, both option lists
        // and which brand keeps a duplicate.
        var brands = (brandsOk.Value.Brands ?? []).OrderBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

        // ---- stage 2: the per-brand locations, fetched concurrently.

        var perBrand = await Task.WhenAll(brands.Select(b =>
            Svc.People.CallAsync<LocationsListResponse>("locations.list", new { brandId = b.Id })));

        // One failing brand throws away every brand's result and falls back to the cache. The page
        // never shows a mix of fresh and missing brands.
        var firstFailure = perBrand.FirstOrDefault(r => r is not ApiResult<LocationsListResponse>.Ok);

        if (firstFailure is not null)
        {
            ShowCachedOr(firstFailure.ErrorMessage);
            return;
        }

        var locations = new List<HubLocation>();
        var seen = new HashSet<string>();

        // Task.WhenAll returns results in the order of its input, not the order the calls finish,
        // so perBrand[i] always belongs to brands[i].
        for (int i = 0; i < brands.Count; i++)
        {
            foreach (var location in perBrand[i].ValueOrDefault?.Locations ?? [])
            {
                // A location without a brand joins the brand it was listed under,
                // keeping the row groupable.
                location.BrandId ??= brands[i].Id;

                // A location listed under two brands is kept once, under the first brand in name
                // order. Its BrandId was filled just above only if it was missing.
                if (seen.Add(location.Id))
                {
                    locations.Add(location);
                }
            }
        }

        // The snapshot is saved only after both stages succeed, so a stale view always shows a
        // complete earlier read.
        Svc.Cache.Save(CacheKey, new LocationsSnapshot { Brands = brands, Locations = locations });

        Populate(brands, locations);
    }

    /// <summary>
    /// Shows the last cached snapshot with a stale note, or the error over an
    /// empty page when there is none.
    /// </summary>
    private void ShowCachedOr(string? error)
    {
        var cached = Svc.Cache.TryLoad<LocationsSnapshot>(CacheKey);

        // A cached snapshot with zero brands counts as no cache, so the error is shown instead.
        if (cached is { Brands.Count: > 0 })
        {
            StaleNote = Svc.Cache.SavedAt(CacheKey) is { } at
                ? Loc.T("admin-locations.stale.at", Formats.DateAndTime(at))
                : Loc.T("admin-locations.stale");

            Populate(cached.Brands, cached.Locations);
            return;
        }

        // ErrorMessage is set before Populate so that Populate leaves IsEmpty false and the error
        // is not covered by the empty-state text.
        ErrorMessage = error ?? Loc.T("common.load_failed");
        Populate([], []);
    }

    private void Populate(List<HubBrand> brands, List<HubLocation> locations)
    {
        // By Id, not by object: a reload holds different HubBrand objects that
        // carry the same Id, and must stay selected.
        string? previousId = Selected?.Id;
        string? previousFilter = SelectedBrand?.Brand?.Id;
        string? previousNewBrand = NewBrand?.Brand?.Id;

        _brands = brands;

        // ToDictionary throws on two brands with the same Id. In a reload, ReloadAsync catches and
        // logs that exception.
        var byId = brands.ToDictionary(b => b.Id);

        // A location whose BrandId is not among the brands gets a null brand. It still counts in
        // the totals but falls in no group, because ApplyFilter walks _brands only.
        _all = locations
            .Select(l => new LocationRow(l, l.BrandId is not null && byId.TryGetValue(l.BrandId, out var b) ? b : null))
            // Active first, then by name.
            .OrderByDescending(r => r.IsActive)
            .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        BrandOptions.Clear();
        BrandOptions.Add(new BrandOption(null, Loc.T("admin-locations.brand.all")));

        CreateBrandOptions.Clear();

        foreach (var b in brands)
        {
            BrandOptions.Add(new BrandOption(b, b.Name));
            CreateBrandOptions.Add(new BrandOption(b, b.Name));
        }

        // BrandOptions[0] is the "all" entry with a null brand. A null previous filter matches it,
        // and so does a filter whose brand has gone.
        SelectedBrand = BrandOptions.FirstOrDefault(o => o.Brand?.Id == previousFilter) ?? BrandOptions[0];
        // This falls back to the first brand, or to null when there are no brands, in which case
        // CanCreate stays false.
        NewBrand = CreateBrandOptions.FirstOrDefault(o => o.Brand?.Id == previousNewBrand) ?? CreateBrandOptions.FirstOrDefault();

        HasRows = brands.Count > 0;
        // The empty state shows only when there are no brands and no error, so the two messages
        // never show together.
        IsEmpty = brands.Count == 0 && ErrorMessage is null;

        OnPropertyChanged(nameof(SummaryText));

        // The generated setters run ApplyFilter only when the value changes. This call rebuilds
        // the groups when the filter stayed the same but the rows are new.
        ApplyFilter();

        // A reload rebuilds every LocationRow, so the open editor is reopened on
        // the fresh row, resetting its buffers, or closed when the row is gone.
        if (previousId is not null && Mode == PanelMode.Edit)
        {
            var row = _all.FirstOrDefault(r => r.Id == previousId);

            if (row is not null) Open(row);
            else CloseSelection();
        }
    }

    /// <summary>Rebuilds the brand groups for the brand filter and the search.</summary>
    private void ApplyFilter()
    {
        string q           = Query.Trim();
        string? brandFilter = SelectedBrand?.Brand?.Id;

        Groups.Clear();

        int matched = 0;

        foreach (var b in _brands)
        {
            if (brandFilter is not null && b.Id != brandFilter) continue;

            // While searching, only the groups that still have matching places stay.
            var of   = _all.Where(r => r.Location.BrandId == b.Id).ToList();
            var hits = of.Where(r => r.Matches(q)).ToList();

            // Without a search, every brand in the filter keeps its group, even a brand with no
            // locations. of.Count is passed so a group can show its hits against its full size.
            if (q.Length > 0 && hits.Count == 0) continue;

            matched += hits.Count;

            Groups.Add(new LocationGroup(b, hits, of.Count));
        }

        int locationsInList = brandFilter is null ? _all.Count : _all.Count(r => r.Location.BrandId == brandFilter);

        // When filtered, the line reads as the matches out of all locations, not out of the chosen
        // brand's locations.
        CountText = q.Length > 0 || brandFilter is not null
            ? Loc.T("admin-locations.count_filtered", matched, _all.Count)
            : Loc.T(locationsInList == 1 ? "admin-locations.count_one" : "admin-locations.count", locationsInList);

        // HasRows keeps the no-match text off an empty or failed page.
        NoMatches = q.Length > 0 && matched == 0 && HasRows;
    }

    // ---------------------------------------------------------------- commands

    [RelayCommand]
    private void Open(LocationRow row)
    {
        if (row is null) return;

        // Rows are compared by instance, so only the row passed in is marked. Rows from an earlier
        // load are not in _all.
        foreach (var r in _all) r.IsSelected = ReferenceEquals(r, row);

        Selected    = row;
        EditNumber  = row.Location.StreetNumber ?? "";
        EditStreet  = row.Location.StreetName   ?? "";
        EditActive  = row.IsActive;
        PanelError  = null;
        // Mode is set last, so IsEditing and CanSave are raised once the buffers already hold the
        // row's values.
        Mode        = PanelMode.Edit;
    }

    [RelayCommand]
    private void StartCreate()
    {
        // The open editor closes first.
        CloseSelection();

        NewNumber = "";
        NewStreet = "";

        if (SelectedBrand?.Brand is { } f)
        {
            // When the filter is "all", or its brand is missing here, the earlier NewBrand is
            // kept.
            NewBrand = CreateBrandOptions.FirstOrDefault(o => o.Brand?.Id == f.Id) ?? NewBrand;
        }

        PanelError = null;
        Mode       = PanelMode.Create;
    }

    [RelayCommand]
    private void ClosePanel()
    {
        // The panel cannot close while a write is in flight.
        if (IsBusy) return;

        CloseSelection();

        NewNumber = "";
        NewStreet = "";
    }

    private void CloseSelection()
    {
        foreach (var r in _all) r.IsSelected = false;

        Selected   = null;
        PanelError = null;
        Mode       = PanelMode.Idle;
    }

    [RelayCommand]
    private void ClearSearch() => Query = "";

    /// <summary>
    /// <c>locations.create</c> under the chosen brand; on success the list is
    /// reloaded and the new location opened.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task Create()
    {
        // These guards hold even if the command runs without its CanExecute being checked first.
        if (Mode != PanelMode.Create) return;
        if (NewBrand?.Brand is not { } brand) return;
        // In the designer, the command never calls the server.
        if (PageViewModel.DesignMode) return;

        IsBusy     = true;
        PanelError = null;

        try
        {
            string number = NewNumber.Trim();
            string street = NewStreet.Trim();

            var result = await Svc.People.CallAsync<LocationSavedResponse>(
                "locations.create", new { brandId = brand.Id, street, number = number.Length == 0 ? null : number });

            // Success needs both an Ok transport result and no Error in the body. A reply that
            // arrives but carries an Error counts as a failure.
            if (result is ApiResult<LocationSavedResponse>.Ok { Value.Error: null } ok)
            {
                Svc.Toast.Show(Loc.T("admin-locations.create.done", $"{number} {street}".Trim()), ToastKind.Success);
                Svc.Events.Raise(LocationsChangedEvent);

                // Capture the new id before the form is cleared.
                string? newId = ok.Value.Location?.Id;

                NewNumber = "";
                NewStreet = "";
                // This leaves create mode before the reload. IsBusy stays true until finally,
                // after the new row is opened.
                CloseSelection();

                // No optimistic insert: the list is reloaded.
                await ReloadAsync();

                // Open the created row.
                if (newId is not null
                    && _all.FirstOrDefault(r => r.Id == newId) is { } created)
                {
                    Open(created);
                }
            }
            else
            {
                // The transport message wins, then the body's Error, then a generic text.
                PanelError = result.ErrorMessage ?? (result as ApiResult<LocationSavedResponse>.Ok)?.Value.Error ?? Loc.T("admin-locations.error.generic");
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// <c>locations.update</c> with the open location's trimmed street and number
    /// and its active flag; on success the list is reloaded.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task Save()
    {
        // The row is captured because Selected is replaced while the reload awaits.
        if (Selected is not { } row) return;
        if (PageViewModel.DesignMode) return;

        IsBusy     = true;
        PanelError = null;

        try
        {
            var result = await Svc.Manage.CallAsync<LocationSavedResponse>(
                "locations.update",
                new { id = row.Id, street = EditStreet.Trim(), number = EditNumber.Trim(), active = EditActive });

            if (result is ApiResult<LocationSavedResponse>.Ok { Value.Error: null })
            {
                Svc.Toast.Show(Loc.T("common.saved"), ToastKind.Success);
                Svc.Events.Raise(LocationsChangedEvent);

                // Populate reopens the edited row on the fresh data, so the buffers show what the
                // server now holds.
                await ReloadAsync();
            }
            else
            {
                PanelError = result.ErrorMessage ?? (result as ApiResult<LocationSavedResponse>.Ok)?.Value.Error ?? Loc.T("admin-locations.error.generic");
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanDelete() => !IsBusy && Selected is not null;

    /// <summary>
    /// <c>locations.delete</c> after a confirmation. A location still in use gets
    /// a second dialog offering a forced delete.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDelete))]
    private async Task Delete()
    {
        if (Selected is not { } row) return;
        if (PageViewModel.DesignMode) return;

        if (!await Svc.Dialogs.ConfirmAsync(
                Loc.T("admin-locations.delete.title", row.Name),
                Loc.T("admin-locations.delete.body"),
                confirmText: Loc.T("common.delete"),
                destructive: true)) return;

        IsBusy     = true;
        PanelError = null;

        try
        {
            var outcome = Read(await Svc.Manage.CallAsync<LocationDeleteResponse>("locations.delete", new { id = row.Id }));

            if (outcome.Kind == DeleteKind.NeedsForce)
            {
                // Second pass, second dialog.
                string? attached = outcome.Counts?.Summary();

                string detail = string.Join("\n\n",
                    new[]
                    {
                        outcome.Note,
                        attached is not null
                            ? Loc.T("admin-locations.force.attached", attached)
                            : Loc.T("admin-locations.force.attached_unknown"),
                        Loc.T("admin-locations.force.body")
                    }.Where(s => !string.IsNullOrWhiteSpace(s)));

                // Not busy while the second dialog is open.
                IsBusy = false;

                // A cancel returns through finally. IsBusy is already false at that point.
                if (!await Svc.Dialogs.ConfirmAsync(
                        Loc.T("admin-locations.force.title", row.Name),
                        detail,
                        confirmText: Loc.T("admin-locations.force.confirm"),
                        destructive: true)) return;

                IsBusy  = true;
                outcome = Read(await Svc.Manage.CallAsync<LocationDeleteResponse>("locations.delete", new { id = row.Id, force = true }));

                // A forced retry that still reports in use is a failure — say so
                // rather than loop the dialog.
                if (outcome.Kind == DeleteKind.NeedsForce) outcome = new DeleteOutcome(DeleteKind.Failed, null, outcome.Note ?? Loc.T("admin-locations.force.still_in_use"));
            }

            // Only Deleted or Failed can reach here, because a NeedsForce outcome was either
            // confirmed and retried or turned into Failed above.
            switch (outcome.Kind)
            {
                case DeleteKind.Deleted:
                    Svc.Toast.Show(Loc.T("admin-locations.delete.done", row.Name), ToastKind.Success);

                    // Pickers holding locations, people and children re-read.
                    Svc.Events.Raise(LocationsChangedEvent);
                    Svc.Events.Raise(AppEvents.PeopleChanged);
                    Svc.Events.Raise(AppEvents.ChildrenChanged);

                    CloseSelection();
                    await ReloadAsync();
                    break;

                case DeleteKind.Failed:
                    PanelError = outcome.Note;
                    break;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Classifies a delete reply. Open terminals make it a failure, since a forced
    /// retry would fail the same way; otherwise "in use" asks for force.
    /// </summary>
    private static DeleteOutcome Read(ApiResult<LocationDeleteResponse> r)
    {
        if (r is ApiResult<LocationDeleteResponse>.Ok ok)
        {
            var v = ok.Value;

            // This is checked before InUse. A reply with Terminals 1 and InUse true is a failure,
            // not an offer to force.
            if (v.Counts is { Terminals: > 0 })
            {
                return new DeleteOutcome(DeleteKind.Failed, v.Counts, v.Error ?? Loc.T("admin-locations.delete.terminals"));
            }

            if (v.InUse) return new DeleteOutcome(DeleteKind.NeedsForce, v.Counts, v.Error);

            return v.Ok ? new DeleteOutcome(DeleteKind.Deleted, null, null) : new DeleteOutcome(DeleteKind.Failed, null, v.Error ?? Loc.T("admin-locations.error.generic"));
        }

        // Any result that is not Ok is assumed to be Error. Another subtype would throw
        // InvalidCastException here.
        var error = (ApiResult<LocationDeleteResponse>.Error)r;

        // A conflict asks for force, unless it names terminals.
        if (error.Status == 409)
        {
            // The match ignores case. For example, a 409 whose message reads "Terminals still
            // open" becomes Failed, and no force dialog is offered.
            return error.Message.Contains("terminal", StringComparison.OrdinalIgnoreCase)
                ? new DeleteOutcome(DeleteKind.Failed, null, error.Message)
                : new DeleteOutcome(DeleteKind.NeedsForce, null, error.Message);
        }

        return new DeleteOutcome(DeleteKind.Failed, null, error.Message);
    }

    /// <summary>
    /// Reloads after a write, logging its own failure.
    /// </summary>
    private async Task ReloadAsync()
    {
        // LoadAsync resets only StaleNote, so an earlier error is cleared here. A successful
        // reload then shows no error, and IsEmpty is computed without it.
        ErrorMessage = null;

        try
        {
            // An exception from LoadAsync is logged and shown here instead of escaping into the
            // calling command.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Error("AdminLocations reload failed", ex);
            ErrorMessage = Loc.T("common.load_failed");
        }
    }

    /// <summary>
    /// Sample brands and locations for the designer, with one location open.
    /// </summary>
    public override void ApplyDesignData()
    {
        var brand   = new HubBrand { Id = "b1", Name = "Willow Tree Nursery", BackgroundColour = "#2F6B5F" };
        var preschool = new HubBrand { Id = "b2", Name = "Harbour Lane Pre-school", BackgroundColour = "#3A4F7A" };
        var forest  = new HubBrand { Id = "b3", Name = "Oakfield Forest School", BackgroundColour = "#7A5A2F" };
        var playgroup = new HubBrand { Id = "b4", Name = "Pebble Bay Playgroup" };

        var locations = new List<HubLocation>
        {
            new() { Id = "l1", BrandId = "b1", Name = "Main house", StreetNumber = "12",  StreetName = "High Street",    Active = true },
            new() { Id = "l2", BrandId = "b1",                       StreetNumber = "4a",  StreetName = "Mill Lane",      Active = true },
            new() { Id = "l3", BrandId = "b1",                       StreetNumber = "88",  StreetName = "Station Road",   Active = false },
            new() { Id = "l4", BrandId = "b2",                       StreetNumber = "1",   StreetName = "Harbour Lane",   Active = true },
            new() { Id = "l5", BrandId = "b2", Name = "Quayside annexe", StreetNumber = "27", StreetName = "Quayside Walk", Active = true },
            new() { Id = "l6", BrandId = "b3",                       StreetNumber = "",    StreetName = "Oakfield Common", Active = true },
            new() { Id = "l7", BrandId = "b3",                       StreetNumber = "3",   StreetName = "Beech Close",    Active = false }
        };

        Populate([brand, preschool, forest, playgroup], locations);

        var firstRow = _all.FirstOrDefault(r => r.Id == "l2");
        if (firstRow is not null) Open(firstRow);
    }

    private sealed record DeleteOutcome(DeleteKind Kind, InUseCounts? Counts, string? Note);

    private enum DeleteKind
    {
        Deleted,
        NeedsForce,
        Failed
    }
}
