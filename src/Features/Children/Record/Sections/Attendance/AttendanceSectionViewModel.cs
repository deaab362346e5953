/*
 * Loads a child's attendance terms and, for the selected term, its marks, then builds a calendar
 * grid, an open day with its sessions, and week and term summaries. LoadAsync calls LoadAllAsync,
 * which fetches the terms and attendance windows, falling back to cached terms. LoadAllAsync then
 * calls SetTerms to pick a term and LoadMarksAsync to fetch its marks, and Rebuild turns those
 * marks into the grid and opens a day through Select. Select fills BuildSlots and UpdateSummaries.
 * Users with the permission can overwrite or clear a day. Each write is followed by a quiet
 * reload, and realtime changes trigger debounced reloads. _marksVersion drops answers that a newer
 * request has replaced, and _wantDay carries a requested day into the next Rebuild.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Attendance;

/// <summary>The child's attendance — one term at a time as a calendar of days, with a summary
/// of the open day's week and totals for the term.
///
/// <para>Living load: the section is created when its page is entered and holds the live
/// subscription (<see cref="StartLiveUpdates"/>) until it is disposed.</para>
///
/// <para>Corrections need <c>canManageChildren</c>, ask before replacing marks that exist,
/// and are followed by one fresh read of the register.</para></summary>
[ChildRecordSection("attendance", Order = 20)]
public sealed partial class AttendanceSectionViewModel : ViewModelBase, IChildRecordSection, ISelfFramedSection, IDisposable
{
    /// <summary>
    /// Set by LoadAsync or design data; every loader returns early while it is null.
    /// </summary>
    private HubChild? _child;
    /// <summary>
    /// The grid from the last Rebuild; null before the first build or when no term or child is set,
    /// which makes Move and UpdateSummaries do nothing or blank out.
    /// </summary>
    private AttendanceCalendar? _calendar;
    /// <summary>
    /// Marks of the selected term, fresh or from cache; a quiet reload that fails with no cache
    /// leaves them as they were.
    /// </summary>
    private List<AttendanceMarkRow> _marks = new();
    /// <summary>
    /// Whether a marks list is in hand, including the empty list for a term not yet begun;
    /// ShowCalendar needs it, and a non-quiet failed load with no cache sets it false.
    /// </summary>
    private bool _haveMarks;
    /// <summary>
    /// A one-shot day for the next Rebuild to open; Rebuild clears it. Set by SaveAsync, Today and
    /// design data.
    /// </summary>
    private DateOnly? _wantDay;
    /// <summary>
    /// Set only by ApplyDesignData; it stops network loads, retries and writes.
    /// </summary>
    private bool _design;
    /// <summary>
    /// Non-null while subscribed, which makes StartLiveUpdates a no-op on a second call.
    /// </summary>
    private IDisposable? _live;
    /// <summary>
    /// Created lazily on the UI thread by the first live change.
    /// </summary>
    private DispatcherTimer? _liveDebounce;

    /// <summary>
    /// Covers only the terms phase in LoadAllAsync; marks loads use IsRefreshing instead, so the
    /// calendar stays visible during them.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowSkeleton), nameof(ShowNoTerms), nameof(ShowNotStarted), nameof(ShowCalendar))]
    private bool _isLoading;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowNothingYet))]
    private bool _isRefreshing;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError), nameof(ShowNoTerms))]
    private string? _errorMessage;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStale))]
    private string? _staleNote;

    /// <summary>
    /// Each change runs OnSelectedTermChanged, which clears the open day and loads that term's
    /// marks.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Subtitle), nameof(ShowNotStarted), nameof(ShowCalendar), nameof(NotStartedText), nameof(TermTitle))]
    [NotifyCanExecuteChangedFor(nameof(PreviousTermCommand), nameof(NextTermCommand))]
    private TermOption? _selectedTerm;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection), nameof(SelectedHeading), nameof(SelectedTimetable), nameof(CanEditSelected))]
    [NotifyCanExecuteChangedFor(nameof(SetPresentCommand), nameof(SetLateCommand), nameof(SetAbsentCommand), nameof(ClearDayCommand))]
    private DayCell? _selectedDay;
    /// <summary>A write is in flight; the correction controls are disabled meanwhile.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEditSelected))]
    [NotifyCanExecuteChangedFor(nameof(SetPresentCommand), nameof(SetLateCommand), nameof(SetAbsentCommand), nameof(ClearDayCommand))]
    private bool _isSaving;
    /// <summary>What the last write said when refused or lost (HTTP or network).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSaveError))]
    private string? _saveError;
    /// <summary>
    /// Sent with a SetDay write. Select empties it on every day change, but Rebuild puts it back
    /// when a plain reload reopens the same day.
    /// </summary>
    [ObservableProperty] private string _correctionNote = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowNothingYet))]
    private bool _termHasRecords;

    [ObservableProperty] private string _weekTitle = "";
    [ObservableProperty] private string _weekCaption = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasRate))] private string _termRate = "";
    [ObservableProperty] private string _termCaption = "";

    public bool IsShown => true;
    public string TitleKey => "child-sec-attendance.title";
    public string Title => Loc.T(TitleKey);

    public bool HasRate => TermRate.Length > 0;
    public bool HasError => ErrorMessage is not null;
    public bool HasStale => StaleNote is not null;
    public bool HasSaveError => SaveError is not null;
    public bool HasSelection => SelectedDay is not null;
    public bool ShowSkeleton => IsLoading;
    /// <summary>
    /// Stays false while an error is shown, so a failed load with no cached terms shows the error
    /// rather than the empty state.
    /// </summary>
    public bool ShowNoTerms => !IsLoading && ErrorMessage is null && Terms.Count == 0;
    /// <summary>
    /// This and ShowCalendar both compare the term start with AttendanceClock.Today, so for a
    /// selected term at most one is true; neither is raised by a property change, which is why
    /// NotifyStates raises them.
    /// </summary>
    public bool ShowNotStarted => !IsLoading && SelectedTerm is { } t && t.Start > AttendanceClock.Today;
    public bool ShowCalendar => !IsLoading && _haveMarks && SelectedTerm is { } t && t.Start <= AttendanceClock.Today;

    /// <summary>
    /// The calendar is shown but the term has no marks at all, and no refresh or error is pending.
    /// </summary>
    public bool ShowNothingYet => ShowCalendar && !TermHasRecords && !IsRefreshing && !HasError;
    public bool HasTerms => Terms.Count > 0;

    /// <summary>Attendance may be corrected only with <c>canManageChildren</c>.</summary>
    public bool CanCorrect => Core.Svc.Auth?.Can("canManageChildren") ?? false;

    /// <summary>The correction controls need the permission, an open day and no write in flight.</summary>
    public bool CanEditSelected => CanCorrect && SelectedDay is not null && !IsSaving;
    /// <summary>
    /// Reads the open day's mark count at query time; ClearDayCommand is re-evaluated when the open
    /// day or IsSaving changes.
    /// </summary>
    public bool CanClearSelected => CanEditSelected && SelectedDay!.Marks.Count > 0;

    public ObservableCollection<TermOption> Terms { get; } = new();
    public ObservableCollection<object> Rows { get; } = new();
    public ObservableCollection<SlotLine> SelectedSlots { get; } = new();
    public ObservableCollection<StatChip> TermChips { get; } = new();
    public ObservableCollection<WeekDot> WeekDots { get; } = new();
    /// <summary>
    /// Short names of five consecutive days from a fixed Monday, in the app culture, giving the
    /// Monday-to-Friday column headers.
    /// </summary>
    public IReadOnlyList<string> WeekdayHeaders { get; } = Enumerable.Range(0, 5)
        .Select(i => new DateOnly(2026, 9, 28).AddDays(i).ToString("ddd", Formats.Culture)).ToList();

    public string? Subtitle => SelectedTerm is { } t ? Loc.T("child-sec-attendance.subtitle", t.Label, t.Range) : null;
    public string TermTitle => SelectedTerm?.IsCurrent == true
        ? Loc.T("child-sec-attendance.sum.this_term") : Loc.T("child-sec-attendance.sum.whole_term");
    public string NotStartedText => SelectedTerm is { } t ? Loc.T("child-sec-attendance.empty.not_started", Formats.LongDate(t.Start.ToDateTime(TimeOnly.MinValue))) : "";

    /// <summary>
    /// The long date of the open day, upper-cased in the app culture.
    /// </summary>
    public string SelectedHeading => SelectedDay is { } d
        ? Formats.LongDate(d.Date.ToDateTime(TimeOnly.MinValue)).ToUpper(Formats.Culture) : "";

    /// <summary>
    /// Picks the wording by slot count: 0 gives "not timetabled" with the weekday, 2 gives the
    /// whole day, and any other count names the first slot; for example ["pm"] gives the
    /// lower-cased pm session name.
    /// </summary>
    public string SelectedTimetable => SelectedDay is { } d
        ? (d.ScheduledSlots.Count switch
        {
            0 => Loc.T("child-sec-attendance.detail.not_timetabled", d.Date.ToString("dddd", Formats.Culture)),
            2 => Loc.T("child-sec-attendance.detail.timetabled_all"),
            _ => Loc.T("child-sec-attendance.detail.timetabled_one", SessionName(d.ScheduledSlots[0]).ToLower(Formats.Culture)),
        }) : "";

    /// <summary>The attendance windows from the API; they decide what counts as left early.</summary>
    private AttendanceWindows _windows = AttendanceWindows.Default;

    /// <summary>
    /// Design mode never touches the network. Live updates start only after the first full load has
    /// finished.
    /// </summary>
    public async Task LoadAsync(HubChild child)
    {
        _child = child;
        if (PageViewModel.DesignMode) { ApplyDesignData(); return; }
        await LoadAllAsync();
        StartLiveUpdates();
    }

    /// <summary>Loads the terms and the attendance windows, falling back to the cached terms,
    /// then the marks of the selected term.</summary>
    private async Task LoadAllAsync()
    {
        // Clears the error and stale note up front, so a successful load removes old banners.
        if (_child is null) return;
        IsLoading = true; ErrorMessage = null; StaleNote = null;
        try
        {
            // Both requests start before either is awaited, so they run at the same time; an
            // exception from either is caught below and leaves the terms untouched.
            var termsTask = AttendanceApi.Terms();
            var windowsTask = AttendanceApi.Windows();
            var terms = await termsTask;
            _windows = await windowsTask;
            List<AttendanceTermDate>? termRows = null;
            // A good answer refreshes the cache; a failed one keeps ErrorMessage set but still
            // shows cached terms if there are any.
            if (terms is ApiResult<List<AttendanceTermDate>>.Ok t)
            {
                termRows = t.Value ?? new();
                Core.Svc.Cache.Save(TermsCacheKey, termRows);
            }
            else
            {
                ErrorMessage = terms.ErrorMessage ?? Loc.T("common.load_failed");
                termRows = Core.Svc.Cache.TryLoad<List<AttendanceTermDate>>(TermsCacheKey);
            }
            SetTerms(termRows ?? new());
        }
        catch (Exception ex) { Log.Error("attendance section: load failed", ex); ErrorMessage = Loc.T("common.load_failed"); }
        finally { IsLoading = false; OnPropertyChanged(nameof(ShowNoTerms)); OnPropertyChanged(nameof(HasTerms)); }
        // Runs after the error handling, so cached terms with a selection still get a marks load.
        if (SelectedTerm is not null) await LoadMarksAsync(quiet: false);
    }

    /// <summary>
    /// Keeps usable terms sorted by start and picks the term flagged current, else the latest that
    /// has started, else the first. Example: no current term and today after the starts of the
    /// first two of three terms gives the second.
    /// </summary>
    private void SetTerms(List<AttendanceTermDate> rows)
    {
        var today = AttendanceClock.Today;
        Terms.Clear();
        // Future terms are offered too; the calendar tells the term has not started.
        foreach (var t in rows.Where(t => t.IsUsable).OrderBy(t => t.Start)) Terms.Add(new(t, today));
        var pick = Terms.FirstOrDefault(t => t.IsCurrent)
                   ?? Terms.LastOrDefault(t => t.Start <= today)
                   ?? Terms.FirstOrDefault();
        // Stops OnSelectedTermChanged from starting a marks load, since LoadAllAsync loads right
        // after; the open day is still cleared.
        _suppressTermLoad = true;
        SelectedTerm = pick;
        _suppressTermLoad = false;
    }

    private string TermsCacheKey => "child-attendance.terms";
    /// <summary>
    /// One cache entry per child and term.
    /// </summary>
    private string MarksCacheKey(TermOption t) => "child-attendance." + _child?.Id + "." + t.Term.Id;
    private bool _suppressTermLoad;

    /// <summary>Whether a response may land. A quiet reload can overlap another, and two writes can
    /// overlap each other; the newest one asked is the one whose answer is kept.</summary>
    private int _marksVersion;

    /// <summary>
    /// Clearing the day first disables the correction commands until the new grid has opened a day.
    /// </summary>
    partial void OnSelectedTermChanged(TermOption? value)
    {
        SelectedDay = null;
        if (_suppressTermLoad || value is null) return;
        if (_design) { Rebuild(); return; }
        _ = LoadMarksAsync(quiet: false);
    }

    private async Task LoadMarksAsync(bool quiet)
    {
        if (_child is null || SelectedTerm is not { } term) return;
        // Bumped before the not-started branch too, so an older answer still in flight for another
        // term is dropped.
        var version = ++_marksVersion;
        // A term that has not begun has nothing to read.
        if (term.Start > AttendanceClock.Today)
        {
            // A term not yet begun gets an empty list and no request; ShowNotStarted then shows in
            // place of the calendar.
            _marks = new(); _haveMarks = true; ErrorMessage = StaleNote = null;
            Rebuild(); return;
        }
        // A quiet reload shows no refreshing indicator.
        IsRefreshing = !quiet;
        try
        {
            var result = await AttendanceApi.Marks(_child.Id, term.Start, term.End);
            // A superseded answer also skips the finally block's rebuild, because the version
            // check there fails too.
            if (version != _marksVersion) return;            // an answer the controls already superseded
            if (result is ApiResult<List<AttendanceMarkRow>>.Ok ok)
            {
                _marks = ok.Value ?? new();
                _haveMarks = true; ErrorMessage = StaleNote = null;
                Core.Svc.Cache.Save(MarksCacheKey(term), _marks);
            }
            else
            {
                // The error stays set even when cached marks are used; StaleNote then gives their
                // age.
                ErrorMessage = result.ErrorMessage ?? Loc.T("common.load_failed");
                // Without a cache, a quiet reload keeps the rows already on screen.
                var fromCache = Core.Svc.Cache.TryLoad<List<AttendanceMarkRow>>(MarksCacheKey(term));
                if (fromCache is not null)
                {
                    _marks = fromCache; _haveMarks = true;
                    StaleNote = Core.Svc.Cache.SavedAt(MarksCacheKey(term)) is { } at
                        ? Loc.T("child-sec-attendance.stale", Formats.DateAndTime(at))
                        : Loc.T("child-sec-attendance.stale_unknown");
                }
                else if (!quiet) { _marks = new(); _haveMarks = false; }
            }
        }
        catch (Exception ex)
        {
            Log.Error("attendance section: marks load failed", ex);
            // Only the newest request reports; the marks already held are kept.
            if (version == _marksVersion) ErrorMessage = Loc.T("common.load_failed");
        }
        finally
        {
            // Only the newest request clears the indicator and redraws.
            if (version == _marksVersion) { IsRefreshing = false; Rebuild(); }
        }
    }

    [RelayCommand]
    private async Task Retry()
    {
        if (_design) return;
        // With no terms it runs a full load, which also fetches the windows again; otherwise it
        // reloads the current term's marks with the indicator shown.
        if (Terms.Count == 0) await LoadAllAsync(); else await LoadMarksAsync(false);
    }

    /// <summary>Rebuild the calendar from the loaded marks and open a day.</summary>
    private void Rebuild()
    {
        // With no term or child the grid is emptied and the summaries blanked.
        if (SelectedTerm is not { } term || _child is null)
        {
            Rows.Clear(); _calendar = null; UpdateSummaries(); NotifyStates(); return;
        }
        // A requested day takes priority over the open one. Note and save error are captured now
        // because Select clears them.
        var want = _wantDay ?? SelectedDay?.Date;
        // A plain reload that reopens the same day keeps the note being typed and the last save error.
        DateOnly? reopen = _wantDay is null ? SelectedDay?.Date : null;
        var note = CorrectionNote; var saveError = SaveError;
        _wantDay = null;
        _calendar = AttendanceCalendar.Build(term, _marks, _child.Schedule,
            AttendanceClock.Today, _windows, Select);
        Rows.Clear();
        foreach (var row in _calendar.Rows) Rows.Add(row);
        TermHasRecords = _calendar.Days.Any(d => d.Marks.Count > 0);
        // Open order: the wanted day if selectable, else today, else the last day with marks, else
        // the last selectable day.
        var selectable = _calendar.Days.Where(d => d.IsSelectable).ToList();
        var pick = want is { } w ? selectable.FirstOrDefault(d => d.Date == w) : null;
        pick ??= selectable.FirstOrDefault(d => d.IsToday)
                 ?? selectable.LastOrDefault(d => d.Marks.Count > 0)
                 ?? selectable.LastOrDefault();
        // Clearing first keeps Select from touching a cell of the discarded grid.
        SelectedDay = null; if (pick is not null) Select(pick); else UpdateSummaries();
        // Restored only when a plain reload reopened the same day, never after a requested day.
        if (pick is not null && pick.Date == reopen) { CorrectionNote = note; SaveError = saveError; }
        NotifyStates();
    }

    /// <summary>
    /// These views depend on fields and today's date, which raise no property changes themselves.
    /// </summary>
    private void NotifyStates()
    {
        OnPropertyChanged(nameof(ShowCalendar)); OnPropertyChanged(nameof(ShowNotStarted));
        OnPropertyChanged(nameof(ShowNoTerms));
        OnPropertyChanged(nameof(ShowNothingYet)); OnPropertyChanged(nameof(HasTerms));
    }

    /// <summary>
    /// Switching days drops the previous day's save error and typed note.
    /// </summary>
    private void Select(DayCell cell)
    {
        if (SelectedDay is not null) SelectedDay.IsSelected = false;
        cell.IsSelected = true;
        SelectedDay = cell;
        SaveError = null;
        CorrectionNote = "";
        BuildSlots(cell);
        UpdateSummaries();
    }

    /// <summary>Moves the selection by a number of days, over the days that can be selected.</summary>
    public void Move(int offset)
    {
        if (_calendar is null) return;
        var selectable = _calendar.Days.Where(d => d.IsSelectable).OrderBy(d => d.Date).ToList();
        if (selectable.Count == 0) return;
        if (SelectedDay is null) { Select(selectable[^1]); return; }
        var target = SelectedDay.Date.AddDays(offset);
        var next = offset > 0
            ? selectable.FirstOrDefault(d => d.Date >= target)
            : selectable.LastOrDefault(d => d.Date <= target);
        if (next is not null && next != SelectedDay) Select(next);
    }

    /// <summary>One line per session that day — the timetabled slots and any mark that stands
    /// outside them.</summary>
    private void BuildSlots(DayCell cell)
    {
        SelectedSlots.Clear();
        var slots = cell.ScheduledSlots.Concat(cell.Marks.Select(m => m.TimeSlot ?? "")).Distinct()
            .OrderBy(s => s switch { "am" => 0, "pm" => 1, ""=> 3, _ => 2 }).ToList();
        foreach (var slot in slots)
        {
            // Only the first mark for each slot is shown.
            var m = cell.Marks.FirstOrDefault(r => (r.TimeSlot ?? "") == slot);
            var attended = m?.Attended == true;
            var left = m is not null && AttendanceCalendar.IsLeftEarly(m, _windows);
            var departed = "";
            // A departure time wins; an attended mark without one reads as still here today, or as
            // no departure on other days.
            if (m?.DepartedAt is { } departedAt) departed = Loc.T(left ? "child-sec-attendance.detail.left_early_at" : "child-sec-attendance.detail.left_at", Formats.Time(departedAt));
            else if (attended) departed = Loc.T(cell.IsToday ? "child-sec-attendance.detail.still_here" : "child-sec-attendance.detail.no_departure");
            SelectedSlots.Add(new SlotLine
            {
                Session = SessionName(slot),
                Status = m is null ? Loc.T(cell.IsToday ? "child-sec-attendance.status.expected" : "child-sec-attendance.status.no_record") : StatusName(m),
                Arrived = m?.ArrivedAt is { } a ? Loc.T("child-sec-attendance.detail.arrived_at", Formats.Time(a)) : "",
                Departed = departed,
                Note = m?.Notes?.Trim(),
                LeftEarly = left,
                IsPresent = m?.IsPresent == true || (attended && m?.IsLate != true),
                IsLate = m?.IsLate == true,
                IsAbsent = m?.IsAbsent == true,
            });
        }
    }

    private void UpdateSummaries()
    {
        TermChips.Clear(); WeekDots.Clear();
        var today = AttendanceClock.Today;
        // With no grid, every summary text is blanked and both chip lists stay empty.
        if (_calendar is null) { TermRate = ""; TermCaption = ""; WeekTitle = ""; WeekCaption = ""; return; }
        var term = _calendar.Totals;
        // A null rate gives an empty string, which hides the rate through HasRate.
        TermRate = term.Rate is { } r ? r.ToString("P0", Formats.Culture) : "";
        TermCaption = term.Recorded == 0
            ? Loc.T("child-sec-attendance.sum.term_none")
            : Loc.T("child-sec-attendance.sum.term_caption", term.Attended, term.Recorded);
        TermChips.Add(new() { Label = Loc.T("child-sec-attendance.status.present"), Value = term.Present.ToString(Formats.Culture), IsOk = true });
        TermChips.Add(new() { Label = Loc.T("child-sec-attendance.status.late"), Value = term.Late.ToString(Formats.Culture), IsWarn = true });
        TermChips.Add(new() { Label = Loc.T("child-sec-attendance.status.absent"), Value = term.Absent.ToString(Formats.Culture), IsErr = true });
        TermChips.Add(new() { Label = Loc.T("child-sec-attendance.status.left_early"), Value = term.LeftEarly.ToString(Formats.Culture), IsWarn = true, Tooltip = Loc.T("child-sec-attendance.sum.left_early_tip") });
        TermChips.Add(new() { Label = Loc.T("child-sec-attendance.status.no_record"), Value = term.NoRecord.ToString(Formats.Culture), Tooltip = Loc.T("child-sec-attendance.sum.no_record_tip") });
        // The week the open day belongs to.
        var anchor = SelectedDay?.Date ?? (_calendar.Days.Count > 0 ? _calendar.Days.Max(d => d.Date) : today);
        var monday = AttendanceClock.Monday(anchor);
        // Monday up to, but not including, the following Saturday.
        var week = _calendar.Days.Where(d => d.Date >= monday && d.Date < monday.AddDays(5)).OrderBy(d => d.Date).ToList();
        WeekTitle = week.Any(d => d.IsToday) || AttendanceClock.Monday(today) == monday
            ? Loc.T("child-sec-attendance.sum.this_week") : Loc.T("child-sec-attendance.sum.week_of", TermOption.Short(monday)).ToUpper(Formats.Culture);
        foreach (var d in week) WeekDots.Add(new()
        {
            Label = d.Date.ToString("ddd", Formats.Culture),
            Tooltip = d.Tooltip.Length > 0 ? d.Tooltip : Formats.LongDate(d.Date.ToDateTime(TimeOnly.MinValue)),
            IsPresent = d.IsPresent, IsLate = d.IsLate, IsAbsent = d.IsAbsent, IsNoRecord = d.IsNoRecord,
            IsQuiet = !d.IsSession || d.IsOff || d.IsExpected, IsToday = d.IsToday,
        });
        var done = TermTotals.From(week, today);
        // Counts session days that are timetabled or marked and that are either past or marked.
        // Example: Mon to Fri timetabled, today Wednesday, only Mon and Tue marked gives 2.
        var inWeek = week.Count(d => d.IsSession && (d.IsTimetabled || d.Marks.Count > 0) && (d.Date < today || d.Marks.Count > 0));
        var parts = new List<string>
        {
            Loc.T(week.Any(d => d.IsFuture || d.IsToday) ? "child-sec-attendance.sum.week_so_far" : "child-sec-attendance.sum.week_done", done.Attended, inWeek),
        };
        if (done.Late > 0) parts.Add(Loc.T("child-sec-attendance.sum.n_late", done.Late));
        if (done.Absent > 0) parts.Add(Loc.T("child-sec-attendance.sum.n_absent", done.Absent));
        if (done.LeftEarly > 0) parts.Add(Loc.T("child-sec-attendance.sum.n_left_early", done.LeftEarly));
        // The late, absent and left-early parts appear only when non-zero.
        WeekCaption = inWeek == 0 ? Loc.T("child-sec-attendance.sum.week_none") : string.Join(" · ", parts);
    }

    /// <summary>
    /// Terms are sorted by start, so previous means earlier.
    /// </summary>
    private bool CanPreviousTerm() => SelectedTerm is { } t && Terms.IndexOf(t) > 0;
    private bool CanNextTerm() => SelectedTerm is { } t && Terms.IndexOf(t) < Terms.Count - 1;

    [RelayCommand(CanExecute = nameof(CanPreviousTerm))]
    private void PreviousTerm() { SelectedTerm = Terms[Terms.IndexOf(SelectedTerm!) - 1]; }
    [RelayCommand(CanExecute = nameof(CanNextTerm))]
    private void NextTerm() { SelectedTerm = Terms[Terms.IndexOf(SelectedTerm!) + 1]; }

    [RelayCommand]
    private void Today()
    {
        var today = AttendanceClock.Today;
        // Looks for the current term, else the latest started one; with neither, nothing happens.
        var current = Terms.FirstOrDefault(t => t.IsCurrent) ?? Terms.LastOrDefault(t => t.Start <= today);
        if (current is null) return;
        // Switching term starts a load, and _wantDay makes that load's Rebuild open today if it is
        // selectable.
        if (current != SelectedTerm) { _wantDay = today; SelectedTerm = current; return; }
        var cell = _calendar?.Days.FirstOrDefault(d => d.IsToday && d.IsSelectable)
                   ?? _calendar?.Days.Where(d => d.IsSelectable).LastOrDefault();
        if (cell is not null) Select(cell);
    }

    // ------------ Corrections ------------
    // A write replaces the day's marks or clears them; after one that succeeded the register
    // is read once more and the same day is opened again.

    [RelayCommand(CanExecute = nameof(CanEditSelected))] private Task SetPresent() => SetDayAsync("present");
    [RelayCommand(CanExecute = nameof(CanEditSelected))] private Task SetLate() => SetDayAsync("late");
    [RelayCommand(CanExecute = nameof(CanEditSelected))] private Task SetAbsent() => SetDayAsync("absent");

    /// <summary>
    /// The guard repeats the command's check because the state may have changed since the command
    /// last evaluated it. Confirmation is asked only when the day already has marks.
    /// </summary>
    private async Task SetDayAsync(string status)
    {
        if (!CanEditSelected || _child is not { } child || SelectedDay is not { } day || _design) return;
        var date = Formats.LongDate(day.Date.ToDateTime(TimeOnly.MinValue));
        var label = Loc.T("child-sec-attendance.status." + status);
        if (day.Marks.Count > 0 && !await Core.Svc.Dialogs.ConfirmAsync(
                Loc.T("child-sec-attendance.confirm.set.title", label),
                Loc.T("child-sec-attendance.confirm.set.body", child.Name, date, label),
                Loc.T("child-sec-attendance.confirm.set.go", label))) return;
        // The sessions this day holds, so each gets a mark: what was scheduled plus any on record.
        var slots = day.ScheduledSlots.Concat(day.Marks.Select(m => m.TimeSlot))
            .Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
        // The note is read when the write runs, after confirmation. Null or empty slots are
        // dropped; for example scheduled ["am"] with a "pm" mark sends ["am","pm"].
        await SaveAsync(day, () => AttendanceApi.SetDay(child.Id, day.Date, slots, status, CorrectionNote),
            Loc.T("child-sec-attendance.saved.set", label, date));
    }

    [RelayCommand(CanExecute = nameof(CanClearSelected))]
    private async Task ClearDay()
    {
        // Clearing always asks for confirmation, since it only runs on a day that has marks.
        if (!CanClearSelected || _child is not { } child || SelectedDay is not { } day || _design) return;
        var date = Formats.LongDate(day.Date.ToDateTime(TimeOnly.MinValue));
        if (!await Core.Svc.Dialogs.ConfirmAsync(Loc.T("child-sec-attendance.confirm.clear.title"),
                Loc.T("child-sec-attendance.confirm.clear.body", child.Name, date),
                Loc.T("child-sec-attendance.confirm.clear.go"), null, true)) return;
        await SaveAsync(day, () => AttendanceApi.ClearDay(child.Id, day.Date, true), Loc.T("child-sec-attendance.saved.clear", date));
    }

    /// <summary>
    /// The write returns null on success or the refusal text. IsSaving stays true through the
    /// follow-up reload, which also makes the live debounce skip its own reload meanwhile.
    /// </summary>
    private async Task SaveAsync(DayCell day, Func<Task<string?>> write, string done)
    {
        IsSaving = true; SaveError = null;
        try
        {
            var error = await write();
            if (error is not null) { SaveError = error; return; }
            Core.Svc.Toast?.Show(done, ToastKind.Success);
            _wantDay = day.Date;
            // Quiet, so a failed reload keeps the rows on screen; _wantDay reopens the corrected
            // day.
            await LoadMarksAsync(quiet: true);          // one fresh read, then redraw
        }
        catch (Exception ex)
        {
            Log.Error("attendance section: correction failed", ex);
            SaveError = Loc.T("child-sec-attendance.error.save_failed");
        }
        finally { IsSaving = false; }
    }

    // ------------ Live updates ------------
    // A change to attendance reloads the marks quietly after a short pause. The subscription
    // lasts until Dispose.

    private void StartLiveUpdates()
    {
        if (_live is not null) return;
        // A weak reference, so the subscription does not keep the view model alive; once it is
        // collected the callback does nothing.
        var weak = new WeakReference<AttendanceSectionViewModel>(this);
        _live = Core.Svc.Realtime.Subscribe("attendance", () =>
        {
            if (weak.TryGetTarget(out var vm)) vm.OnLiveChange();
        });
    }

    /// <summary>
    /// The callback is posted to the UI thread. Each change restarts the two-second timer, so a
    /// burst gives one reload two seconds after the last change.
    /// </summary>
    private void OnLiveChange() => Dispatcher.UIThread.Post(() =>
    {
        _liveDebounce ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // Removing before adding keeps exactly one handler attached.
        _liveDebounce.Tick -= OnLiveDebounceTick;
        _liveDebounce.Tick += OnLiveDebounceTick;
        _liveDebounce.Stop();
        _liveDebounce.Start();
    });

    private void OnLiveDebounceTick(object? _, EventArgs __)
    {
        // Stopped so each restart gives a single tick.
        _liveDebounce!.Stop();
        // A tick during a save or full load is dropped; those paths read the register themselves.
        if (!IsSaving && !IsLoading) _ = LoadMarksAsync(quiet: true);
    }

    public void Dispose()
    {
        _live?.Dispose(); _live = null;
        _liveDebounce?.Stop();
    }

    /// <summary>
    /// Any slot other than "am" or "pm", including "", is named as the whole day.
    /// </summary>
    public static string SessionName(string slot) => slot switch
    {
        "am" => Loc.T("child-sec-attendance.slot.am"), "pm" => Loc.T("child-sec-attendance.slot.pm"), _ => Loc.T("child-sec-attendance.slot.day"),
    };

    /// <summary>The status word for a stored row. An "expected" mark with an arrival time reads
    /// as present.</summary>
    private static string StatusName(AttendanceMarkRow m) => m.Status switch
    {
        "present" => Loc.T("child-sec-attendance.status.present"), "late" => Loc.T("child-sec-attendance.status.late"), "absent" => Loc.T("child-sec-attendance.status.absent"),
        "expected" => m.ArrivedAt is not null ? Loc.T("child-sec-attendance.status.present") : Loc.T("child-sec-attendance.status.expected"),
        _ => Loc.T("child-sec-attendance.status.recorded"),
    };

    /// <summary>Design-only data; <c>ATT_DESIGN_STATE</c> picks the state shown.</summary>
    public void ApplyDesignData()
    {
        // Design states come from an environment variable; without one, the default state opens a
        // fixed day.
        _design = true;
        var state = Environment.GetEnvironmentVariable("ATT_DESIGN_STATE");
        // Anchor "now" inside the designed term.
        AttendanceClock.FixedNow = new DateTimeOffset(2026, 9, 30, 10, 24, 0, TimeSpan.FromHours(1));
        _child ??= AttendanceDesign.Child();
        // The loading state stops before any terms or marks are set.
        if (state == "loading") { IsLoading = true; return; }
        if (state == "noterms") { SetTerms(new()); IsLoading = false; NotifyStates(); return; }
        _windows = AttendanceWindows.Default;
        _marks = AttendanceDesign.Marks(_child.Id);
        _haveMarks = true;
        SetTerms(AttendanceDesign.Terms());
        // Setting the term here runs OnSelectedTermChanged, which rebuilds locally because _design
        // is set.
        if (state == "future") SelectedTerm = Terms.LastOrDefault();
        if (state == "past") SelectedTerm = Terms.ElementAtOrDefault(1);
        if (state == "empty") _marks = new();
        if (state == "error") { ErrorMessage = Loc.T("child-sec-attendance.design.offline"); StaleNote = Loc.T("child-sec-attendance.stale", Formats.DateAndTime(new DateTime(2026, 9, 30, 9, 14, 0))); }
        // Show the open day for the states that have one.
        _wantDay = (state is null or "error") ? new DateOnly(2026, 9, 17) : null;
        Rebuild();
    }
}
