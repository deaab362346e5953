using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Platform.Desktop;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Children.AboutMeEditor;

[NavFeature("about-me-editor",
    TitleKey = "about-me-editor.nav",
    Icon = "ClipboardTextOutline",
    Section = NavSection.Children,
    Order = 20,
    Capability = "canManageAboutMe")]
public sealed partial class AboutMeEditorViewModel : PageViewModel
{
    private const string CacheKey = "about-me-editor.children";

    private readonly List<AboutMeChildRow> _all = new();
    private readonly Dictionary<string, string> _locationNames = new();
    private readonly Dictionary<string, string> _brandNames = new();

    public System.Collections.ObjectModel.ObservableCollection<AboutMeChildRow> Rows { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<AboutMeBrandOption> BrandOptions { get; } = new();

    [ObservableProperty] private string _query = "";
    [ObservableProperty] private bool _needsDetailsOnly;
    [ObservableProperty] private AboutMeBrandOption? _selectedBrand;
    [ObservableProperty] private AboutMeChildRow? _selectedRow;
    [ObservableProperty] private AboutMeForm? _form;
    [ObservableProperty] private bool _isLocked;
    [ObservableProperty] private string? _staleNote;
    [ObservableProperty] private bool _flagsUnknown;
    [ObservableProperty] private bool _noBrand;

    private bool _buildingBrands;        // suppresses filtering while the brand options are rebuilt
    private bool _unlocked;              // reauth already passed once this session — don't ask again
    private bool _syncingSelection;
    private bool _asking;
    private CancellationTokenSource? _formCts;
    private DateTime _ownChangeAt;

    private IDisposable? _live;
    private IDisposable? _captureShield;
    private DispatcherTimer? _liveDebounce;

    public AboutMeEditorViewModel()
    {
        // Anything that affects the empty state / skeleton / subtitle must follow the page's run state.
        PropertyChanged += OnSelfChanged;
    }

    protected override string TitleKey => "about-me-editor.title";

    private void OnSelfChanged(object? sender, PropertyChangedEventArgs e)
    {
        // These base properties drive the skeleton, empty state and subtitle, so the layout flags
        // are re-raised with them.
        if (e.PropertyName is nameof(IsLoading) or nameof(IsEmpty) or nameof(ErrorMessage)) RaiseLayout();
    }

    public bool HasQuery => Query.Length > 0;
    public bool IsStale => StaleNote is not null;
    public bool HasChildren => _all.Count > 0;
    public bool HasRows => Rows.Count > 0;

    /// <summary>
    /// The skeleton shows only while loading with nothing to display.
    /// </summary>
    public bool ShowListSkeleton => IsLoading && _all.Count == 0 && !IsLocked;
    public bool ShowWorkspace => !IsLocked && (_all.Count > 0 || ShowListSkeleton);
    public bool ShowEmpty => IsEmpty && !IsLocked && !IsLoading;
    public bool ShowNoMatches => _all.Count > 0 && Rows.Count == 0;
    public bool ShowBrandFilter => BrandOptions.Count > 2;     // All + at least two brands
    public bool ShowNeedsFilter => !FlagsUnknown && _all.Count > 0;

    public string EmptyTitle => Loc.T(NoBrand ? "about-me-editor.empty.no_brand_title" : "about-me-editor.empty.title");
    public string EmptyBody => Loc.T(NoBrand ? "about-me-editor.empty.no_brand" : "about-me-editor.empty.body");

    // Counts are per brand, because that's what the list shows.
    private IEnumerable<AboutMeChildRow> InScope
    {
        get
        {
            var brand = SelectedBrand?.Id;
            return brand is null ? _all : _all.Where(r => r.BrandId == brand);
        }
    }

    public int ActiveCount => InScope.Count(r => r.IsActive);
    public int NeedsCount => InScope.Count(r => r.NeedsDetails);
    public string NeedsCountText => NeedsCount.ToString(CultureInfo.CurrentCulture);

    public override string? Subtitle
    {
        get
        {
            if (IsLocked || _all.Count == 0) return null;
            int active = ActiveCount;
            if (FlagsUnknown) return Loc.T(active == 1 ? "about-me-editor.subtitle.plain_one" : "about-me-editor.subtitle.plain", active);
            int needs = NeedsCount;
            if (needs == 0) return Loc.T(active == 1 ? "about-me-editor.subtitle.all_done_one" : "about-me-editor.subtitle.all_done", active);
            return Loc.T(needs == 1 ? "about-me-editor.subtitle.needs_one" : "about-me-editor.subtitle.needs", needs, active);
        }
    }

    public string NoMatchesTitle
    {
        get
        {
            // With the needs filter on and no search text, an empty list means everyone's details
            // are done.
            if (NeedsDetailsOnly && Query.Trim().Length == 0) return Loc.T("about-me-editor.list.all_done_title");
            return Query.Trim().Length > 0 ? Loc.T("about-me-editor.list.no_match", Query.Trim()) : Loc.T("about-me-editor.list.none_here");
        }
    }

    public string NoMatchesBody => NeedsDetailsOnly && Query.Trim().Length == 0
        ? Loc.T("about-me-editor.list.all_done_body")
        : Loc.T("about-me-editor.list.no_match_body");

    public string PlaceholderBody => FlagsUnknown || NeedsCount == 0
        ? Loc.T("about-me-editor.placeholder.body")
        : Loc.T(NeedsCount == 1 ? "about-me-editor.placeholder.body_needs_one" : "about-me-editor.placeholder.body_needs", NeedsCount);

    public bool HasForm => Form is not null;
    public bool ShowPlaceholder => Form is null && _all.Count > 0;
    public bool CanStartNeeding => !FlagsUnknown && NeedsCount > 0;
    /// <summary>
    /// Shown when there is more than one listed row, or with a form open among more than one child.
    /// </summary>
    public bool ShowSaveAndNext => Rows.Count > 1 || (Form is not null && _all.Count > 1);
    public bool CanOpenRecord => FeatureCatalog.Find("child-record") is not null;

    private void RaiseLayout()
    {
        OnPropertyChanged(nameof(ShowListSkeleton));
        OnPropertyChanged(nameof(ShowWorkspace));
        OnPropertyChanged(nameof(ShowEmpty));
        OnPropertyChanged(nameof(ShowPlaceholder));
        OnPropertyChanged(nameof(HasChildren));
        OnPropertyChanged(nameof(ShowNeedsFilter));
        OnPropertyChanged(nameof(Subtitle));
    }

    private void RefreshCounts()
    {
        OnPropertyChanged(nameof(ActiveCount));
        OnPropertyChanged(nameof(NeedsCount));
        OnPropertyChanged(nameof(NeedsCountText));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(PlaceholderBody));
        OnPropertyChanged(nameof(CanStartNeeding));
        OnPropertyChanged(nameof(ShowNeedsFilter));
        OnPropertyChanged(nameof(NoMatchesTitle));
        OnPropertyChanged(nameof(NoMatchesBody));
        RaiseNext();
    }

