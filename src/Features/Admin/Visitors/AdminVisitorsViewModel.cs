/*
 * Backs an admin page with three tabs: a sign-in log for one day at a time, reusable QR-coded
 * badges, and a name or plate watchlist. LoadAsync loads badges and watchlist first, for admins
 * only, so that badge labels are ready when the log rows are built, and then fetches the log. Date
 * changes, live notifications and reactivation go through ReloadLogAsync. These reloads share
 * _logCts, and each new reload cancels the fetch before it. Badge and watchlist items receive
 * toggle callbacks from this class. In design mode, fixed sample data and a fixed clock replace
 * every server call.
 */
using System.Collections.ObjectModel;
using Avalonia.Collections;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Admin.Visitors;

/// <summary>Three tabs in one screen. The log is dated — today by default, earlier days on request.</summary>
public enum VisitorsTab { Log, Badges, Watchlist }

/// <summary>
/// Admin → Visitors & Badges.
///
/// The sign-in log, the reusable QR-coded badges handed out to visitors, and the
/// name/plate watchlist they are checked against.
/// </summary>
[NavFeature("admin-visitors", TitleKey = "admin-visitors.nav",
            Icon = "BadgeAccountHorizontalOutline", Section = NavSection.Admin, Order = 60,
            Hidden = true)]
public sealed partial class AdminVisitorsViewModel : PageViewModel
{
    /// <summary>
    /// A fixed instant at a +1h offset, used in design mode so that Today and Now give repeatable
    /// results.
    /// </summary>
    private static readonly DateTimeOffset DesignNow = new(2026, 9, 30, 14, 12, 0, TimeSpan.FromHours(1));
    protected override string TitleKey => "admin-visitors.title";
    public override string? Subtitle => Loc.T(CanManage ? "admin-visitors.subtitle.admin" : "admin-visitors.subtitle.staff");

    /// <summary>
    /// Each log item receives Now as a delegate (Now = Now below), so item times are measured
    /// against this clock and not against the system clock in design mode.
    /// </summary>
    private DateTime Today => DesignMode ? DesignNow.Date : Formats.Today;
    private DateTimeOffset Now() => DesignMode ? DesignNow : DateTimeOffset.UtcNow;

    /// <summary>Anyone with the perm reaches this page; only admins manage badges and the watchlist.</summary>
    public bool CanManage => Auth.IsAdmin;

    /// <summary>
    /// Changing the tab also raises the three Is*Tab flags, which the view uses to show one panel
    /// at a time.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLogTab), nameof(IsBadgesTab), nameof(IsWatchTab))]
    private VisitorsTab _tab = VisitorsTab.Log;
    public bool IsLogTab    => Tab == VisitorsTab.Log;
    public bool IsBadgesTab => Tab == VisitorsTab.Badges;
    public bool IsWatchTab  => Tab == VisitorsTab.Watchlist;

    [RelayCommand] private void ShowLog() => Tab = VisitorsTab.Log;
    [RelayCommand] private void ShowBadges() => Tab = VisitorsTab.Badges;
    [RelayCommand] private void ShowWatchlist() => Tab = VisitorsTab.Watchlist;

    // ── Log ──────────────────────────────────────────────────────

    private readonly ObservableCollection<VisitorItem> _visitors = [];
    /// <summary>
    /// A filtered and sorted view over _visitors. The filter calls Passes, so any change to Query
    /// or OnSiteOnly needs a Refresh before rows appear or disappear.
    /// </summary>
    public DataGridCollectionView LogRows { get; }

    /// <summary>
    /// Nullable so a date picker can clear it, but the change handler turns null, and any future
    /// date, back into Today.
    /// </summary>
    [ObservableProperty]
    private DateTime? _selectedDate;

    [ObservableProperty] private string _query = "";
    [ObservableProperty] private bool _onSiteOnly;
    [ObservableProperty] private VisitorItem? _selectedVisitor;
    [ObservableProperty] private bool _isLogLoading;

