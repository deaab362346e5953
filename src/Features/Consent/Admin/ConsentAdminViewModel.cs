/*
 * Drives the admin page that lists consent forms beside a detail pane of the selected form's
 * responses. A load fetches the list, and the brand map when it is empty, at the same time. If the
 * fetch fails and nothing is shown yet, the last saved list appears with a stale note. SetForms
 * sorts the full list and recomputes the counts, then ApplyFilter rebuilds the visible rows and
 * keeps or picks a selection. Each selected form gets one ConsentFormDetail per id, cached and
 * loaded with ChildNamesAsync as its name lookup. Realtime recipient changes, closes and creates
 * all end in a quiet reload of the list, and NotifyLayout re-raises every layout flag derived from
 * width, selection, emptiness and loading.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Realtime;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Consent.Admin;

/// <summary>Hub admin: consent forms — list (left) and a master-detail response view (right rail).</summary>
[NavFeature("consent-admin", TitleKey = "consent-admin.nav",
    Icon = "FileDocumentEditOutline", Section = NavSection.Communication, Order = 31,
    Capability = "isAdmin")]
public sealed partial class ConsentAdminViewModel : PageViewModel
{
    /// <summary>Below this width the page switches from the two-column rail to one master-detail pane.</summary>
    public const double NarrowBreakpoint = 860;
    /// <summary>
    /// The last successful list is saved under this key, and a failed first load reads it back.
    /// </summary>
    const string CacheKey = "consent-admin.forms";

    protected override string? TitleKey => "consent-admin.title";

    public ObservableCollection<ConsentFormRow> Forms { get; } = new();

    /// <summary>
    /// Full sorted server list; Forms is only the filtered projection of it, rebuilt by
    /// ApplyFilter.
    /// </summary>
    List<ConsentForm> _forms = [];
    /// <summary>
    /// Brand id to name; fetched only while the map is empty, so one success lasts the life of the
    /// view model.
    /// </summary>
    Dictionary<string, string> _brandNames = new();
    /// <summary>
    /// Child id to name, with the time of the last fetch attempt used to throttle refetches to one
    /// a minute.
    /// </summary>
    Dictionary<string, string>? _childNames;
    DateTime _childNamesAt = DateTime.MinValue;
    /// <summary>
    /// One detail per form id, never evicted, so reselecting a form reuses its already loaded
    /// responses.
    /// </summary>
    readonly Dictionary<string, ConsentFormDetail> _details = new();
    IDisposable? _live;
    DispatcherTimer? _liveDebounce;
    /// <summary>
    /// Form id that the next ApplyFilter selects in place of the current one; read once and cleared
    /// there.
    /// </summary>
    string? _selectAfterLoad;
    /// <summary>
    /// True while code, not the user, changes SelectedForm, so the change handler ignores transient
    /// nulls and leaves _autoSelected alone.
    /// </summary>
    bool _rebuilding;
    /// <summary>
    /// Marks a selection made by code; only such a selection is dropped when the page narrows.
    /// </summary>
    bool _autoSelected;

    [ObservableProperty] string _search = "";
    [ObservableProperty] ConsentListFilter _filter = ConsentListFilter.All;
    [ObservableProperty] ConsentFormRow? _selectedForm;
    [ObservableProperty] ConsentFormDetail? _detail;
    [ObservableProperty] string? _staleNote;
    [ObservableProperty] bool _isNarrow;
    /// <summary>False until the first list response resolves — keeps the empty pane out of the initial flash.</summary>
    [ObservableProperty] bool _hasLoaded;
    string? _subtitle;

    public override string? Subtitle => _subtitle;
    public bool IsAdmin => Auth.IsAdmin;

    /// <summary>
    /// Narrow with a form selected hides the list and shows the detail alone; wide shows both
    /// whenever the page isn't empty.
    /// </summary>
    public bool ShowList => !IsEmpty && (!IsNarrow || SelectedForm == null);
    public bool ShowDetail => !IsEmpty && SelectedForm != null;
    public bool ShowDetailPlaceholder => !IsEmpty && !IsNarrow && SelectedForm == null && HasLoaded;
    public bool ShowBackToList => IsNarrow && SelectedForm != null;
    /// <summary>
    /// Wide gives the list a fixed 340; narrow gives it 0 when a form is open, or the whole width
    /// when none is.
    /// </summary>
    public GridLength ListColumn => !IsNarrow ? new(340)
        : SelectedForm != null ? new(0) : GridLength.Star;
    public GridLength GapColumn => IsNarrow ? new(0) : new(24);
    public GridLength DetailColumn => IsNarrow && SelectedForm == null ? new(0) : GridLength.Star;
    /// <summary>
    /// Only the very first load shows skeletons; a reload over an existing list keeps the rows on
    /// screen.
    /// </summary>
    public bool ShowSkeleton => IsLoading && _forms.Count == 0;
    public bool ShowDetailSkeleton => ShowSkeleton && !IsNarrow;
    /// <summary>The search box belongs to a real, non-empty list.</summary>
    public bool ShowListTools => ShowList && !ShowSkeleton;
    /// <summary>Distinct from the empty list: forms exist, the current search/filter hides them all.</summary>
    public bool ShowNoMatches => HasLoaded && _forms.Count > 0 && Forms.Count == 0;

    partial void OnSearchChanged(string value) => ApplyFilter();
    /// <summary>
    /// The three filter booleans drive the toggle buttons, so they must be raised along with the
    /// rebuilt list.
    /// </summary>
    partial void OnFilterChanged(ConsentListFilter value)
    {
        ApplyFilter();
        OnPropertyChanged(nameof(FilterAll));
        OnPropertyChanged(nameof(FilterOpen));
        OnPropertyChanged(nameof(FilterClosed));
    }

    partial void OnSelectedFormChanged(ConsentFormRow? value)
    {
        // Skip the transient null that list rebuilding causes, so the pane doesn't flicker.
        if (_rebuilding && value == null) return;
        // A user choice clears the auto flag, so narrowing keeps this form open instead of
        // returning to the list.
        if (!_rebuilding) _autoSelected = false;
        NotifyLayout();
        if (value == null) { Detail = null; return; }
        // ApplyFilter creates new row objects on every rebuild, so the cached detail is pointed at
        // the current row.
        if (_details.TryGetValue(value.Id, out var cached))
        {
            cached.Row = value;
            Detail = cached;
            // A stale cached detail shows at once and reloads in the background; nothing awaits
            // the load.
            if (!DesignMode && cached.IsStale) _ = cached.LoadAsync(ChildNamesAsync);
            return;
        }
        // The detail reports a close through OnFormClosedAsync, which updates this list.
        Detail = _details[value.Id] = new ConsentFormDetail(value, OnFormClosedAsync);
        if (!DesignMode) _ = Detail.LoadAsync(ChildNamesAsync);
    }

    partial void OnIsNarrowChanged(bool value)
    {
        // Narrowing drops only an automatic selection; widening with nothing selected picks the
        // first visible row.
        if (value && _autoSelected) SelectedForm = null;
        else if (!value && SelectedForm == null && Forms.Count > 0) AutoSelect(Forms[0]);
        NotifyLayout();
    }

    /// <summary>
    /// Sets the selection as a rebuild so the auto flag survives, then restores the caller's
    /// rebuild state. A null row is ignored by the change handler during a rebuild, so the detail
    /// is cleared here instead.
    /// </summary>
    void AutoSelect(ConsentFormRow? row)
    {
        var was = _rebuilding;
        _rebuilding = true;
        SelectedForm = row;
        _rebuilding = was;
        _autoSelected = row != null;
        if (row == null) { Detail = null; NotifyLayout(); }
    }

    public ConsentAdminViewModel()
    {
        // IsEmpty and IsLoading belong to the base page, so their changes are heard here to
        // refresh the layout flags.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(IsEmpty) or nameof(IsLoading)) NotifyLayout();
        };
    }

    void NotifyLayout()
    {
        // Every derived layout flag is raised together, because most depend on several of the same
        // inputs.
        foreach (var p in new[] { nameof(ShowList), nameof(ShowDetail), nameof(ShowDetailPlaceholder), nameof(ShowBackToList),
            nameof(ListColumn), nameof(GapColumn), nameof(DetailColumn), nameof(ShowSkeleton), nameof(ShowNoMatches),
            nameof(ShowDetailSkeleton), nameof(ShowListTools) })
            OnPropertyChanged(p);
    }

    public bool FilterAll => Filter == ConsentListFilter.All;
    public bool FilterOpen => Filter == ConsentListFilter.Open;
    public bool FilterClosed => Filter == ConsentListFilter.Closed;
    /// <summary>
    /// The counts come from the full list, not the filtered rows, so they stay the same while
    /// searching.
    /// </summary>
    public string FilterAllText => Loc.T("consent-admin.filter.all", _forms.Count);
    public string FilterOpenText => Loc.T("consent-admin.filter.open", _forms.Count(f => !f.IsClosed));
    public string FilterClosedText => Loc.T("consent-admin.filter.closed", _forms.Count(f => f.IsClosed));

    [RelayCommand]
    void SetFilter(string? key) => Filter = Enum.TryParse<ConsentListFilter>(key, true, out var f)
        ? f : ConsentListFilter.All;

    [RelayCommand]
    void BackToList() => SelectedForm = null;

    [RelayCommand]
    void ClearSearch() { Search = ""; Filter = ConsentListFilter.All; }

    [RelayCommand]
    Task RetryDetail() => Detail == null || DesignMode ? Task.CompletedTask : Detail.LoadAsync(ChildNamesAsync);

    [RelayCommand]
    void NewForm()
    {
        // Creation is refused for non-admins even if the command is reached; the new page reports
        // back through OnFormCreated.
        if (!IsAdmin) return;
        Nav.Push(new ConsentAdminNewViewModel(OnFormCreated));
    }

    public void OnViewAttached()
    {
        // A second attach doesn't subscribe again while a subscription is held.
        if (DesignMode || _live != null) return;
        // Responses change on phones, not through this hub — hear recipient changes so an open form and
        // its counts stay current. The single stored subscription survives the view being re-created.
        _live = Realtime.Subscribe("consent_form_recipients", OnLiveChange);
    }

    public void OnViewDetached()
    {
        // The debounce timer is only stopped, not discarded, so the next attach reuses it.
        _live?.Dispose();
        _live = null;
        _liveDebounce?.Stop();
    }

    protected override async Task LoadAsync()
    {
        var openBefore = Detail;  // an unchanged open form keeps its reading position across a reload below
        // Both at once: the brand map is a side lookup, so it must not hold the list behind it.
        var listTask = ConsentAdminApi.ListAsync();
        // A null task means the brand map is already filled and no brand request is sent.
        var brandsTask = _brandNames.Count == 0 ? ConsentAdminApi.BrandsAsync() : null;
        var result = await listTask;
        // A failed brand fetch must not turn a working list into an error screen — it is best-effort.
        if (brandsTask != null && await brandsTask is ApiResult<ConsentBrandsResponse>.Ok brands)
            _brandNames = brands.Value.Brands.Where(b => !string.IsNullOrEmpty(b.Id))
                .GroupBy(b => b.Id!).ToDictionary(g => g.Key, g => g.First().Name);
        if (result is ApiResult<ConsentListResponse>.Ok ok)
        {
            // A fresh list clears any stale note and becomes the new cached copy.
            StaleNote = null;
            Cache.Save(CacheKey, ok.Value.Forms);
            SetForms(ok.Value.Forms);
        }
        else if (_forms.Count == 0 && Cache.TryLoad<List<ConsentForm>>(CacheKey) is { Count: > 0 } cached)
        {
            // A hub admin is often on a phone keeping an eye on signatures — the last saved list with a
            // clear time stamp beats an empty screen and a retry button.
            SetForms(cached);
            StaleNote = Cache.SavedAt(CacheKey) is { } savedAt
                ? Loc.T("consent-admin.stale", savedAt.ToString("HH:mm"))
                : Loc.T("consent-admin.stale_unknown");
        }
        else if (_forms.Count == 0 || StaleNote == null) ErrorMessage = result.ErrorMessage;

        // The list reloads above, but an open form's responses are cached on first open and wouldn't —
        // reload them too. Skipped when the list itself failed so a connection error isn't answered
        // with a second round of requests.
        if (Detail == openBefore && Detail != null && ErrorMessage == null)
            await Detail.LoadAsync(ChildNamesAsync);
    }

    void SetForms(List<ConsentForm> forms)
    {
        // False sorts before true, so open forms come first, each group newest first; an
        // unreadable date sorts last in its group.
        _forms = forms.OrderBy(f => f.IsClosed)
            .ThenByDescending(f => ConsentFormat.Instant(f.CreatedAt) ?? DateTimeOffset.MinValue).ToList();
        HasLoaded = true;
        IsEmpty = _forms.Count == 0;
        var open = _forms.Count(f => !f.IsClosed);
        // Sums the waiting count over open forms only; a form without counts adds 0.
        var awaiting = _forms.Where(f => !f.IsClosed).Sum(f => f.Counts?.Waiting ?? 0);
        _subtitle = _forms.Count == 0
            ? Loc.T("consent-admin.subtitle_empty")
            : Loc.T("consent-admin.subtitle", open, awaiting);
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(FilterAllText));
        OnPropertyChanged(nameof(FilterOpenText));
        OnPropertyChanged(nameof(FilterClosedText));
        ApplyFilter();
    }

    void ApplyFilter()
    {
        var keep = _selectAfterLoad ?? SelectedForm?.Id;  // wide rail starts on the first form; narrow starts on the list
        _selectAfterLoad = null;
        // The trimmed query matches title or body, ignoring case in the current culture; an empty
        // query keeps every form that passes the filter.
        var q = Search.Trim();
        _rebuilding = true;
        Forms.Clear();
        foreach (var f in _forms)
        {
            if (Filter == ConsentListFilter.Open && f.IsClosed) continue;
            if (Filter == ConsentListFilter.Closed && !f.IsClosed) continue;
            if (q.Length > 0 && !(f.Title ?? "").Contains(q, StringComparison.CurrentCultureIgnoreCase)
                && !(f.Body ?? "").Contains(q, StringComparison.CurrentCultureIgnoreCase)) continue;
            // A brand id with no known name shows no brand rather than the raw id.
            Forms.Add(new ConsentFormRow(f, f.BrandId != null && _brandNames.TryGetValue(f.BrandId, out var bn) ? bn : null));
        }
        // The previous form stays selected if still visible; otherwise wide picks the first row
        // and narrow selects nothing. Example: switching to Closed while an open form is selected
        // selects the first closed form.
        var kept = keep == null ? null : Forms.FirstOrDefault(x => x.Id == keep);
        if (kept != null) { _rebuilding = true; SelectedForm = kept; }
        else AutoSelect(!IsNarrow ? Forms.FirstOrDefault() : null);
        // Cleared only after the selection is settled, so the change handler sees the whole
        // rebuild as one.
        _rebuilding = false;
        NotifyLayout();
    }

    async Task<IReadOnlyDictionary<string, string>> ChildNamesAsync(IReadOnlyCollection<string> ids)
    {
        // Refetches when the map is missing or lacks any requested id, but at most once a minute.
        // The time is stamped before the request, so a failed fetch is throttled too.
        if ((_childNames == null || ids.Any(id => !_childNames.ContainsKey(id)))
            && DateTime.UtcNow - _childNamesAt > TimeSpan.FromMinutes(1))
        {
            _childNamesAt = DateTime.UtcNow;
            if (await ConsentAdminApi.ChildrenAsync() is ApiResult<ConsentChildrenResponse>.Ok ok)
                _childNames = ok.Value.Children.Where(c => !string.IsNullOrEmpty(c.Id))
                    .GroupBy(c => c.Id!).ToDictionary(g => g.Key, g => g.First().Name);
        }
        // Before any successful fetch the caller gets an empty map, not null.
        return _childNames ?? new Dictionary<string, string>();
    }

    async Task OnFormClosedAsync(ConsentForm form)
    {
        // Marked closed locally first so the list re-sorts at once; the server reload follows.
        var listed = _forms.FirstOrDefault(x => x.Id == form.Id);
        if (listed != null) listed.Status = "closed";
        // SetForms re-sorts in place of the current list, and ApplyFilter keeps the closed form
        // selected when it is still visible.
        SetForms(_forms);
        await RefreshQuietlyAsync();
    }

    void OnFormCreated(ConsentForm form)
    {
        // A null or already listed form changes nothing locally, but the server reload below still
        // runs.
        if (form != null && _forms.All(f => f.Id != form.Id))
        {
            form.Counts ??= new ConsentCounts();
            _forms.Insert(0, form);
            Search = "";
            // The Closed filter would hide the new open form, so it falls back to All.
            if (Filter == ConsentListFilter.Closed) Filter = ConsentListFilter.All;
            // Makes the new form the selection during the rebuild that SetForms starts.
            _selectAfterLoad = form.Id;
            SetForms(_forms);
            _autoSelected = false;  // the new form is chosen deliberately — keep it selected when narrowed
        }
        // Fire-and-forget; the local insert already shows the form while the server copy is
        // fetched.
        _ = RefreshQuietlyAsync();
    }

    async Task RefreshQuietlyAsync()
    {
        if (DesignMode) return;
        var openBefore = Detail;
        // Nothing waits on this; a failed fetch leaves the current list as it is.
        if (await ConsentAdminApi.ListAsync() is ApiResult<ConsentListResponse>.Ok ok)
        {
            // A successful background reload also clears an earlier load error.
            ErrorMessage = null;
            StaleNote = null;
            Cache.Save(CacheKey, ok.Value.Forms);
            SetForms(ok.Value.Forms);
            // A detail replaced during the request, for example by a close that reselected, is
            // left to load itself.
            if (Detail == openBefore && Detail != null)  // refresh the open form's rows too, if it wasn't just closed
                await Detail.LoadAsync(ChildNamesAsync);
        }
    }

    /// <summary>
    /// The realtime callback is moved onto the UI thread. Each change restarts a 1.5 second timer,
    /// so a burst of changes leads to one reload 1.5 seconds after the last.
    /// </summary>
    void OnLiveChange() => Dispatcher.UIThread.Post(() =>
    {
        // Created once, on the first change; its tick stops it so it fires only once per restart.
        _liveDebounce ??= new DispatcherTimer(TimeSpan.FromSeconds(1.5), DispatcherPriority.Background,
            (_, _) => { _liveDebounce?.Stop(); _ = RefreshQuietlyAsync(); });
        _liveDebounce.Stop();
        _liveDebounce.Start();
    });

    public override void ApplyDesignData()
    {
        // Deadlines are relative to today so the design list always shows current due dates.
        string Due(int days) => DateOnly.FromDateTime(DateTime.Today.AddDays(days)).ToString("yyyy-MM-dd");
        var now = DateTimeOffset.Now;
        string Ago(double days) => now.AddDays(-days).ToString("O");
        _brandNames = new() { ["b1"] = "Eltador Education Group" };
        var design = new List<ConsentForm> {
            new() { Id = "f1", Title = "Trip to Hollins Farm", BrandId = "b1", Deadline = Due(9), Status = "open",
                CreatedAt = Ago(3), Body = "On Thursday 16 October we're taking the Robins group to Hollins Farm for the morning. "
                    + "We'll travel by minibus, leaving at 9:15 and back in time for lunch.\n\nThe children will feed the lambs, see the tractors "
                    + "and have a snack in the barn. Staff ratio on the day is 1:3.\n\nPlease let us know that your child can come, and tell us "
                    + "about anything we should know — allergies, travel sickness, or a comforter they'll want to bring.",
                Counts = new() { Total = 18, Signed = 11, Declined = 2 } },
            new() { Id = "f2", Title = "Photos on our private family app", BrandId = "b1", Status = "open",
                CreatedAt = Ago(12), Body = "We'd like to share photos of group activities with families through ZalvoVo.", RequiresSignature = false,
                Counts = new() { Total = 27, Signed = 24, Declined = 1 } },
            new() { Id = "f3", Title = "Sun cream and hats for the summer term", BrandId = "b1",
                Deadline = Due(-4), Status = "open", CreatedAt = Ago(21), Body = "Staff will apply factor 50 sun cream before outdoor play.",
                Counts = new() { Total = 26, Signed = 19, Declined = 0 } },
            new() { Id = "f4", Title = "Updated collection policy", BrandId = "b1",
                Deadline = Due(-30), Status = "closed", CreatedAt = Ago(48), Body = "Only named adults may collect children.",
                Counts = new() { Total = 29, Signed = 27, Declined = 2 } },
            new() { Id = "f5", Title = "Forest school taster sessions", BrandId = "b1",
                Status = "closed", CreatedAt = Ago(70), Body = "Six Friday afternoons in the woodland area.", Counts = new() { Total = 14, Signed = 12, Declined = 2 } },
        };
        // Picks a design scene: empty, error, stale, loading or narrow-list; any other value shows
        // the filled list.
        var scene = Environment.GetEnvironmentVariable("CONSENT_ADMIN_DESIGN");
        if (scene == "empty") design.Clear();
        SetForms(design);
        if (scene == "error") ErrorMessage = Loc.T("common.load_failed");
        if (scene == "stale") StaleNote = Loc.T("consent-admin.stale", "08:42");
        if (scene == "loading")
        {
            // The loading scene undoes what SetForms set, so the page looks as it does before the
            // first response.
            _forms.Clear(); Forms.Clear(); HasLoaded = false; IsEmpty = false; SelectedForm = null;
            IsLoading = true; _subtitle = null; OnPropertyChanged(nameof(Subtitle));
            return;
        }
        // The empty scene keeps no selection and no detail.
        if (design.Count == 0) return;
        SelectedForm = Forms.First();
        // Treated as a user choice, so the narrow-list scene below must clear the selection
        // itself.
        _autoSelected = false;
        // Fill the open form with a realistic spread: signed, declined and not yet replied.
        string[] names = { "Ava Thompson", "Oliver Khan", "Isla Morgan", "Leo Patel", "Freya Hughes", "Noah Bennett",
            "Maisie Clarke", "Arlo Fletcher", "Poppy Walsh", "Jude Harrison", "Ivy Rahman", "Theo Lawson",
            "Esme Doyle", "Reuben Shaw", "Nell Okafor", "Finn Murray", "Rosie Carter", "Alfie Grant" };
        string[] parents = { "Hannah Thompson", "Imran Khan", "Claire Morgan", "Priya Patel", "Gareth Hughes", "Sophie Bennett",
            "Laura Clarke", "Dan Fletcher", "Megan Walsh", "Tom Harrison", "Nadia Rahman", "Joanna Lawson",
            "Ciara Doyle", "Kieran Shaw", "Ada Okafor", "Ruth Murray", "Beth Carter", "Sam Grant" };
        var recipients = new List<ConsentRecipientRow>();
        for (var i = 0; i < parents.Length; i++)
        {
            var rec = new ConsentRecipient { Id = $"r{i}", Name = parents[i], ChildId = $"c{i}" };
            // indices 3 and 9 declined, 6 and 14 onwards haven't replied, everyone else signed.
            if (i == 3 || i == 9)
            { rec.DeclinedAt = Ago(1.2 + i / 10.0); rec.DeclineReason = i == 3 ? "Leo gets very travel sick on minibuses" : null; }
            else if (i < 14 && i != 6)
            { rec.SignedAt = Ago(i * 0.21 + 0.05); rec.SignatureName = parents[i]; }
            recipients.Add(new ConsentRecipientRow(rec, names[i], true));
        }
        // Selecting the first form created its detail above; in design mode that detail doesn't
        // load, so rows are supplied directly.
        Detail!.SetRecipients(recipients);
        // Narrowing first and then clearing the selection leaves the single-pane list view.
        if (scene == "narrow-list") { IsNarrow = true; SelectedForm = null; }
    }
}