    protected override async Task LoadAsync()
    {
        if (!_unlocked)
        {
            if (!await Svc.Reauth.RequireAsync("about-me-editor", Loc.T("about-me-editor.reauth.reason"), true))
            {
                IsLocked = true;
                return;
            }

            _unlocked = true;
            IsLocked = false;
        }

        NoBrand = false;

        // Lookup tables for place names, fetched alongside the children; if either fails the rows
        // still show, just without the name.
        var locationsTask = AboutMeEditorApi.Locations();
        // Brand names are fetched only for admins, who are the only ones shown the brand column
        // and filter.
        var brandsTask = Svc.Auth.IsAdmin ? AboutMeEditorApi.Brands() : null;

        // The lookups keep running while the children are awaited.
        var result = await AboutMeEditorApi.Children();
        if (result is ApiResult<List<HubChild>>.Ok ok)
        {
            // A child with no Id has nothing to save against — drop it from the list rather than
            // show a row that opens a form we can't persist.
            var children = ok.Value.Where(c => !string.IsNullOrEmpty(c.Id)).ToList();

            // Skip the flags request when no child has an id.
            var flags = children.Count == 0
                ? new Dictionary<string, bool>()
                : await AboutMeEditorApi.CareFlags(children.Select(c => c.Id!).ToList());

            StaleNote = null;
            Build(children.Select(AboutMeChildRow.From), flags);
            SaveCache();
            // An empty list means "no brand" only for a non-admin whose profile has no brand id.
            NoBrand = children.Count == 0 && !Svc.Auth.IsAdmin && string.IsNullOrWhiteSpace(Svc.Auth.Profile?.BrandId);
            IsEmpty = children.Count == 0;
        }
        else if (_all.Count > 0 && result.IsOffline)
        {
            // The network said no — keep the list we already have, which is better than a blank page.
            StaleNote = Loc.T("about-me-editor.stale.refresh", result.ErrorMessage ?? Loc.T("common.load_failed"));
        }
        else if (result.IsOffline && Svc.Cache.TryLoad<List<AboutMeCachedChild>>(CacheKey) is { Count: > 0 } cached)
        {
            // Entries whose flag wasn't cached are left out of the map, so those rows keep their
            // own HasDetails.
            Build(cached.Select(c => new AboutMeChildRow(c.Id!, c.Name, c.Status, c.BrandId, c.LocationId)),
                cached.Where(c => c.Id is not null && c.HasDetails is not null).ToDictionary(c => c.Id!, c => c.HasDetails!.Value));
            StaleNote = Loc.T("about-me-editor.stale.cached", result.ErrorMessage ?? Loc.T("common.load_failed"), Svc.Cache.SavedAt(CacheKey) is { } at ? Formats.DateAndTime(at) : "");
        }
        else
        {
            ErrorMessage = result.ErrorMessage ?? Loc.T("common.load_failed");
        }

        // The lookup fetches were parallel with children; a failure here just means a shorter place name.
        if (await locationsTask is ApiResult<List<HubLocation>>.Ok locs)
            foreach (var l in locs.Value.Where(l => !string.IsNullOrEmpty(l.Id))) _locationNames[l.Id] = l.DisplayName;
        if (brandsTask is not null && await brandsTask is ApiResult<List<HubBrand>>.Ok brs)
            foreach (var b in brs.Value.Where(b => !string.IsNullOrEmpty(b.Id))) _brandNames[b.Id] = b.Name;

        // Build ran before the lookup names arrived, so places are resolved again now.
        ApplyPlaces();
        BuildBrandOptions();

        // Reload the open form unless it has unsaved edits or a save is in flight.
        if (Form is { IsDirty: false, IsSaving: false } form)
        {
            if (form.IsLoaded) await form.ReloadQuietlyAsync();
            else await form.LoadAsync();
            RefreshCounts();
        }
    }