    /// <summary>
    /// A future or null date sets Today, which runs this handler again, and that inner call does
    /// the load. The outer call then returns, so each accepted date loads only once. For example,
    /// picking tomorrow sets Today, the nested call reloads today's log, and the original call
    /// loads nothing.
    /// </summary>
    partial void OnSelectedDateChanged(DateTime? value)
    {
        OnPropertyChanged(nameof(IsToday));
        OnPropertyChanged(nameof(DateHeading));
        OnPropertyChanged(nameof(OnSiteLabel));
        NextDayCommand.NotifyCanExecuteChanged();
        // Set only by the constructor, so the first date assignment raises the derived properties
        // but starts no fetch.
        if (_suppressDate) return;
        if (value is null) { SelectedDate = Today; return; }
        if (value.Value.Date > Today) { SelectedDate = Today; return; }
        // Fire-and-forget, because ReloadLogAsync cancels any fetch that is still running and
        // tracks its own token.
        _ = ReloadLogAsync();
    }

    partial void OnQueryChanged(string value)
    {
        // Re-runs Passes over every row. ShowNoMatches reads the filtered view, so it is raised
        // after the refresh.
        LogRows.Refresh();
        OnPropertyChanged(nameof(ShowNoMatches));
    }

    partial void OnOnSiteOnlyChanged(bool value)
    {
        LogRows.Refresh();
        OnPropertyChanged(nameof(ShowNoMatches));
    }

    /// <summary>The day on the page.</summary>
    public DateTime Day => (SelectedDate ?? Today).Date;
    /// <summary>
    /// Any Day on or after Today counts as today, which keeps NextDay disabled and the today
    /// wording shown.
    /// </summary>
    public bool IsToday => Day >= Today;

    public string DateHeading => IsToday
        ? Loc.T("admin-visitors.log.heading_today", Formats.LongDate(Day))
        : Formats.LongDate(Day);

    /// <summary>Past days have no "on site" column — everyone has left — so the stat says so.</summary>
    public string OnSiteLabel => IsToday ? Loc.T("admin-visitors.stat.on_site") : Loc.T("admin-visitors.stat.not_out");

    /// <summary>
    /// Steps from Day rather than from SelectedDate, so a null selection still moves back from
    /// Today.
    /// </summary>
    [RelayCommand] private void PrevDay() => SelectedDate = Day.AddDays(-1);
    /// <summary>
    /// Re-checked in OnSelectedDateChanged, because IsToday depends only on the date.
    /// </summary>
    private bool CanNextDay() => !IsToday;
    [RelayCommand(CanExecute = nameof(CanNextDay))] private void NextDay() => SelectedDate = Day.AddDays(1);
    [RelayCommand] private void GoToday() => SelectedDate = Today;

    public int TotalCount   => _visitors.Count;
    /// <summary>
    /// These counts rescan _visitors on every read. RaiseLog tells the bindings when to read them
    /// again.
    /// </summary>
    public int OnSiteCount  => _visitors.Count(v => v.OnSite);
    public int LeftCount    => _visitors.Count(v => v.Left);
    public int FlaggedCount => _visitors.Count(v => v.Flagged);
    public bool HasFlagged  => FlaggedCount > 0;

    public bool HasVisitors   => _visitors.Count > 0;
    public bool ShowLogTable  => HasVisitors;
    /// <summary>
    /// Hidden while either loading flag is set or an error is shown, so the empty state neither
    /// flashes during a fetch nor covers an error.
    /// </summary>
    public bool ShowLogEmpty  => !HasVisitors && !IsLogLoading && !IsLoading && ErrorMessage is null;
    /// <summary>
    /// True when the day has visitors but the current search or on-site filter hides all of them.
    /// It enumerates the filtered view, not _visitors.
    /// </summary>
    public bool ShowNoMatches => HasVisitors && !LogRows.Cast<object>().Any();

    /// <summary>One empty-state headline for both cases, wording matching where we are in time.</summary>
    public string EmptyTitle => IsToday
        ? Loc.T("admin-visitors.log.empty_today")
        : Loc.T("admin-visitors.log.empty_day");

    /// <summary>
    /// The on-site filter applies first. The query is then trimmed and lowercased and matched by
    /// ordinal substring against SearchText. For example, a query of " AB " becomes "ab". A blank
    /// query passes every row that survives the on-site check.
    /// </summary>
    private bool Passes(VisitorItem v)
    {
        if (OnSiteOnly && !v.OnSite) return false;
        var q = Query.Trim().ToLowerInvariant();
        return q.Length == 0 || v.SearchText.Contains(q, StringComparison.Ordinal);
    }

    // ── Badges ──────────────────────────────────────────────────

    public ObservableCollection<BadgeItem> Badges { get; } = [];

    /// <summary>Badge code → its label, for the badges that have one.</summary>
    private IReadOnlyDictionary<string, string> _badgeLabels = new Dictionary<string, string>(StringComparer.Ordinal);

