/*
 * Loads children, locations and brands in parallel and turns each child into a ChildRow with
 * resolved location and brand names. Rows are shown through a filtered, sorted
 * DataGridCollectionView. The filter combines a status choice, an admin-only brand choice and
 * whitespace-split search terms. Changes to Search, Status and SelectedBrand reach the class's own
 * PropertyChanged handler, which refreshes the view and recounts the chips. Failed lists fall back
 * to cached copies. Admins delete rows after a confirm dialog and re-authentication. While the
 * page is active, realtime change notices trigger a debounced refresh.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Avalonia.Collections;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Brokers;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Children.List;

[NavFeature("children", TitleKey = "children-list.nav", Icon = "HumanChild",
    Section = NavSection.Children, Order = 10, Capability = "canManageChildren")]
public sealed partial class ChildrenListViewModel : PageViewModel
{
    /// <summary>
    /// Feature keys passed to FeatureCatalog.Find and Nav.Open when opening a record or the add
    /// form.
    /// </summary>
    public const string RecordKey = "child-record";
    public const string AddChildKey = "add-child";

    /// <summary>
    /// Replaced wholesale by Apply and mutated by Remove; Rows wraps whichever instance it was
    /// built on, so replacing this field also needs a new view from MakeView.
    /// </summary>
    private ObservableCollection<ChildRow> _source = [];
    /// <summary>
    /// Search text split into terms by OnSelfChanged; every row's Matches receives this array.
    /// </summary>
    private string[] _terms = [];
    /// <summary>
    /// Set only after a successful or cache-backed load, never on the error path, so OnActivated
    /// does not refresh a page that has not finished its first load.
    /// </summary>
    private bool _loadedOnce;
    /// <summary>
    /// Also set across batched changes in RebuildBrandOptions and ClearFilters so that several
    /// setters cause a single ApplyFilter.
    /// </summary>
    private bool _suppressFilter;      // while the filter control itself changes

    /// <summary>
    /// Rows is built over the empty source before any load so bindings always have a view to bind
    /// to, and the brand list starts with only the All entry.
    /// </summary>
    public ChildrenListViewModel()
    {
        IsAdmin = Auth.IsAdmin;
        CanAddChild = Auth.Can("canManageChildren");
        Rows = MakeView(_source, null);

        BrandOptions.Add(AllBrands);
        // Assigned through the field so no change notification runs during construction; AllBrands
        // creates a new instance on each access, so matching elsewhere is by Id, not by reference.
        _selectedBrand = AllBrands;

        PropertyChanged += OnSelfChanged;
    }

    protected override string TitleKey => "children-list.title";

    // ---- state ----
    public override string? Subtitle =>
        IsAdmin
            ? Loc.T("children-list.subtitle.admin")
            : Auth.Brand?.Name is { Length: > 0 } brand
                ? Loc.T("children-list.subtitle.brand", brand)
                : Loc.T("children-list.subtitle.delegate");

    public bool IsAdmin { get; }
    public bool CanAddChild { get; }

    [ObservableProperty] private DataGridCollectionView _rows;
    [ObservableProperty] private ChildRow? _selected;
    [ObservableProperty] private int _visibleCount;
    [ObservableProperty] private StatusFilter _status;
    [ObservableProperty] private BrandOption? _selectedBrand;
    [ObservableProperty] private int _activeCount;
    [ObservableProperty] private int _inactiveCount;
    [ObservableProperty] private int _allCount;
    [ObservableProperty] private string? _staleNote;
    [ObservableProperty] private string? _updatedText;
    [ObservableProperty] private bool _isNoBrand;

    /// <summary>Toolbar search text (also the search-empty state).</summary>
    [ObservableProperty] private string _search = "";

    public ObservableCollection<BrandOption> BrandOptions { get; } = new();

    /// <summary>
    /// Its null Id is what PassesBrandAndSearch treats as no brand restriction.
    /// </summary>
    private static BrandOption AllBrands => new(null, Loc.T("children-list.brand.all"));

    public int TotalCount => _source.Count;
    public bool IsStatusActive => Status == StatusFilter.Active;
    public bool IsStatusInactive => Status == StatusFilter.Inactive;
    public bool IsStatusAll => Status == StatusFilter.All;

    /// <summary>
    /// These display flags are computed, not observable, so Recount and OnSelfChanged raise their
    /// change notifications by hand; for example, loading with rows shows the refreshing state, and
    /// loading with no rows and no error shows the skeleton.
    /// </summary>
    public bool HasRows => _source.Count > 0;
    public bool ShowTable => HasRows && VisibleCount > 0;
    public bool ShowNoMatch => HasRows && VisibleCount == 0;
    public bool ShowSkeleton => IsLoading && !HasRows && ErrorMessage == null && !IsEmpty && !IsNoBrand;
    public bool ShowRefreshing => IsLoading && HasRows;
    public bool ShowEmpty => IsEmpty && !IsNoBrand;
    public bool ShowEmptyAdd => ShowEmpty && CanAddChild;

    public string CountText =>
        TotalCount == 0 ? Loc.T("children-list.count.none") :
        VisibleCount != TotalCount ? Loc.T("children-list.count.filtered", VisibleCount, TotalCount) :
        TotalCount == 1 ? Loc.T("children-list.count.one") :
        Loc.T("children-list.count.all", TotalCount);

    public string EmptyBody => CanAddChild ? Loc.T("children-list.empty.body")
        : Loc.T("children-list.empty.body_readonly");

    // ---- data ----
    protected override async Task LoadAsync()
    {
        // All three requests start before any await so they run concurrently; non-admins get an
        // already completed empty Ok instead of a brand request.
        var childrenTask = ChildrenListApi.Children();
        var locationsTask = ChildrenListApi.Locations();
        var brandsTask = IsAdmin ? ChildrenListApi.Brands()
            : Task.FromResult<ApiResult<List<HubBrand>>>(new ApiResult<List<HubBrand>>.Ok([]));
        // Awaiting all three first means the .Result reads below do not block.
        await Task.WhenAll(childrenTask, locationsTask, brandsTask);

        // Locations and brands fall back to the cache quietly; children are handled separately
        // because their outcome decides the stale and error text.
        var locations = Remember(locationsTask.Result, "children-list.locations");
        var brands = IsAdmin
            ? Remember(brandsTask.Result, "children-list.brands")
            : [];

        List<HubChild> children;
        switch (childrenTask.Result)
        {
            case ApiResult<List<HubChild>>.Ok ok:
                children = ok.Value;
                // A fresh list is cached for later offline use, and any stale or error text from
                // an earlier load is cleared.
                Cache.Save("children-list.children", children);
                StaleNote = null;
                ErrorMessage = null;
                UpdatedText = Loc.T("children-list.updated", Formats.Time(DateTimeOffset.Now));
                break;
            // An offline error with a cached copy shows the cached children plus a stale note;
            // offline without a cache falls through to the generic error case.
            case ApiResult<List<HubChild>>.Error { Offline: true } off
                when Cache.TryLoad<List<HubChild>>("children-list.children") is { } cached:
                children = cached;
                StaleNote = StaleText(off.Message, Cache.SavedAt("children-list.children"));
                ErrorMessage = null;
                break;
            // Any other error empties the list and shows the message, and IsEmpty and IsNoBrand
            // are forced false so the empty states do not compete with the error; the early return
            // leaves _loadedOnce unchanged.
            case ApiResult<List<HubChild>>.Error bad:
                children = [];
                StaleNote = null;
                ErrorMessage = bad.Message;
                Apply(children, locations, brands);
                IsEmpty = false;
                IsNoBrand = false;
                return;
            // A result that is neither Ok nor Error leaves the page as it was.
            default:
                return;
        }

        Apply(children, locations, brands);
        // Separates a non-admin with no brand on their profile from one whose brand simply has no
        // children yet.
        IsNoBrand = children.Count == 0 && !IsAdmin
                    && string.IsNullOrWhiteSpace(Auth.Profile?.BrandId);
        IsEmpty = children.Count == 0;
        _loadedOnce = true;
    }

    /// <summary>Keeps the freshest copy we can get, falling back to the cache, so a
    /// transient failure of one list never blanks the page.</summary>
    private static List<T> Remember<T>(ApiResult<List<T>> result, string key)
    {
        // With no fresh value and nothing cached, an empty list is returned, so callers never see
        // null.
        if (result is ApiResult<List<T>>.Ok ok)
        {
            Cache.Save(key, ok.Value);
            return ok.Value;
        }
        return Cache.TryLoad<List<T>>(key) ?? [];
    }

    private static string StaleText(string reason, DateTime? savedAt)
    {
        // The reason is trimmed and a full stop is added unless it already ends in . ! or ?, so
        // "Server unreachable" becomes "Server unreachable." while an empty reason stays empty.
        reason = reason.Trim();
        if (reason.Length > 0 && !".!?".Contains(reason[^1])) reason += ".";
        // No save time shows a dash; a save from today shows only the time; an older save uses the
        // earlier text with date and time.
        return savedAt is not { } saved
            ? Loc.T("children-list.stale", reason, "—")
            : saved.Date == DateTime.Today
                ? Loc.T("children-list.stale", reason, Formats.Time(saved))
                : Loc.T("children-list.stale.earlier", reason, Formats.DateAndTime(saved));
    }

    // ---- filtering ----
    private void Apply(List<HubChild> children, List<HubLocation> locations, List<HubBrand> brands)
    {
        // Blank ids are skipped and duplicate ids keep their first entry, so ToDictionary cannot
        // throw on repeated ids.
        var locationNames = locations
            .Where(l => !string.IsNullOrWhiteSpace(l.Id))
            .GroupBy(l => l.Id!)
            .ToDictionary(g => g.Key, g => g.First().DisplayName);
        var brandNames = brands
            .Where(b => !string.IsNullOrWhiteSpace(b.Id))
            .GroupBy(b => b.Id!)
            .ToDictionary(g => g.Key, g => g.First().Name);

        // Remembered by Id because every row is rebuilt as a new object below.
        var keepSelected = Selected?.Id;
        // Children with blank ids are dropped; a location or brand name is null when the id is
        // missing, not found, or (for brands) maps to a blank name.
        var rows = children
            .Where(c => !string.IsNullOrWhiteSpace(c.Id))
            .Select(c => new ChildRow(
                c,
                c.LocationId is { } lid && locationNames.TryGetValue(lid, out var loc) ? loc : null,
                c.BrandId is { } bid && brandNames.TryGetValue(bid, out var br) && !string.IsNullOrWhiteSpace(br) ? br : null,
                IsAdmin))
            .ToList();
        // Each row gets its own commands that capture that row.
        foreach (var row in rows) Wire(row);

        _source = new ObservableCollection<ChildRow>(rows);
        // The old view is passed in so the user's current sort order carries over to the new one.
        Rows = MakeView(_source, Rows);
        RebuildBrandOptions(rows);
        Recount();
        // Reselects the row with the same Id, or clears the selection when that child is gone.
        Selected = keepSelected is null ? null : rows.FirstOrDefault(r => r.Id == keepSelected);

        // Photo loads are started without awaiting, so the list shows before the photos arrive.
        foreach (var row in rows.Where(r => r.PhotoUrl is not null)) _ = row.LoadPhotoAsync();
    }

    private DataGridCollectionView MakeView(ObservableCollection<ChildRow> source, DataGridCollectionView? previous)
    {
        var view = new DataGridCollectionView(source) { Filter = Passes };
        // Copies any sort the user set on the previous view; otherwise sorts by name ascending.
        if (previous is { SortDescriptions.Count: > 0 })
            foreach (var d in previous.SortDescriptions) view.SortDescriptions.Add(d);
        else
            view.SortDescriptions.Add(DataGridSortDescription.FromComparer(ChildRowSort.Name,
                ListSortDirection.Ascending));
        return view;
    }

    private void Wire(ChildRow row)
    {
        row.OpenCommand = new RelayCommand(() => OpenRow(row));
        // Delete can run only for admins and not while the row is busy; DeleteRow re-raises
        // CanExecuteChanged around its request.
        row.DeleteCommand = new AsyncRelayCommand(() => DeleteRow(row),
            () => IsAdmin && !row.IsBusy);
    }

    /// <summary>The filter choices come from the loaded rows, so the dropdown never offers a
    /// brand the list does not contain. Admin only - a delegate has one brand and no filter.</summary>
    private void RebuildBrandOptions(List<ChildRow> rows)
    {
        if (!IsAdmin) return;

        // Kept by Id because the options are rebuilt as new objects.
        var keep = SelectedBrand?.Id;
        var options = new List<BrandOption> { AllBrands };
        // One option per distinct brand id among the rows, labelled with the first row's brand
        // name and the row count, then sorted by label in the current culture ignoring case.
        options.AddRange(rows.Where(r => r.HasBrandId)
            .GroupBy(r => r.BrandId!)
            .Select(g => new BrandOption(g.Key,
                Loc.T("children-list.brand.option", g.First().BrandName, g.Count())))
            .OrderBy(o => o.Label, StringComparer.CurrentCultureIgnoreCase));

        // Rows without a brand id get a trailing option using the NoBrand sentinel, labelled with
        // their count.
        var withoutBrand = rows.Count(r => !r.HasBrandId);
        if (withoutBrand > 0)
            options.Add(new BrandOption(BrandOption.NoBrand, Loc.T("children-list.brand.option",
                Loc.T("children-list.brand.none"), withoutBrand)));

        // The suppression keeps Clear, Add and the SelectedBrand setter from each refreshing; if
        // the previous brand vanished, selection falls back to All and the filter runs once.
        _suppressFilter = true;
        BrandOptions.Clear();
        foreach (var o in options) BrandOptions.Add(o);
        SelectedBrand = options.FirstOrDefault(o => o.Id == keep) ?? options[0];
        _suppressFilter = false;
        if (SelectedBrand?.Id != keep) ApplyFilter();
    }

    private bool PassesBrandAndSearch(ChildRow r)
    {
        // The NoBrand sentinel keeps only rows without a brand id; any other id keeps rows with
        // that id; the All option's null Id skips the brand check, and non-admins never filter by
        // brand.
        if (IsAdmin
            && SelectedBrand?.Id is { } brand
            && (brand == BrandOption.NoBrand ? r.HasBrandId : r.BrandId != brand))
            return false;
        return r.Matches(_terms);
    }

    /// <summary>
    /// Objects that are not ChildRow are rejected; the status check runs before the brand and
    /// search checks.
    /// </summary>
    private bool Passes(object o) => o is ChildRow r
                                     && (Status == StatusFilter.All
                                         || Status == StatusFilter.Active && r.IsActive
                                         || Status == StatusFilter.Inactive && !r.IsActive)
                                     && PassesBrandAndSearch(r);

    private void ApplyFilter()
    {
        // Refresh re-evaluates Passes over the whole source before the counts are read.
        if (_suppressFilter) return;
        Rows.Refresh();
        Recount();
    }

    /// <summary>
    /// The status chip counts ignore the status filter itself, so choosing a status
    /// never changes the numbers on them.
    /// </summary>
    private void Recount()
    {
        // The scope applies brand and search but not status; for example, 10 rows in scope with 7
        // active gives chips of 7, 3 and 10 whichever status is chosen.
        var scope = _source.Where(PassesBrandAndSearch).ToList();
        ActiveCount = scope.Count(r => r.IsActive);
        InactiveCount = scope.Count - ActiveCount;
        AllCount = scope.Count;
        // Taken from the view, which does apply the status filter, unlike the chip counts above.
        VisibleCount = Rows.Count;
        // These computed properties have no notifications of their own, so they are raised here
        // after every change to the source or the filter.
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(ShowTable));
        OnPropertyChanged(nameof(ShowNoMatch));
        OnPropertyChanged(nameof(ShowSkeleton));
        OnPropertyChanged(nameof(ShowRefreshing));
    }

    private void OnSelfChanged(object? sender, PropertyChangedEventArgs e)
    {
        // This handler is the single place where filter inputs and loading state turn into
        // refreshes and notifications for the computed display flags.
        switch (e.PropertyName)
        {
            case nameof(Search):
                // For example, "  ann  lee " becomes ["ann", "lee"]; an empty search yields no
                // terms.
                _terms = (Search ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                ApplyFilter();
                break;
            case nameof(Status):
                OnPropertyChanged(nameof(IsStatusActive));
                OnPropertyChanged(nameof(IsStatusInactive));
                OnPropertyChanged(nameof(IsStatusAll));
                ApplyFilter();
                break;
            case nameof(SelectedBrand):
                ApplyFilter();
                break;
            // Loading or error changes affect only whether the skeleton or the refreshing
            // indicator shows.
            case nameof(IsLoading) or nameof(ErrorMessage):
                OnPropertyChanged(nameof(ShowSkeleton));
                OnPropertyChanged(nameof(ShowRefreshing));
                break;
            case nameof(IsNoBrand) or nameof(IsEmpty):
                OnPropertyChanged(nameof(ShowEmpty));
                OnPropertyChanged(nameof(ShowEmptyAdd));
                OnPropertyChanged(nameof(ShowSkeleton));
                break;
            case nameof(VisibleCount):
                OnPropertyChanged(nameof(ShowTable));
                OnPropertyChanged(nameof(ShowNoMatch));
                OnPropertyChanged(nameof(CountText));
                break;
        }
    }

    // ---- toolbar / table actions ----
    [RelayCommand]
    private void SetStatus(StatusFilter status) => Status = status;

    [RelayCommand]
    private void ClearSearch() => Search = "";

    [RelayCommand]
    private void ClearFilters()
    {
        // Suppression makes the three resets below cost one refresh instead of three;
        // SelectedBrand returns to the first option, which is the All entry.
        _suppressFilter = true;
        Search = "";
        Status = StatusFilter.All;
        SelectedBrand = BrandOptions.FirstOrDefault();
        _suppressFilter = false;
        ApplyFilter();
    }

    [RelayCommand]
    private void OpenSelected()
    {
        if (Selected is { } r) OpenRow(r);
    }

    private void OpenRow(ChildRow row)
    {
        // Design mode never navigates; a missing record feature shows an info toast instead of
        // opening a page.
        if (DesignMode) return;
        if (FeatureCatalog.Find(RecordKey) is null)
        {
            Toast.Show(Loc.T("children-list.record.unavailable"), ToastKind.Info);
            return;
        }
        Nav.Open(RecordKey, row.Id);
    }

    // ---- add ----
    [RelayCommand]
    private void AddChild()
    {
        // Guarded again here because the command can run even when adding is not allowed.
        if (!CanAddChild || DesignMode) return;
        if (FeatureCatalog.Find(AddChildKey) is null)
        {
            Toast.Show(Loc.T("children-list.add.unavailable"), ToastKind.Info);
            return;
        }
        Nav.Open(AddChildKey, null);
    }

    // ---- delete (admin) ----
    [RelayCommand]
    private Task DeleteSelected() =>
        Selected is { } r && IsAdmin ? DeleteRow(r) : Task.CompletedTask;

    private async Task DeleteRow(ChildRow row)
    {
        // Repeats the checks because DeleteSelected calls this directly, not through the row's
        // command.
        if (!IsAdmin || row.IsBusy || DesignMode) return;
        // Steps run in order: confirm first, then always demand re-authentication, and only then
        // send the request; declining either step stops the delete.
        if (!await Dialogs.ConfirmAsync(
                Loc.T("children-list.delete.title", row.Name),
                Loc.T("children-list.delete.body", row.Name),
                Loc.T("children-list.delete.confirm"), Loc.T("common.cancel"), destructive: true))
            return;
        // Hard delete is the one action that needs a live proof of presence.
        if (!await Reauth.RequireAsync("children.delete",
                Loc.T("children-list.delete.reauth"), alwaysRequire: true)) return;

        // Marking the row busy disables its delete command during the request so it cannot be sent
        // twice.
        row.IsBusy = true;
        row.DeleteCommand?.NotifyCanExecuteChanged();
        var result = await ChildrenListApi.Delete(row.Id);
        row.IsBusy = false;
        row.DeleteCommand?.NotifyCanExecuteChanged();

        switch (result)
        {
            // A 404 means the child is already gone, so the row is removed with an info toast; a
            // 403 shows an error toast, any other failure a warning, and the row stays.
            case ApiResult<OkResponse>.Ok:
                Remove(row);
                Toast.Show(Loc.T("children-list.delete.done", row.Name), ToastKind.Success);
                break;
            case ApiResult<OkResponse>.Error { Status: 404 }:
                Remove(row);
                Toast.Show(Loc.T("children-list.delete.gone", row.Name), ToastKind.Info);
                break;
            case ApiResult<OkResponse>.Error e:
                Toast.Show(e.Message, e.Status == 403 ? ToastKind.Error : ToastKind.Warning);
                break;
        }
    }

    /// <summary>
    /// Clears the selection first if it points at this row.
    /// </summary>
    private void Remove(ChildRow row)
    {
        if (ReferenceEquals(Selected, row)) Selected = null;
        _source.Remove(row);
        // The cache is rewritten from the remaining rows so an offline reload does not bring the
        // deleted child back.
        Cache.Save("children-list.children", _source.Select(x => x.Child).ToList());
        // Brand counts change and a brand's option may disappear, so the options are rebuilt
        // before recounting.
        RebuildBrandOptions(_source.ToList());
        Recount();
        IsEmpty = _source.Count == 0;
    }

    // ---- lifecycle ----
    private IDisposable? _live;
    private DispatcherTimer? _liveDebounce;

    public override void OnActivated()
    {
        if (DesignMode) return;
        // Subscribes only once; on a later activation, a page that has loaded before and is not
        // loading now refreshes.
        _live ??= Realtime.Subscribe("children", OnLiveChange);
        if (_loadedOnce && !IsLoading) RefreshCommand.Execute(null);
    }

    public override void OnDeactivated()
    {
        // Setting the handle to null makes a pending debounce tick skip its refresh after the page
        // is left.
        _live?.Dispose();
        _live = null;
        _liveDebounce?.Stop();
    }

    private void OnLiveChange() =>
        Dispatcher.UIThread.Post(() =>
        {
            if (_liveDebounce is null)
            {
                // The timer is created lazily on the first notice and then reused.
                _liveDebounce = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                _liveDebounce.Tick += (_, _) =>
                {
                    _liveDebounce.Stop();
                    if (!IsLoading && _live is not null) RefreshCommand.Execute(null);
                };
            }
            // Restarting on each notice means a burst of changes yields one refresh two seconds
            // after the last one; the tick stops the timer, so it fires once per burst.
            _liveDebounce.Stop();
            _liveDebounce.Start();
        });

    // ---- design canvas ----
    public override void ApplyDesignData()
    {
        // An environment variable selects the design fixture: loading, error, empty or nobrand
        // return early; any other value gets sample data, with stale, nomatch and inactive as
        // variants on it.
        var fixture = Environment.GetEnvironmentVariable("CHILDREN_LIST_DESIGN_STATE");
        if (fixture == "loading")
        {
            IsLoading = true;
            OnPropertyChanged(nameof(ShowSkeleton));
            return;
        }
        if (fixture == "error")
        {
            ErrorMessage = Loc.T("children-list.design.offline");
            Apply([], [], []);
            return;
        }
        if (fixture is "empty" or "nobrand")
        {
            Apply([], [], []);
            IsNoBrand = fixture == "nobrand";
            IsEmpty = true;
            return;
        }

        var (children, locations, brands) = DesignChildren(IsAdmin);
        Apply(children, locations, brands);
        UpdatedText = Loc.T("children-list.updated", "10:24");
        IsEmpty = false;
        // A fixed set of row ids get design portraits, numbered in source order.
        string[] withPhoto = ["d03", "d07", "d12", "d18"];
        var pi = 0;
        foreach (var r in _source.Where(r => withPhoto.Contains(r.Id))) r.Photo = ChildPhotos.DesignPortrait(pi++);
        if (fixture == "stale")
        {
            StaleNote = Loc.T("children-list.stale", Loc.T("children-list.design.offline"), "09:14");
            UpdatedText = null;
        }
        if (fixture == "nomatch") Search = "zebedee";
        if (fixture == "inactive") Status = StatusFilter.All;
        // Posted at Background priority so the selection is set after pending higher-priority UI
        // work.
        Dispatcher.UIThread.Post(() => Selected = _source.FirstOrDefault(r => r.Id == "d07"),
            DispatcherPriority.Background);

        // Builds 24 sample children with ids from d00 to d23; for admins brands rotate over three
        // entries and index 20 has no brand; for non-admins every child uses the first brand.
        static (List<HubChild>, List<HubLocation>, List<HubBrand>) DesignChildren(bool admin)
        {
            var brands = new List<HubBrand>
            {
                new() { Id = "b1", Name = "Willow Tree Nursery" },
                new() { Id = "b2", Name = "Harbour Kids" },
                new() { Id = "b3", Name = "Maple House" },
            };
            // One location has street fields and no Name.
            var rooms = new List<HubLocation>
            {
                new() { Id = "l1", Name = "Willow Room", BrandId = "b1" },
                new() { Id = "l2", Name = "Acorn Room", BrandId = "b1" },
                new() { Id = "l3", Name = "Lighthouse Room", BrandId = "b2" },
                new() { Id = "l4", StreetNumber = "12", StreetName = "Orchard Lane", BrandId = "b3" },
                new() { Id = "l5", Name = "Garden Studio", BrandId = "b3" },
            };
            string[] names =
            [
                "Ava Thompson", "Oliver Khan", "Isla Morgan", "Noah Patel", "Freya Hughes",
                "Leo Adeyemi", "Mia Kowalski", "Arlo Bennett", "Poppy Clarke", "Theo Nwosu",
                "Ruby Fletcher", "Ezra Hussain", "Willow Grant", "Jude Okafor", "Esme Walsh",
                "Finn O'Connor", "Ivy Chambers", "Rafi Begum", "Hattie Doyle", "Kit Lawson",
                "Nell Ashworth", "Zain Malik", "Orla Pryce", "Sami Ellison",
            ];
            string[] guardianPool =
            [
                "Sam Carter", "Priya Shah", "Tom Ellis", "Grace Obi", "Daniel Reyes", "Hannah Webb",
                "Dr Amira Lee", "Chris Fox", "Laura Mensah", "Ben Harper", "Jess Moreno", "Kofi Asante",
            ];
            // (am, pm) per weekday.
            var weeks = new[]
            {
                new[] { (true, true), (true, true), (true, true), (true, true), (true, true) },
                new[] { (true, true), (true, true), (true, true), (true, false), (false, false) },
                new[] { (true, false), (false, false), (true, false), (false, false), (true, false) },
                new[] { (false, true), (false, true), (false, true), (false, true), (false, true) },
                new[] { (true, true), (false, false), (true, true), (false, false), (false, false) },
                new[] { (false, false), (false, false), (false, false), (false, false), (false, false) },
                new[] { (true, true), (true, true), (false, false), (true, true), (true, true) },
                new[] { (true, false), (true, false), (true, true), (true, true), (false, false) },
            };

            var children = new List<HubChild>();
            for (var i = 0; i < names.Length; i++)
            {
                var brandIdx = admin ? i % brands.Count : 0;
                var brandId = admin && i == 20 ? null : brands[brandIdx].Id;
                var brandRooms = rooms.Where(l => l.BrandId == brands[brandIdx].Id).ToList();
                // Indexes 9 and 17 get no location; the others rotate through their brand's rooms.
                var location = i is 9 or 17 ? null : brandRooms[i % brandRooms.Count];

                var week = weeks[i % weeks.Length];
                // Each key in ChildWeek.Keys is paired by position with one day of the cycled week
                // pattern and serialized as an object with am and pm flags.
                JsonElement? schedule = JsonSerializer.SerializeToElement(
                    ChildWeek.Keys.Select((k, d) => (k, d)).ToDictionary(x => x.k, x => new { am = week[x.d].Item1, pm = week[x.d].Item2 }));

                // Every index where i % 5 is 4 gets no guardians; the others get 1 + i % 3, and a
                // guardian is marked external when (i + g) % 7 is 6.
                var guardianCount = i % 5 == 4 ? 0 : 1 + (i % 3);
                var guardians = Enumerable.Range(0, guardianCount)
                    .Select(g => new HubGuardian
                    {
                        UserId = $"g{i}-{g}",
                        Name = guardianPool[(i * 2 + g) % guardianPool.Length],
                        Relation = (i + g) % 7 == 6 ? "external" : "parent",
                    })
                    .ToList();

                children.Add(new HubChild
                {
                    Id = $"d{i:00}",
                    DisplayName = names[i],
                    BrandId = brandId,
                    LocationId = location?.Id,
                    Status = i is 6 or 15 or 21 ? "inactive" : "active",
                    Schedule = schedule,
                    Guardians = guardians,
                });
            }

            // Non-admins see only the first brand's locations and no brand list, matching what a
            // delegate's load would return.
            var locations = admin ? rooms : rooms.Where(l => l.BrandId == "b1").ToList();
            return (children, locations, admin ? brands : []);
        }
    }
}