    private void Build(IEnumerable<AboutMeChildRow> fresh, Dictionary<string, bool>? flags)
    {
        // Keep the row already bound to the open form, so its status-dot and subtitle update when the
        // form edits it. Otherwise a refresh would orphan the open row from the card that shows it.
        var current = _all.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First());
        _all.Clear();

        foreach (var row in fresh)
        {
            // Reuse order is: the open form's row, then the previous row for this id, then the
            // fresh row. An old row is kept only while name, active state, brand and location all
            // match. If any of them changed, the fresh row takes its place in the list, and an
            // open form stays bound to its old row.
            var reused = Form?.Row is { } open && open.Id == row.Id && Same(open, row)
                ? open
                : current.TryGetValue(row.Id, out var prev) && Same(prev, row) ? prev : row;

            // Flags update only ids present in the map. An id the flags call didn't answer keeps
            // its current HasDetails, which is the prior value for a reused row.
            if (flags is not null) reused.HasDetails = flags.TryGetValue(reused.Id, out var has) ? has : reused.HasDetails;
            // The open row takes its unsaved mark from the live form. Every other row takes it
            // from a stored draft.
            reused.HasUnsaved = ReferenceEquals(reused, Form?.Row) ? Form!.IsDirty : AboutMeDrafts.Has(reused.Id);
            _all.Add(reused);
        }