    [ObservableProperty] private string? _badgesError;
    [ObservableProperty] private BadgeItem? _selectedBadge;
    /// <summary>
    /// Rendered from the badge code each time the selection changes, and set to null when nothing
    /// is selected.
    /// </summary>
    [ObservableProperty] private Bitmap? _selectedBadgeQr;

    /// <summary>
    /// When the selection is cleared while badges remain, for example during a list rebuild, the
    /// first badge is selected again. This is posted to the UI thread so the current change
    /// finishes first, and the inner null check skips it if something else was selected in between.
    /// </summary>
    partial void OnSelectedBadgeChanged(BadgeItem? value)
    {
        if (value is null && Badges.Count > 0)
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (SelectedBadge is null) SelectedBadge = Badges.FirstOrDefault();
            });
        SelectedBadgeQr = value is null ? null : BadgeQr.Render(value.Code);
        OnPropertyChanged(nameof(HasSelectedBadge));
    }

    public bool HasBadges      => Badges.Count > 0;
    /// <summary>
    /// Like the log empty state, this waits for loading to finish and stays hidden while there is a
    /// badge error.
    /// </summary>
    public bool ShowBadgesEmpty => !HasBadges && !IsLoading && BadgesError is null;
    public bool HasSelectedBadge => SelectedBadge is not null;

    public int BadgesInUse => Badges.Count(b => b.InUse);
    /// <summary>
    /// The localized summary receives the total badge count and the count in use, in that order.
    /// </summary>
    public string BadgesSummary => Loc.T("admin-visitors.badges.summary", Badges.Count, BadgesInUse);

    [ObservableProperty]
    private string _newBadgeLabel = "";
    /// <summary>
    /// Setting this re-evaluates AddBadgeCommand, so the button is disabled while a request runs
    /// and a double click cannot add two badges.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddBadgeCommand))]
    private bool _isAddingBadge;

    private bool CanAddBadge() => !IsAddingBadge;

    [RelayCommand(CanExecute = nameof(CanAddBadge))]
    private async Task AddBadge()
    {
        // Non-admins and design mode do nothing. Otherwise the finally block always clears the
        // busy flag, even if the request throws.
        if (DesignMode || !CanManage) return;
        IsAddingBadge = true;
        try
        {
            // A blank or whitespace-only label is sent as null.
            var label = NewBadgeLabel.Trim();
            var r = await VisitorsApi.AddBadgeAsync(label.Length == 0 ? null : label);
            if (r is ApiResult<bool>.Ok)
            {
                NewBadgeLabel = "";
                Toast.Show(Loc.T("admin-visitors.badges.added"), ToastKind.Success);
                // After a successful add, the whole badge list is reloaded and the first badge in
                // it is selected.
                await LoadBadgesAsync();
                SelectedBadge = Badges.FirstOrDefault();
            }
            else Toast.Show(r.ErrorMessage ?? Loc.T("admin-visitors.badges.add_failed"), ToastKind.Error);
        }
        finally { IsAddingBadge = false; }
    }

    /// <summary>Save the selected badge as a PNG for export.</summary>
    [RelayCommand]
    private async Task SaveBadgeQr()
    {
        // Needs a selected badge. It returns without a message if the PNG cannot be produced.
        var b = SelectedBadge;
        if (b is null) return;
        var png = BadgeQr.Png(b.Code, 20);
        if (png is null) return;

        // Every character that is not a letter, digit, space or hyphen becomes a hyphen, and the
        // result is trimmed. For example, a label of "Visitor/1" becomes "Visitor-1". That name
        // fills the localized file-name template, and ".png" is appended.
        var name = new string(b.Label.Select(c =>
            char.IsLetterOrDigit(c) || c is ' ' or '-' ? c : '-').ToArray()).Trim();
        var saved = await Files.SaveAsync(Loc.T("admin-visitors.badges.file_name", name) + ".png",
            png, "PNG image", "*.png");
        // A null result means no file was written, so no toast is shown.
        if (saved is not null)
            Toast.Show(Loc.T("admin-visitors.badges.qr_saved"), ToastKind.Success);
    }

    /// <summary>
    /// Passed to every BadgeItem as its toggle callback. When the server returns at least one row,
    /// its Active value is the one that counts. An empty success list means the badge no longer
    /// exists, so the item is reverted and the list reloaded. Any error reverts the item to the
    /// state it had before the toggle.
    /// </summary>
    private async Task ToggleBadge(BadgeItem b, bool on)
    {
        if (DesignMode) return;
        b.IsBusy = true;
        var r = await VisitorsApi.SetBadgeActiveAsync(b.Code, on);
        b.IsBusy = false;
        if (r is ApiResult<List<BadgeWire>>.Ok { Value: { Count: > 0 } rows })
        {
            // For example, a request to enable that comes back with Active false reverts the item
            // to off and shows the disabled toast, not the enabled one.
            var active = rows[0].Active;
            b.Wire.Active = active;
            if (active != on) b.Revert(active);
            Toast.Show(Loc.T(active ? "admin-visitors.badges.enabled" : "admin-visitors.badges.disabled_toast"),
                ToastKind.Success);
        }
        else if (r is ApiResult<List<BadgeWire>>.Ok)
        {
            b.Revert(!on);
            Toast.Show(Loc.T("admin-visitors.badges.gone"), ToastKind.Error);
            await LoadBadgesAsync();
        }
        else
        {
            b.Revert(!on);
            Toast.Show(r.ErrorMessage ?? Loc.T("admin-visitors.badges.update_failed"), ToastKind.Error);
        }
    }

    // ── Watchlist ────────────────────────────────────────────────

    public ObservableCollection<WatchItem> Watchlist { get; } = [];

    [ObservableProperty] private string? _watchError;

    public bool HasWatch       => Watchlist.Count > 0;
    /// <summary>
    /// Follows the same loading and error rules as the other two empty states.
    /// </summary>
    public bool ShowWatchEmpty => !HasWatch && !IsLoading && WatchError is null;

    // A fresh entry defaults to a name, a warning, and no reason.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NewWatchValueWatermark))]
    private bool _newWatchIsPlate;
    /// <summary>
    /// CanAddWatch reads both this value and IsAddingWatch, so a change to either re-evaluates the
    /// add command.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddWatchCommand))]
    private string _newWatchValue = "";
    [ObservableProperty] private bool _newWatchBlocks;
    [ObservableProperty] private string _newWatchReason = "";
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddWatchCommand))]
    private bool _isAddingWatch;

    public string NewWatchValueWatermark =>
        Loc.T(NewWatchIsPlate ? "admin-visitors.watch.form.value_plate" : "admin-visitors.watch.form.value_name");
    /// <summary>
    /// Inactive entries count in neither number. An inactive blocking entry is left out of both the
    /// active count and the blocked count.
    /// </summary>
    public string WatchSummary
    {
        get
        {
            var active  = Watchlist.Count(w => w.Active);
            var blocked = Watchlist.Count(w => w.Active && w.Blocks);
            return Loc.T("admin-visitors.watch.summary", active, blocked);
        }
    }

    [RelayCommand] private void SetWatchName() => NewWatchIsPlate = false;
    [RelayCommand] private void SetWatchPlate() => NewWatchIsPlate = true;
    [RelayCommand] private void SetWatchWarn() => NewWatchBlocks = false;
    [RelayCommand] private void SetWatchBlock() => NewWatchBlocks = true;

    /// <summary>
    /// A whitespace-only value keeps the add command disabled, and so does a request that is
    /// already running.
    /// </summary>
    private bool CanAddWatch() => !IsAddingWatch && NewWatchValue.Trim().Length > 0;

    [RelayCommand(CanExecute = nameof(CanAddWatch))]
    private async Task AddWatch()
    {
        if (DesignMode || !CanManage) return;
        IsAddingWatch = true;
        try
        {
            var reason = NewWatchReason.Trim();
            // The type and severity flags are sent as the strings "plate"/"name" and
            // "block"/"warn". A blank reason is sent as null.
            var r = await VisitorsApi.AddWatchAsync(NewWatchIsPlate ? "plate" : "name",
                NewWatchValue.Trim(), NewWatchBlocks ? "block" : "warn", reason.Length == 0 ? null : reason);
            if (r is ApiResult<bool>.Ok)
            {
                // Only the value and reason are cleared. The type and severity choices stay set
                // for the next entry.
                NewWatchValue = "";
                NewWatchReason = "";
                Toast.Show(Loc.T("admin-visitors.watch.added"), ToastKind.Success);
                await LoadWatchAsync();
            }
            else Toast.Show(r.ErrorMessage ?? Loc.T("admin-visitors.watch.add_failed"), ToastKind.Error);
        }
        finally { IsAddingWatch = false; }
    }

    /// <summary>
    /// Takes the row as the command parameter. It does nothing on null, in design mode, or when the
    /// confirmation is declined.
    /// </summary>
    [RelayCommand]
    private async Task RemoveWatch(WatchItem? w)
    {
        if (w is null || DesignMode) return;
        var ok = await Dialogs.ConfirmAsync(Loc.T("admin-visitors.watch.remove_title"),
            Loc.T("admin-visitors.watch.remove_body", w.Value),
            Loc.T("admin-visitors.watch.remove"), null, true);
        if (!ok) return;

        w.IsBusy = true;
        var r = await VisitorsApi.RemoveWatchAsync(w.Id);
        w.IsBusy = false;
        if (r is ApiResult<bool>.Ok)
        {
            // On success the entry is removed locally without a reload, and the summary is raised
            // again.
            Watchlist.Remove(w);
            RaiseWatch();
            Toast.Show(Loc.T("admin-visitors.watch.removed"), ToastKind.Success);
        }
        else Toast.Show(r.ErrorMessage ?? Loc.T("admin-visitors.watch.update_failed"), ToastKind.Error);
    }

    /// <summary>
    /// Follows the same protocol as ToggleBadge but shows no success toast. It raises the watch
    /// properties because WatchSummary depends on Active.
    /// </summary>
    private async Task ToggleWatch(WatchItem w, bool on)
    {
        if (DesignMode) return;
        w.IsBusy = true;
        var r = await VisitorsApi.SetWatchActiveAsync(w.Id, on);
        w.IsBusy = false;
        if (r is ApiResult<List<WatchWire>>.Ok { Value: { Count: > 0 } rows })
        {
            var active = rows[0].Active;
            w.Wire.Active = active;
            if (active != on) w.Revert(active);
            RaiseWatch();
        }
        else if (r is ApiResult<List<WatchWire>>.Ok)
        {
            w.Revert(!on);
            Toast.Show(Loc.T("admin-visitors.watch.gone"), ToastKind.Error);
            await LoadWatchAsync();
        }
        else
        {
            w.Revert(!on);
            Toast.Show(r.ErrorMessage ?? Loc.T("admin-visitors.watch.update_failed"), ToastKind.Error);
        }
    }

    // ── Plumbing ─────────────────────────────────────────────────

    private IDisposable? _live;
    /// <summary>
    /// The token source of the current log fetch. It is null after a fetch completes normally, and
    /// stays set but cancelled after deactivation, which is how OnActivated knows to restart.
    /// </summary>
    private CancellationTokenSource? _logCts;
    private bool _suppressDate;

    public AdminVisitorsViewModel()
    {
        // Sorted descending on SortIn, with the filter delegating to Passes.
        LogRows = new DataGridCollectionView(_visitors)
        {
            Filter = o => o is VisitorItem v && Passes(v)
        };
        LogRows.SortDescriptions.Add(DataGridSortDescription.FromPath(nameof(VisitorItem.SortIn),
            System.ComponentModel.ListSortDirection.Descending));

        // Initialise the date without firing a load.
        _suppressDate = true;
        // Suppressed so that constructing the view model does not fetch. The first fetch comes
        // from LoadAsync.
        SelectedDate = Today;
        _suppressDate = false;

        // Listens to its own changes so that base-class state (IsLoading, ErrorMessage) can
        // refresh the empty-state flags.
        PropertyChanged += OnBaseStateChanged;
    }

    /// <summary>
    /// Badges and watchlist load together, and both finish before the log fetch so that
    /// _badgeLabels can label log rows. A cancelled fetch returns without touching ErrorMessage,
    /// IsEmpty or _logCts, leaving those to whichever call replaced it.
    /// </summary>
    protected override async Task LoadAsync()
    {
        if (CanManage)
            await Task.WhenAll(LoadBadgesAsync(), LoadWatchAsync());
        _logCts?.Cancel();
        var cts = _logCts = new CancellationTokenSource();
        string? error;
        try { error = await FetchLogAsync(cts.Token); }
        catch (OperationCanceledException) { return; }
        if (cts.IsCancellationRequested) return;
        // Cleared after a normal finish so that OnActivated does not treat this fetch as
        // interrupted.
        _logCts = null;
        ErrorMessage = error;
        IsEmpty = ErrorMessage is null && _visitors.Count == 0;
        RaiseLog();
    }

    /// <summary>
    /// Cancels the previous fetch before anything else, so only the newest reload can apply
    /// results. In design mode, sample rows are applied at once instead.
    /// </summary>
    private async Task ReloadLogAsync()
    {
        _logCts?.Cancel();
        var cts = _logCts = new CancellationTokenSource();
        if (DesignMode) { ApplyDesignLog(); return; }

        IsLogLoading = true;
        RaiseLog();
        try
        {
            var error = await FetchLogAsync(cts.Token);
            if (cts.IsCancellationRequested) return;
            ErrorMessage = error;
        }
        catch (OperationCanceledException) { return; }
        finally
        {
            // A reload superseded by a newer one leaves IsLogLoading alone, because the newer
            // reload now owns that flag and will clear it itself.
            if (ReferenceEquals(_logCts, cts))
            {
                // A cancelled token source that is still current was cancelled by OnDeactivated.
                // It is kept in place so that OnActivated restarts the fetch.
                if (!cts.IsCancellationRequested) _logCts = null;
                IsLogLoading = false;
                RaiseLog();
            }
        }
    }

    /// <summary>
    /// Reads Day once before awaiting, so the request and each row's ViewDate use the same day even
    /// if the date changes meanwhile. Still-on-site visits are requested only for today. It returns
    /// null on success or cancellation and an error message on failure, in which case the previous
    /// rows stay in place.
    /// </summary>
    private async Task<string?> FetchLogAsync(CancellationToken ct)
    {
        var day = Day;
        var r = await VisitorsApi.DayAsync(day, includeStillOnSite: day >= Today, ct);
        if (ct.IsCancellationRequested) return null;

        if (r is not ApiResult<List<VisitorWire>>.Ok ok)
            return r.ErrorMessage ?? Loc.T("common.load_failed");

        _visitors.Clear();
        foreach (var w in ok.Value)
        {
            // A row gets a badge label only if its badge code is present in _badgeLabels.
            // Otherwise the label is null.
            var item = new VisitorItem(w, w.BadgeCode is not null && _badgeLabels.TryGetValue(w.BadgeCode, out var label) ? label : null)
            {
                ViewDate = day, Now = Now
            };
            _visitors.Add(item);
            // Photos load without being awaited, so the rows show before their images do.
            if (item.HasPhotoUrl) _ = LoadPhotoAsync(item);
        }
        return null;
    }

    private static async Task LoadPhotoAsync(VisitorItem item)
    {
        // The bitmap is assigned on the UI thread. A null result leaves the item without a photo.
        if (await VisitorPhotos.LoadAsync(item.Wire.PhotoUrl) is { } bmp)
            Avalonia.Threading.Dispatcher.UIThread.Post(() => item.Photo = bmp);
    }

    /// <summary>
    /// The two requests run one after the other. A badge failure sets BadgesError and leaves the
    /// previous list untouched. A failed open-visits request only means no holder names.
    /// </summary>
    private async Task LoadBadgesAsync()
    {
        // The open visits are best-effort here: a badge list that can name who holds each
        // code is nicer, but a failed visits fetch must not stop the badges loading.
        var badgesResult = await VisitorsApi.BadgesAsync();
        var openVisitsResult = await VisitorsApi.OpenVisitsAsync();

        if (badgesResult is not ApiResult<List<BadgeWire>>.Ok badges)
        {
            BadgesError = badgesResult.ErrorMessage ?? Loc.T("admin-visitors.badges.load_failed");
            RaiseBadges();
            return;
        }

        BadgesError = null;

        // Open visits are grouped by badge code and the first visit's name is taken. For example,
        // two open visits on one code produce one holder, with a localized fallback when the name
        // is null.
        Dictionary<string, string> holders = openVisitsResult is ApiResult<List<VisitorWire>>.Ok ok
            ? ok.Value.Where(v => v.BadgeCode is not null)
                .GroupBy(v => v.BadgeCode!)
                .ToDictionary(g => g.Key, g => g.First().FullName ?? Loc.T("admin-visitors.log.unnamed"))
            : [];

        FillBadges(badges.Value, holders);
    }

    /// <summary>Project a loaded set into bindable items, keeping selection where the
    /// same badge is still there — nobody fancies losing their place on a mutation.</summary>
    private void FillBadges(IEnumerable<BadgeWire> rows, IReadOnlyDictionary<string, string> holders)
    {
        // The selected code is remembered before the rebuild so the same badge can be selected
        // again afterwards.
        var keep = SelectedBadge?.Code;
        Badges.Clear();
        foreach (var w in rows)
            Badges.Add(new BadgeItem(w, holders.TryGetValue(w.Code, out var n) ? n : null, ToggleBadge));

        // Only badges whose raw label is not blank get an entry, keyed by code. Duplicate codes
        // would make ToDictionary throw.
        _badgeLabels = Badges.Where(b => !string.IsNullOrWhiteSpace(b.Wire.Label))
            .ToDictionary(b => b.Code, b => b.Label, StringComparer.Ordinal);

        // Falls back to the first badge, or to null when the list is empty.
        SelectedBadge = Badges.FirstOrDefault(b => b.Code == keep) ?? Badges.FirstOrDefault();
        RaiseBadges();
    }

    private async Task LoadWatchAsync()
    {
        var r = await VisitorsApi.WatchlistAsync();
        // On failure WatchError is set and the existing entries stay.
        if (r is not ApiResult<List<WatchWire>>.Ok ok)
        {
            WatchError = r.ErrorMessage ?? Loc.T("admin-visitors.watch.load_failed");
            RaiseWatch();
            return;
        }
        WatchError = null;
        FillWatch(ok.Value);
    }

    private void FillWatch(IEnumerable<WatchWire> rows)
    {
        Watchlist.Clear();
        // Each item receives ToggleWatch as its callback.
        foreach (var w in rows) Watchlist.Add(new WatchItem(w, ToggleWatch));
        RaiseWatch();
    }

    private void RaiseLog()
    {
        // Refreshes first, because ShowNoMatches reads the filtered view.
        LogRows.Refresh();
        foreach (var p in new[]
        {
            nameof(TotalCount), nameof(OnSiteCount), nameof(LeftCount), nameof(FlaggedCount),
            nameof(HasFlagged), nameof(HasVisitors), nameof(ShowLogTable),
            nameof(ShowLogEmpty), nameof(ShowNoMatches), nameof(EmptyTitle)
        }) OnPropertyChanged(p);
    }

    private void RaiseBadges()
    {
        foreach (var p in new[]
        {
            nameof(HasBadges), nameof(ShowBadgesEmpty), nameof(BadgesInUse), nameof(BadgesSummary)
        }) OnPropertyChanged(p);
    }

    private void RaiseWatch()
    {
        foreach (var p in new[] { nameof(HasWatch), nameof(ShowWatchEmpty), nameof(WatchSummary) })
            OnPropertyChanged(p);
    }

    private void OnBaseStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these two base properties affect the empty-state flags.
        if (e.PropertyName is nameof(IsLoading) or nameof(ErrorMessage))
        {
            OnPropertyChanged(nameof(ShowLogEmpty));
            OnPropertyChanged(nameof(ShowBadgesEmpty));
            OnPropertyChanged(nameof(ShowWatchEmpty));
        }
    }

    public override void OnActivated()
    {
        if (DesignMode) return;
        // The ??= keeps a single subscription. Events are handled on the UI thread and reload the
        // log only while today is shown, because past days do not change.
        _live ??= Realtime.Subscribe("visitors", () =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => { if (IsToday) _ = ReloadLogAsync(); }));
        // A log fetch interrupted by deactivation is started again.
        if (_logCts is { IsCancellationRequested: true }) _ = ReloadLogAsync();
    }

    public override void OnDeactivated()
    {
        // The subscription is disposed and the in-flight fetch cancelled. The cancelled _logCts is
        // left in place for OnActivated.
        _live?.Dispose();
        _live = null;
        _logCts?.Cancel();
    }

    public override void ApplyDesignData()
    {
        // Badges are filled before the log so that log rows get their labels. The two short codes
        // are the ones with holders.
        var holders = new Dictionary<string, string>
        {
            ["b2"] = "Priya Raman",
            ["b4"] = "Tom Whitfield"
        };
        FillBadges(
        [
            new() { Code = "b1" + new string('a', 62), Label = "Visitor 1", Active = true, CreatedAt = DesignNow.AddDays(-40) },
            new() { Code = "b2",                       Label = "Visitor 2", Active = true, CreatedAt = DesignNow.AddDays(-40) },
            new() { Code = "b3" + new string('c', 62), Label = "Visitor 3", Active = true, CreatedAt = DesignNow.AddDays(-38) },
            new() { Code = "b4",                       Label = "Contractor A",     Active = true,  CreatedAt = DesignNow.AddDays(-21) },
            new() { Code = "b5" + new string('e', 62), Label = "Contractor B",     Active = false, CreatedAt = DesignNow.AddDays(-21) },
            new() { Code = "b6" + new string('f', 62), Label = null,                      Active = true,  CreatedAt = DesignNow.AddDays(-3) }
        ], holders);

        FillWatch(
        [
            new() { Id = "w1", MatchType = "name", MatchValue = "Gary Holloway", Severity = "block",
                    Reason = "Court order — must not collect or visit. Call the DSL.", Active = true,
                    CreatedAt = DesignNow.AddDays(-60) },
            new() { Id = "w2", MatchType = "plate", MatchValue = "KX19 LMP", Severity = "warn",
                    Reason = "Seen parked on the zig-zags twice", Active = true,
                    CreatedAt = DesignNow.AddDays(-12) },
            new() { Id = "w3", MatchType = "name", MatchValue = "Dean Mercer", Severity = "warn",
                    Reason = null, Active = false, CreatedAt = DesignNow.AddDays(-90) }
        ]);

        ApplyDesignLog();

        // An environment variable can pick the starting tab, ignoring case. A missing or unknown
        // value leaves the Log tab.
        if (Enum.TryParse(Environment.GetEnvironmentVariable("ELTADOR_RENDER_VISITORS_TAB"),
            ignoreCase: true, out VisitorsTab tab)) Tab = tab;
    }

    private void ApplyDesignLog()
    {
        var day = Day;
        // Every sample row falls on the day being viewed, at the same +1h offset.
        DateTimeOffset At(int h, int m) => new(day.Year, day.Month, day.Day, h, m, 0, TimeSpan.FromHours(1));

        var rows = new List<VisitorWire>
        {
            new() { Id = "v1", FullName = "Priya Raman",    Company = "Ofsted",                 Visiting = "Head of Centre",
                    BadgeCode = "b2", SignedInAt = At(13, 40) },
            new() { Id = "v2", FullName = "Tom Whitfield",  Company = "Brightline Electrical",  Visiting = "Site maintenance",
                    LicensePlate = "LB71 KDF", BadgeCode = "b4", SignedInAt = At(11, 5) },
            new() { Id = "v3", FullName = "Dean Mercer",                                        Visiting = "Leo Mercer (collection)",
                    SignedInAt = At(12, 30), SignedOutAt = At(12, 44), WatchlistFlag = "warn" },
            new() { Id = "v4", FullName = "Hannah Okafor",  Company = "Speech & Language Therapy", Visiting = "Maple Room",
                    BadgeCode = "b1" + new string('a', 62), SignedInAt = At(9, 15), SignedOutAt = At(11, 50) },
            new() { Id = "v5", FullName = "Marcus Bell",    Company = "Fresh Start Catering",   Visiting = "Kitchen",
                    LicensePlate = "YH68 TRO", SignedInAt = At(8, 2), SignedOutAt = At(8, 26) },
            new() { Id = "v6", FullName = "Sofia Marin",    Company = "Local authority SEND team", Visiting = "SENCo",
                    SignedInAt = At(10, 0), SignedOutAt = At(11, 32) },
            new() { Id = "v7", FullName = "Elliot Park",                                        Visiting = "Willow Room — settling-in visit",
                    SignedInAt = At(9, 40), SignedOutAt = At(10, 25) },
            new() { Id = "v8", FullName = "Grace Adeyemi",  Company = "Eltador IT",             Visiting = "Office",
                    SignedInAt = At(7, 48), SignedOutAt = At(9, 2) }
        };

        // Looking back, no one is still inside.
        if (day < Today)
            foreach (var r in rows.Where(r => r.SignedOutAt is null))
                r.SignedOutAt = r.SignedInAt!.Value.AddMinutes(95);

        _visitors.Clear();
        foreach (var w in rows)
            _visitors.Add(new VisitorItem(w, w.BadgeCode is not null && _badgeLabels.TryGetValue(w.BadgeCode, out var label) ? label : null)
            {
                ViewDate = day, Now = Now
            });
        // Clears the loading flag and raises the log properties, as a completed ReloadLogAsync
        // would.
        IsLogLoading = false;
        RaiseLog();
    }
}
