/*
 * Loads the people roster for the page and exposes it as a filtered, sorted grid with role chips,
 * a brand picker and search. LoadAsync fetches people, locations and, for admins, brands and
 * preview-account ids in parallel, then builds a snapshot, caches it and hands it to Apply. Apply
 * rebuilds the backing _source collection, the brand options, chip counts and selection. Every
 * filter change goes through ApplyFilter, which refreshes the view and re-raises the derived flags
 * the view binds to. On transient failures a cached snapshot is shown with a stale banner instead
 * of an empty page.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Collections;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.People.List;

// Admin manage people: search, role and brand filters, sorted roster, empty and stale states.
[NavFeature("people", TitleKey = "people-list.nav", Icon = "AccountGroupOutline",
            Section = NavSection.People, Order = 10, Capability = "canManagePeople")]
public sealed partial class PeopleListViewModel : PageViewModel
{
    /// <summary>
    /// Cache slot for the last good PeopleListSnapshot, read back on partial or transient failures.
    /// </summary>
    private const string CacheKey = "people-list.v1";

    public ObservableCollection<BrandOption> BrandOptions { get; } = new();
    private readonly BrandOption _allBrands = new(null, Loc.T("people-list.brand.all"), BrandOptionKind.All);
    /// <summary>
    /// Unfiltered rows; the grid view wraps this, so counts against _source mean total loaded,
    /// while Rows.Count means rows visible after filtering.
    /// </summary>
    private readonly ObservableCollection<PersonRow> _source = new();
    private readonly List<RoleFilterChip> _chips;

    [ObservableProperty] private string _query = "";
    [ObservableProperty] private BrandOption? _selectedBrand;
    [ObservableProperty] private RoleFilterChip _selectedChip;
    [ObservableProperty] private bool _emailUnderName = true;
    [ObservableProperty] private PersonRow? _selectedRow;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsStale))]
    private string? _staleMessage;

    /// Id of the most recently selected row. Kept so we can re-select it when the filter
    /// that was hiding it is ultimately changed back.
    private string? _lastSelectedId;

    /// <summary>
    /// Eight placeholder items the skeleton view repeats while the first load runs.
    /// </summary>
    public IReadOnlyList<int> SkeletonRows { get; } = Enumerable.Range(0, 8).ToList();

    public PeopleListViewModel()
    {
        // The view filters through Passes and keeps rows ordered by SortName; it must exist before
        // any filter change calls Rows.Refresh.
        Rows = new DataGridCollectionView(_source) { Filter = o => o is PersonRow r && Passes(r) };
        Rows.SortDescriptions.Add(DataGridSortDescription.FromPath(nameof(PersonRow.SortName)));
        // Chips get SelectChip as their callback, and the first chip acts as the default;
        // AnyFilter treats the key "all" as unfiltered.
        _chips = RoleFilterChip.CreateAll(SelectChip);
        RoleFilters = new ObservableCollection<RoleFilterChip>(_chips);
        // Backing fields are set directly so the change handlers do not run during construction.
        _selectedChip = _chips[0];
        _chips[0].IsActive = true;
        BrandOptions.Add(AllBrandsOption);
        _selectedBrand = AllBrandsOption;
    }

    protected override string? TitleKey => "people-list.title";

    /// <summary>
    /// Null when nothing is loaded; otherwise admin wording, brand wording when the signed-in user
    /// has a named brand, or plain wording, each with a singular form for exactly one person.
    /// </summary>
    public override string? Subtitle => _source.Count == 0 ? null
        : IsAdmin ? (_source.Count == 1 ? Loc.T("people-list.subtitle.admin_one") : Loc.T("people-list.subtitle.admin", _source.Count))
        : Svc.Auth.Brand?.Name is { Length: > 0 } brand ? (_source.Count == 1 ? Loc.T("people-list.subtitle.brand_one", brand) : Loc.T("people-list.subtitle.brand", _source.Count, brand))
        : _source.Count == 1 ? Loc.T("people-list.subtitle.plain_one") : Loc.T("people-list.subtitle.plain", _source.Count);

    public new DataGridCollectionView Rows { get; }
    public ObservableCollection<RoleFilterChip> RoleFilters { get; }
    private BrandOption AllBrandsOption => _allBrands;

    public bool IsStale => StaleMessage is not null;
    public bool IsAdmin => Svc.Auth.IsAdmin;
    public bool CanAdd => Svc.Auth.IsAdmin;
    public bool ShowBrandFilter => IsAdmin && BrandOptions.Count > 1;
    public bool ShowBrandColumn => IsAdmin;
    public bool HasRows => _source.Count > 0;

    // List area swaps together (no shimmer-over-stale). Refreshing warm keeps the list visible.
    public bool ShowTable => HasRows || IsLoading;
    /// <summary>
    /// True when people are loaded but the current search, chip or brand hides every one of them.
    /// </summary>
    public bool NoMatches => HasRows && Rows.Count == 0;
    public bool ShowSkeleton => IsLoading && !HasRows;
    public bool ShowRefreshing => IsLoading && HasRows;
    public bool HasQuery => Query.Length > 0;
    /// <summary>
    /// The All brand option does not count as a filter; only a specific brand or the no-brand
    /// option does.
    /// </summary>
    public bool AnyFilter => HasQuery || SelectedChip.Key != "all"
        || SelectedBrand?.Kind is BrandOptionKind.Brand or BrandOptionKind.NoBrand;

    public string ResultSummary => HasRows
        ? Rows.Count == _source.Count
            ? Loc.T("people-list.summary.all", _source.Count)
            : Loc.T("people-list.summary.filtered", Rows.Count, _source.Count)
        : "";

    /// <summary>
    /// A non-admin whose profile and auth brand both lack an id; the empty state then explains that
    /// instead of suggesting adding people.
    /// </summary>
    private bool DelegateWithoutBrand => !IsAdmin
        && string.IsNullOrEmpty(Svc.Auth.Profile?.BrandId) && string.IsNullOrEmpty(Svc.Auth.Brand?.Id);
    public string EmptyTitle => DelegateWithoutBrand ? Loc.T("people-list.empty.nobrand_title") : Loc.T("people-list.empty.title");
    public string EmptyBody => DelegateWithoutBrand ? Loc.T("people-list.empty.nobrand_body")
        : CanAdd ? Loc.T("people-list.empty.body_admin") : Loc.T("people-list.empty.body");

    /// Empty-state action is scoped by the active chip, not generic "Add person".
    public string? PrimaryAddKey => SelectedChip.Key switch
    {
        "staff" => "add-staff",
        "parent" => "add-parent",
        "external" => "add-external",
        "terminal" => "add-terminal",
        _ => null,
    };
    public string PrimaryAddLabel => PrimaryAddKey switch
    {
        "add-staff" => Loc.T("people-list.add.staff"),
        "add-parent" => Loc.T("people-list.add.parent"),
        "add-external" => Loc.T("people-list.add.external"),
        "add-terminal" => Loc.T("people-list.add.terminal"),
        _ => Loc.T("people-list.add.person"),
    };

    /// <summary>
    /// Whitelist for the Add command; anything else is ignored.
    /// </summary>
    public static readonly IReadOnlyList<string> AddKeys =
        new[] { "add-staff", "add-parent", "add-external", "add-terminal" };

    [RelayCommand]
    private void Add(string? key)
    {
        // Non-admins and unknown or null keys do nothing.
        if (!CanAdd || key is null || !AddKeys.Contains(key)) return;
        Svc.Nav.Open(key, null);
    }

    [RelayCommand]
    private void Open(PersonRow? row)
    {
        // With no parameter, the command opens the currently selected row.
        row ??= SelectedRow;
        if (row is null) return;
        Svc.Nav.Open("person-detail", row.Person);
    }

    /// Reset search, brand and role chip back to All.
    [RelayCommand]
    private void ClearFilters()
    {
        Query = "";
        SelectedBrand = AllBrandsOption;
        // Goes through SelectChip rather than the property so every chip's IsActive flag is
        // updated too.
        SelectChip(_chips[0]);
    }

    /// Clear only the name search box.
    [RelayCommand]
    private void ClearSearch()
    {
        Query = "";
    }

    /// If no row is selected and we have an id to restore, re-select it from the visible rows.
    public PersonRow? RestoreSelection()
    {
        // Only searches the filtered view, so a person hidden by the current filter stays
        // unselected until a filter change shows them again.
        if (SelectedRow is null && _lastSelectedId is { } id)
            SelectedRow = Rows.Cast<PersonRow>().FirstOrDefault(r => r.UserId == id);
        return SelectedRow;
    }

    protected override async Task LoadAsync()
    {
        // Read once so the decision about brand and preview requests is the same for all four
        // tasks.
        var admin = IsAdmin;
        var peopleTask = Svc.People.CallAsync<PeopleListResponse>("people.list");
        var locationsTask = Svc.People.CallAsync<PeopleListLocationsResponse>("locations.list");
        // Non-admins get an already completed empty success, so the result handling below needs no
        // admin branches.
        var brandsTask = admin ? Svc.People.CallAsync<PeopleListBrandsResponse>("brands.list")
            : Task.FromResult<ApiResult<PeopleListBrandsResponse>>(new ApiResult<PeopleListBrandsResponse>.Ok(new PeopleListBrandsResponse()));
        var previewTask = admin ? Svc.Api.GetAsync<List<PeopleListPreviewRow>>("profiles?select=user_id&is_preview_account=eq.true")
            : Task.FromResult<ApiResult<List<PeopleListPreviewRow>>>(new ApiResult<List<PeopleListPreviewRow>>.Ok(new List<PeopleListPreviewRow>()));

        // All tasks are complete after this, so the .Result reads below do not block.
        await Task.WhenAll(peopleTask, locationsTask, brandsTask, previewTask);

        if (peopleTask.Result is ApiResult<PeopleListResponse>.Ok okPeople)
        {
            // A null preview result counts as no preview ids; matching ignores case.
            var previewIds = (previewTask.Result.ValueOrDefault ?? new()).Select(p => p.UserId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // When the signed-in user is a preview account, nobody is hidden, so preview accounts
            // still see each other.
            if (Svc.Auth.UserId is { } me && previewIds.Contains(me)) previewIds.Clear();
            var snapshot = new PeopleListSnapshot
            {
                People = okPeople.Value.People.Where(p => !previewIds.Contains(p.UserId)).ToList(),
                Brands = brandsTask.Result.ValueOrDefault?.Brands ?? new List<HubBrand>(),
                Locations = locationsTask.Result.ValueOrDefault?.Locations ?? new List<PeopleListLocation>(),
            };
            // Brand/location failed but people came through → keep last-good brand/location
            // labels instead of showing names as blank "Unknown".
            if (!brandsTask.Result.IsOk || !locationsTask.Result.IsOk)
            {
                // Only failed parts are replaced from the cache; with no cached snapshot the
                // failed lists stay empty and rows get no brand or location name.
                PeopleListSnapshot? earlier = Svc.Cache.TryLoad<PeopleListSnapshot>(CacheKey);
                if (earlier is not null)
                {
                    if (!brandsTask.Result.IsOk) snapshot.Brands = earlier.Brands;
                    if (!locationsTask.Result.IsOk) snapshot.Locations = earlier.Locations;
                }
            }
            // Saved before Apply so the cache always holds this merged snapshot.
            Svc.Cache.Save(CacheKey, snapshot);
            StaleMessage = null;
            Apply(snapshot);
        }
        else
        {
            // Any non-Ok result is assumed to be the Error case.
            var err = (ApiResult<PeopleListResponse>.Error)peopleTask.Result;
            // Offline, no status, or 500 and above is transient; for example 503 falls back to the
            // cache, while 404 shows the error.
            var transient = err.Offline || err.Status is null or >= 500;
            // On 401 or 403 the cache is overwritten with an empty snapshot, so a later transient
            // failure cannot show the roster again.
            if (!transient && err.Status is 401 or 403)
                Svc.Cache.Save(CacheKey, new PeopleListSnapshot());
            if (transient)
            {
                var cached = Svc.Cache.TryLoad<PeopleListSnapshot>(CacheKey);
                // A cache with zero people is not used; that case falls through to the error path.
                if (cached?.People is { Count: > 0 })
                {
                    var saved = FormatSavedAt(Svc.Cache.SavedAt(CacheKey));
                    StaleMessage = err.Offline ? Loc.T("people-list.stale.offline", saved) : Loc.T("people-list.stale.failed", err.Message, saved);
                    Apply(cached);
                    return;
                }
            }
            // Non-transient errors, or transient ones without usable cache, show the error over an
            // empty list.
            StaleMessage = null;
            ErrorMessage = err.Message;
            Apply(new PeopleListSnapshot());
        }
    }

    private static string FormatSavedAt(DateTime? at)
    {
        // With no saved time a generic earlier label is used.
        if (at is not { } t) return Loc.T("people-list.stale.earlier");
        var when = new DateTimeOffset(t);
        // A save from the local today shows only the time; older saves show date and time.
        return Formats.ToLocal(when).Date == Formats.Today ? Formats.Time(when) : Formats.DateAndTime(when);
    }

    private void Apply(PeopleListSnapshot snap)
    {
        // Build lookup maps before touching _source.
        var brandNames = snap.Brands.Where(b => !string.IsNullOrEmpty(b.Id))
            .GroupBy(b => b.Id!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Name, StringComparer.OrdinalIgnoreCase);
        var locationNames = snap.Locations.Where(l => !string.IsNullOrEmpty(l.Id))
            .GroupBy(l => l.Id!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().DisplayName, StringComparer.OrdinalIgnoreCase);

        // Cleared only after the maps are built; people without a UserId are skipped because
        // selection is restored by that id.
        _source.Clear();
        foreach (var p in snap.People.Where(p => !string.IsNullOrEmpty(p.UserId)))
        {
            var row = new PersonRow(p,
                brandName: p.BrandId is { } bid && brandNames.TryGetValue(bid, out var bName) ? bName : null,
                locationName: p.LocationId is { } lid && locationNames.TryGetValue(lid, out var lName) ? lName : null)
            { EmailUnderName = EmailUnderName };
            _source.Add(row);
        }

        // Brand options are rebuilt before refreshing because reselecting a brand changes what
        // Passes accepts.
        RebuildBrandOptions(snap.Brands);
        // An error is not an empty state, so the empty message stays hidden when ErrorMessage is
        // set.
        IsEmpty = _source.Count == 0 && ErrorMessage is null;
        Rows.Refresh();
        RecountChips();
        // Clearing to null keeps _lastSelectedId, since OnSelectedRowChanged records only non-null
        // rows, so RestoreSelection can find the same person in the new rows.
        SelectedRow = null;
        RestoreSelection();
        OnPropertyChanged(nameof(Subtitle));
        NotifyListState();
        // Fire and forget over a copy, so later changes to _source do not affect the avatar loop.
        _ = LoadAvatarsAsync(_source.ToList());
    }

    private void RebuildBrandOptions(List<HubBrand> brands)
    {
        // The previous choice is matched back by Kind and Id, since the option objects are
        // recreated.
        var keep = SelectedBrand;
        BrandOptions.Clear();
        BrandOptions.Add(AllBrandsOption);
        if (IsAdmin)
        {
            foreach (var b in brands.Where(b => !string.IsNullOrEmpty(b.Id))
                                    .OrderBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase))
                BrandOptions.Add(new BrandOption(b.Id, b.Name, BrandOptionKind.Brand));
            // The no-brand option appears only when at least one loaded person has no brand id.
            if (_source.Any(r => string.IsNullOrEmpty(r.BrandId)))
                BrandOptions.Add(new BrandOption(null, Loc.T("people-list.brand.none"), BrandOptionKind.NoBrand));
        }
        // If the previous brand is no longer listed, the picker falls back to All.
        SelectedBrand = BrandOptions.FirstOrDefault(o => o.Kind == keep?.Kind && o.Id == keep?.Id) ?? AllBrandsOption;
        OnPropertyChanged(nameof(ShowBrandFilter));
    }

    private static async Task LoadAvatarsAsync(List<PersonRow> rows)
    {
        // Avatars load in parallel, one task per row with a URL.
        var tasks = rows.Where(r => r.AvatarUrl is not null).Select(async row =>
        {
            var bmp = await AvatarLoader.LoadAsync(row.AvatarUrl);
            // The bitmap is assigned on the UI thread because the row is bound to the view.
            if (bmp is not null) Dispatcher.UIThread.Post(() => row.Avatar = bmp);
        });
        // WhenAll rethrows one failure; avatars already posted stay, and only the exception type
        // is logged.
        try { await Task.WhenAll(tasks); }
        catch (Exception ex) { Log.Warn("people-list avatars: " + ex.GetType().Name); }
    }

    public override void OnActivated()
    {
        // Subscribed on every activation and removed in OnDeactivated, so changes are heard only
        // while the page is active.
        Svc.Events.On(AppEvents.PeopleChanged, OnPeopleChanged);
        // The first activation only subscribes; later ones also refresh to pick up changes missed
        // while inactive.
        if (!_activatedOnce) { _activatedOnce = true; return; }
        OnPeopleChanged();
    }
    public override void OnDeactivated() => Svc.Events.Off(AppEvents.PeopleChanged, OnPeopleChanged);

    private bool _activatedOnce;
    private void OnPeopleChanged()
    {
        // Skipped in design mode and while a load is already running, so events do not stack
        // refreshes.
        if (DesignMode || IsLoading) return;
        RefreshCommand.Execute(null);
    }

    private bool Passes(PersonRow r)
        => (SelectedBrand?.Matches(r) ?? true) && SelectedChip.Matches(r) && r.MatchesQuery(Query.Trim());

    private void SelectChip(RoleFilterChip chip)
    {
        // Exactly one chip stays active, compared by reference.
        foreach (var c in _chips) c.IsActive = ReferenceEquals(c, chip);
        SelectedChip = chip;
    }

    partial void OnQueryChanged(string value) => ApplyFilter();
    /// <summary>
    /// Chip counts depend on the brand, so they are recounted here but not on query or chip
    /// changes.
    /// </summary>
    partial void OnSelectedBrandChanged(BrandOption? value) { ApplyFilter(); RecountChips(); }
    partial void OnSelectedChipChanged(RoleFilterChip value)
    {
        ApplyFilter();
        OnPropertyChanged(nameof(PrimaryAddKey));
        OnPropertyChanged(nameof(PrimaryAddLabel));
    }
    partial void OnSelectedRowChanged(PersonRow? value)
    {
        // Nulls are ignored so a cleared selection can still be restored later.
        if (value is not null) _lastSelectedId = value.UserId;
    }
    partial void OnEmailUnderNameChanged(bool value)
    {
        foreach (var r in _source) r.EmailUnderName = value;
    }

    private void ApplyFilter()
    {
        Rows.Refresh();
        NotifyListState();
    }

    /// Chip counts reflect the active brand filter but not the chip itself.
    private void RecountChips()
    {
        // For example, with brand A selected, the staff chip counts only brand A staff, whatever
        // the search text.
        var scoped = _source.Where(r => SelectedBrand?.Matches(r) ?? true).ToList();
        foreach (var c in _chips)
        {
            c.Count = scoped.Count(c.Matches);
            // Counts are hidden entirely while nothing is loaded.
            c.ShowCount = _source.Count > 0;
        }
    }

    private void NotifyListState()
    {
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(ShowTable));
        OnPropertyChanged(nameof(NoMatches));
        OnPropertyChanged(nameof(ShowSkeleton));
        OnPropertyChanged(nameof(ShowRefreshing));
        OnPropertyChanged(nameof(HasQuery));
        OnPropertyChanged(nameof(AnyFilter));
        OnPropertyChanged(nameof(ResultSummary));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyBody));
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // These loading and empty flags come from the base class, so the derived visibility flags
        // are re-raised here after the base notification.
        if (e.PropertyName is nameof(IsLoading) or nameof(IsEmpty))
        {
            OnPropertyChanged(nameof(ShowSkeleton));
            OnPropertyChanged(nameof(ShowRefreshing));
            OnPropertyChanged(nameof(ShowTable));
        }
    }

    public override void ApplyDesignData()
    {
        // Design previews pick a state from an environment variable: loading, error, empty,
        // offline, nomatch, selected or default.
        var state = Environment.GetEnvironmentVariable("PEOPLE_LIST_DESIGN_STATE")?.Trim().ToLowerInvariant();
        if (state == "loading") { IsLoading = true; NotifyListState(); return; }
        if (state == "error") { ErrorMessage = Loc.T("common.load_failed"); Apply(new PeopleListSnapshot()); return; }
        if (state == "empty") { Apply(new PeopleListSnapshot()); return; }

        var admin = IsAdmin;
        var brandId = Svc.Auth.Profile?.BrandId;
        Apply(PeopleListDesignData.Build(admin, brandId));
        if (state == "offline") StaleMessage = Loc.T("people-list.stale.offline", "08:52");
        if (state == "nomatch") Query = "zz";
        // The default and selected states select the third row by SortName, if there is one.
        if (state is null or "" or "selected")
            SelectedRow = _source.OrderBy(r => r.SortName).Skip(2).FirstOrDefault();
    }
}