        // Every request failing is not "nobody needs details" — say so once instead of inventing counts.
        FlagsUnknown = _all.Count > 0 && _all.All(r => r.HasDetails is null);

        _all.Sort(Compare);
        ApplyPlaces();
        ApplyFilter();
        RefreshCounts();
        RaiseLayout();
    }

    private static bool Same(AboutMeChildRow a, AboutMeChildRow b)
        => a.Name == b.Name && a.IsActive == b.IsActive && a.BrandId == b.BrandId && a.LocationId == b.LocationId;

    // Active children first — that's where "you need to fill this in" belongs — then by name.
    private static int Compare(AboutMeChildRow a, AboutMeChildRow b)
    {
        // The arguments are reversed so that true (active) sorts before false.
        int byActive = b.IsActive.CompareTo(a.IsActive);
        return byActive != 0 ? byActive : string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
    }

    // Each row shows where the child is: the location name, plus the brand for an admin.
    // Names resolve from the lookup tables.
    private void ApplyPlaces()
    {
        // The brand part is added only for admins, and only once brand names loaded.
        bool brandColumn = Svc.Auth.IsAdmin && _brandNames.Count > 0;

        foreach (var r in _all)
        {
            string? location = r.LocationId is not null && _locationNames.TryGetValue(r.LocationId, out var l) ? l : null;
            string? brand = brandColumn && r.BrandId is not null && _brandNames.TryGetValue(r.BrandId, out var b) ? b : null;
            // Both names are joined. Otherwise whichever one resolved is used, or null.
            r.Place = location is not null && brand is not null ? Loc.T("about-me-editor.row.place", location, brand)
                : location ?? brand;
        }
    }

    // Only an admin who sees more than one brand gets a filter, led by "All".
    private void BuildBrandOptions()
    {
        var keep = SelectedBrand?.Id;
        var seen = _all.Where(r => r.BrandId is not null).Select(r => r.BrandId!).Distinct()
            .Where(_brandNames.ContainsKey).Select(id => new AboutMeBrandOption(id, _brandNames[id]))
            .OrderBy(o => o.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

        BrandOptions.Clear();

        if (Svc.Auth.IsAdmin && seen.Count > 1)
        {
            BrandOptions.Add(new AboutMeBrandOption(null, Loc.T("about-me-editor.brand.all")));
            foreach (var b in seen) BrandOptions.Add(b);
        }

        // OnSelectedBrandChanged returns early while this is set. The filter and counts are then
        // applied once below.
        _buildingBrands = true;   // don't re-filter while we're still assembling them
        try
        {
            // Keep the previous brand if it is still offered. Otherwise fall back to "All", or to
            // null when there are no options, which means InScope covers every child.
            SelectedBrand = BrandOptions.FirstOrDefault(o => o.Id == keep) ?? BrandOptions.FirstOrDefault();
        }
        finally
        {
            _buildingBrands = false;
        }

        OnPropertyChanged(nameof(ShowBrandFilter));
        ApplyFilter();
        RefreshCounts();
    }

    private void SaveCache()
    {
        Svc.Cache.Save(CacheKey, _all.Select(r => new AboutMeCachedChild
        {
            Id = r.Id,
            Name = r.Name,
            Status = r.IsActive ? "active" : "inactive",
            BrandId = r.BrandId,
            LocationId = r.LocationId,
            HasDetails = r.HasDetails,
        }).ToList());
    }

    private void ApplyFilter()
    {
        string q = Query.Trim();
        IEnumerable<AboutMeChildRow> match = InScope;

        if (NeedsDetailsOnly && !FlagsUnknown)
            match = match.Where(r => r.NeedsDetails || ReferenceEquals(Form?.Row, r));

        if (q.Length > 0) match = match.Where(r => r.Matches(q));

        // Rows.Clear resets the grid selection. This flag stops OnSelectedRowChanged from treating
        // that reset as a click and starting a switch.
        _syncingSelection = true;
        try
        {
            Rows.Clear();
            foreach (var r in match) Rows.Add(r);
            SelectedRow = Form is null ? null : Rows.FirstOrDefault(r => r.Id == Form.ChildId);
        }
        finally
        {
            _syncingSelection = false;
        }

        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(ShowNoMatches));
        OnPropertyChanged(nameof(NoMatchesTitle));
        OnPropertyChanged(nameof(NoMatchesBody));
        OnPropertyChanged(nameof(ShowSaveAndNext));
        RaiseNext();
    }

    [RelayCommand]
    private void ClearSearch() => Query = "";

    [RelayCommand]
    private void ShowEveryone()
    {
        NeedsDetailsOnly = false;
        Query = "";
    }

    // Jump to the first child that still needs details, clearing the search if it hides them.
    [RelayCommand]
    private void StartNeeding()
    {
        // Prefer a needing row that is already listed. Otherwise take one hidden by the search,
        // then clear the search so it appears.
        var first = Rows.FirstOrDefault(r => r.NeedsDetails) ?? InScope.FirstOrDefault(r => r.NeedsDetails);
        if (first is null) return;

        if (!Rows.Contains(first)) Query = "";
        SelectedRow = Rows.FirstOrDefault(r => r.Id == first.Id);
    }

    private void OnFormPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(AboutMeForm.IsDirty) or nameof(AboutMeForm.CanSave) or nameof(AboutMeForm.IsLoaded) or nameof(AboutMeForm.IsSaving)) RaiseNext();
        if (e.PropertyName == nameof(AboutMeForm.IsLoaded)) RefreshCounts();
    }

    private void RaiseNext()
    {
        OnPropertyChanged(nameof(NextLabel));
        OnPropertyChanged(nameof(CanNext));
    }

    // Posted, so the grid and the form have both settled before the form's id is read back.
    private void SyncSelection() => Dispatcher.UIThread.Post(() =>
    {
        var want = Form is null ? null : Rows.FirstOrDefault(r => r.Id == Form.ChildId);
        // Skip the assignment when the selection already matches, so no change is raised.
        if (ReferenceEquals(SelectedRow, want)) return;
        _syncingSelection = true;
        try { SelectedRow = want; }
        finally { _syncingSelection = false; }
    });

    // -- switching a child ---------------------------------------------------

    // There is only one form for one child — allow one message for the whole switch, or a fast
    // click stacked the same dialog twice.
    private async Task SwitchToAsync(AboutMeChildRow target)
    {
        if (Form is { } f && (f.IsDirty || f.IsSaving))
        {
            // Never discard silently, and never while a save is still in flight.
            SyncSelection();
            // SyncSelection has already put the grid back on the open child, so returning here
            // just leaves the click undone.
            if (f.IsSaving || _asking) return;

            _asking = true;
            bool go;
            try
            {
                go = await Svc.Dialogs.ConfirmAsync(
                    Loc.T("about-me-editor.discard.title", f.FirstName),
                    Loc.T("about-me-editor.discard.body", f.FirstName),
                    Loc.T("about-me-editor.discard.confirm"),
                    Loc.T("about-me-editor.discard.keep"),
                    true);
            }
            finally
            {
                _asking = false;
            }

            // They may have clicked elsewhere and dismissed the dialog, or the form may have been
            // replaced while it was open.
            if (go && ReferenceEquals(Form, f)) f.Discard();
            else return;
        }

        Open(target);
    }

    private void Open(AboutMeChildRow row)
    {
        if (Form is { } prev)
        {
            // Unhook the previous form the instant we move on, so its events no longer touch the page.
            prev.DirtyChanged -= OnFormDirtyChanged;
            prev.Saved -= OnFormSaved;
            prev.PropertyChanged -= OnFormPropertyChanged;
            // By now the previous form was clean, discarded or saved, so its row loses the unsaved
            // mark.
            prev.Row.HasUnsaved = false;
        }

        // Cancels the previous form's pending load before starting the next.
        _formCts?.Cancel();
        _formCts = new CancellationTokenSource();

        var form = new AboutMeForm(row);
        form.DirtyChanged += OnFormDirtyChanged;
        form.Saved += OnFormSaved;
        form.PropertyChanged += OnFormPropertyChanged;
        Form = form;
        SyncSelection();

        if (!DesignMode) _ = form.LoadAsync(_formCts.Token);
    }

    private void OnFormDirtyChanged(AboutMeForm form) => form.Row.HasUnsaved = form.IsDirty;

    private void OnFormSaved(AboutMeForm form, AboutMeValues values)
    {
        form.Row.HasUnsaved = false;
        RefreshCounts();
        SaveCache();
        Svc.Toast?.Show(Loc.T("about-me-editor.saved_toast", form.FirstName), ToastKind.Success);
        _ownChangeAt = DateTime.UtcNow;
        Svc.Events.Raise(AppEvents.ChildrenChanged);
    }

    // -- save & next ---------------------------------------------------------

    public string NextLabel => Loc.T(Form?.IsDirty == true ? "about-me-editor.action.save_next" : "about-me-editor.action.next");

    /// <summary>
    /// Next needs a loaded form that isn't saving. It must be clean or saveable, and it must have a
    /// row to go to.
    /// </summary>
    public bool CanNext => Form is { IsLoaded: true, IsSaving: false } f && (!f.IsDirty || f.CanSave) && NextAfter(f.ChildId) is not null;

    // Fill in a child and move on without going back to the list. In the list we stay within
    // "needs details" so the work never thins out under the cursor.
    [RelayCommand]
    private async Task SaveAndNext()
    {
        if (Form is not { } f || !CanNext) return;
        // Next is picked before saving, because the save can change NeedsDetails and counts while
        // the current row is still in place.
        var next = NextAfter(f.ChildId);

        if (f.IsDirty && !await f.SaveAsync()) return;     // stay if it didn't save
        // The form may have been replaced while the save ran. Don't jump away from whatever is
        // open now.
        if (next is null || !ReferenceEquals(Form, f)) return;

        Open(next);
        // Under the needs filter, the saved row was listed only because it was open. Re-filtering
        // drops it now that another row is open.
        if (NeedsDetailsOnly) ApplyFilter();
    }

    /// <summary>
    /// Example: with rows A, B, C, D, current B, and only A and D needing details, this gives D. If
    /// only A needs details, it gives A. If none do, it gives C. If B is last and none need
    /// details, it gives null. An unknown id (-1) searches every row as "after".
    /// </summary>
    private AboutMeChildRow? NextAfter(string childId)
    {
        var rows = Rows.ToList();
        int i = rows.FindIndex(r => r.Id == childId);
        var after = rows.Skip(i + 1).ToList();
        var before = i < 0 ? new List<AboutMeChildRow>() : rows.Take(i).ToList();

        return after.FirstOrDefault(r => r.NeedsDetails)
            ?? before.FirstOrDefault(r => r.NeedsDetails)
            ?? after.FirstOrDefault();
    }

    [RelayCommand]
    private void OpenRecord()
    {
        if (Form is { } f && CanOpenRecord) Svc.Nav.Open("child-record", f.ChildId);
    }

    // -- activation ----------------------------------------------------------

    // Listens for changes made elsewhere in the app and for pushes from the server.
    public override void OnActivated()
    {
        // This page is hidden from screen capture while it is shown.
        if (!DesignMode && _captureShield is null) _captureShield = CaptureProtection.Request();

        // The open form still holds its edits, so a draft stored for it on deactivation is
        // dropped.
        AboutMeDrafts.Prune();
        if (Form is { } f) AboutMeDrafts.Forget(f.ChildId);

        if (DesignMode) return;

        Svc.Events.On(AppEvents.ChildrenChanged, OnChildrenChanged);
        // Drop any earlier subscription so activating twice doesn't double the pushes.
        _live?.Dispose();
        // Pushes are posted to the UI thread before they touch the page.
        _live = Svc.Realtime.Subscribe("children", () => Dispatcher.UIThread.Post(OnChildrenChanged));
    }

    public override void OnDeactivated()
    {
        _captureShield?.Dispose();
        _captureShield = null;

        // Keep a half-finished draft across the page losing focus.
        if (Form is { IsDirty: true } f && f.Original is { } before) AboutMeDrafts.Put(f.ChildId, before, f.Current);

        Svc.Events.Off(AppEvents.ChildrenChanged, OnChildrenChanged);
        _live?.Dispose();
        _live = null;
        _liveDebounce?.Stop();
    }

    private void OnChildrenChanged()
    {
        // Our own save triggers the event; refreshing then would wipe the "saved" state we just set.
        if (DateTime.UtcNow - _ownChangeAt < TimeSpan.FromSeconds(3)) return;

        // Each change restarts a 2-second timer, so a burst of changes causes one refresh.
        // Removing the handler before adding it keeps exactly one Tick handler.
        _liveDebounce ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _liveDebounce.Tick -= OnDebounceTick;
        _liveDebounce.Tick += OnDebounceTick;
        _liveDebounce.Stop();
        _liveDebounce.Start();
    }

    private void OnDebounceTick(object? sender, EventArgs e)
    {
        _liveDebounce!.Stop();
        // Skip the refresh if a load is already running or the page is locked. The next change
        // will schedule another.
        if (!IsLoading && !IsLocked) RefreshCommand.Execute(null);
    }

    // -- property reactions --------------------------------------------------

    partial void OnQueryChanged(string value)
    {
        OnPropertyChanged(nameof(HasQuery));
        ApplyFilter();
    }

    partial void OnNeedsDetailsOnlyChanged(bool value) => ApplyFilter();

    partial void OnSelectedBrandChanged(AboutMeBrandOption? value)
    {
        if (_buildingBrands) return;
        ApplyFilter();
        RefreshCounts();
    }

    partial void OnSelectedRowChanged(AboutMeChildRow? value)
    {
        // Ignore selection set by code, and a cleared selection.
        if (_syncingSelection || value is null) return;
        // Reselecting the open child doesn't reopen it.
        if (Form?.ChildId == value.Id) return;
        _ = SwitchToAsync(value);
    }

    partial void OnFormChanged(AboutMeForm? value)
    {
        OnPropertyChanged(nameof(HasForm));
        OnPropertyChanged(nameof(ShowPlaceholder));
        OnPropertyChanged(nameof(ShowSaveAndNext));
        RaiseNext();
    }

    partial void OnIsLockedChanged(bool value) => RaiseLayout();

    partial void OnStaleNoteChanged(string? value) => OnPropertyChanged(nameof(IsStale));

    partial void OnFlagsUnknownChanged(bool value) => RefreshCounts();

    partial void OnNoBrandChanged(bool value)
    {
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyBody));
    }

    public override void ApplyDesignData() => AboutMeEditorDesign.Apply(this);

    // -- design-time / test surface ------------------------------------------

    internal void DesignLoad(IEnumerable<AboutMeChildRow> rows, Dictionary<string, bool>? flags, Dictionary<string, string> locations, Dictionary<string, string> brands)
    {
        // The design and test path skips re-authentication.
        _unlocked = true;
        foreach (var (id, name) in locations) _locationNames[id] = name;
        foreach (var (id, name) in brands) _brandNames[id] = name;
        Build(rows, flags);
        BuildBrandOptions();
    }

    internal AboutMeForm DesignOpen(string childId)
    {
        var row = _all.First(r => r.Id == childId);
        Open(row);
        // Selection is set directly here, because SyncSelection posts and would not have run
        // before the form is returned.
        _syncingSelection = true;
        try { SelectedRow = Rows.FirstOrDefault(r => r.Id == childId); }
        finally { _syncingSelection = false; }
        return Form!;
    }
}
