using Avalonia.Media;
using Controls = Avalonia.Controls;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Brokers;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using System.Linq;

namespace ZalvoVo.Desktop.Features.Admin.StaffAttendance;

// Who on the team has been in today (and when), who's away, and who arrived late — a live read-only view of attendance already collected on the hub site.
[NavFeature("admin-staff-attendance", TitleKey = "admin-staff-attendance.nav",
    Icon = "ClockCheckOutline", Section = NavSection.Overview, Order = 60,
    Roles = new[] { "admin", "support", "hr" }, Hidden = true)]
public sealed partial class StaffAttendanceViewModel : PageViewModel
{
    protected override string TitleKey => "admin-staff-attendance.title";
    public override string Subtitle => Loc.T("admin-staff-attendance.subtitle");

    // The whole week's raw marks for every staff member.
    private List<StaffAttendanceMark> _weekMarks = new();
    // user_id -> full name, from list-staff and, for an admin, from people.list.
    private Dictionary<string, string> _names = new();
    // The active roster's ids, kept in the order list-staff returned them for the day-view table; distinct
    // from _names, which can also hold departed people no longer on it.
    private List<string> _rosterIds = new();
    // Whether list-staff answered, so the not-in count can be trusted.
    private bool _rosterKnown;

    // ---- View state --------------------------------------------------
    [ObservableProperty] private DateTime? _selectedDate;            // CalendarDatePicker
    [ObservableProperty] private bool _showWeek;                      // DAY/WEEK segmented toggle
    // The week the loaded marks cover; a date pick inside it redraws without refetching.
    private DateOnly? _loadedWeek;
    private System.IDisposable? _live;
    private bool _suppressDateReload;

    public StaffAttendanceViewModel()
    {
        // Assigns the field, not the property, so OnSelectedDateChanged and its fetch do not run
        // during construction.
        _selectedDate = Today.ToDateTime(TimeOnly.MinValue);
    }

    // Visibility is derived from the model rather than stored, so it can't drift out of sync.
    public bool ShowDay => !ShowWeek;
    public bool IsToday => Day == Today;
    /// <summary>Refetches only when the new date falls outside the loaded week (a pick within it just redraws
    /// the table from the loaded marks).</summary>
    partial void OnSelectedDateChanged(DateTime? value)
    {
        OnPropertyChanged(nameof(IsToday));
        OnPropertyChanged(nameof(OnSiteLabel));
        if (_suppressDateReload) return;    // design data sets the date without reloading
        // Setting the property re-enters this handler with today's date, which then reloads or
        // redraws.
        if (value is null) { SelectedDate = Today.ToDateTime(TimeOnly.MinValue); return; }   // cleared — snap back to today
        if (_loadedWeek == WeekStart(Day) || DesignMode) Rebuild();   // same-week pick re-reads the loaded marks; design mode never fetches
        else if (!IsLoading) RefreshCommand.Execute(null);
    }

    // ---- Day view ----------------------------------------------------
    public ObservableCollection<StaffDayRow> DayRows { get; } = new();
    [ObservableProperty] private int _signedInCount;
    [ObservableProperty] private int _onSiteCount;
    [ObservableProperty] private int _lateCount;
    [ObservableProperty] private int _notInCount;
    [ObservableProperty] private bool _rosterAvailable;
    /// <summary>The day view's long-date heading.</summary>
    [ObservableProperty] private string _dayHeading = "";

    // Day table over DayRows, week table over WeekRows.
    public bool ShowDayTable => ShowDay && HasDayRows;
    /// <summary>Label for the on-site count: today it counts who is still on site, on other days who never signed out.</summary>
    public string OnSiteLabel => IsToday ? Loc.T("admin-staff-attendance.stat.on_site") : Loc.T("admin-staff-attendance.stat.no_sign_out");

    // ---- Week view ---------------------------------------------------
    public ObservableCollection<StaffWeekRow> WeekRows { get; } = new();
    [ObservableProperty] private string _weekHeading = "";
    [ObservableProperty] private string[] _weekHeaders = new string[5];  // Mon..Fri
    public bool ShowWeekTable => ShowWeek && HasWeekRows;

    // ---- Filter ------------------------------------------------------
    [ObservableProperty] private string _query = "";
    public bool HasQuery => Query.Length > 0;

    // ---- Empty state -------------------------------------------------
    [ObservableProperty] private bool _hasDayRows;
    [ObservableProperty] private bool _hasWeekRows;
    public bool ShowNoMatches => ErrorMessage is null && !IsLoading && !IsEmpty && HasQuery
            && (ShowWeek ? !HasWeekRows : !HasDayRows);
    public bool ShowDayEmpty => ErrorMessage is null && !IsLoading && !HasQuery && ShowDay && !HasDayRows;
    public bool ShowWeekEmpty => ErrorMessage is null && !IsLoading && !HasQuery && ShowWeek && !HasWeekRows;

    // ---- Export ------------------------------------------------------
    [ObservableProperty] private bool _isExporting;

    /// <summary>"Today": the fixed design clock in design mode, otherwise Formats.Today — the default for both
    /// the day view and the week it loads.</summary>
    private DateOnly Today =>
        DesignMode ? DateOnly.FromDateTime(DesignNow) : DateOnly.FromDateTime(Formats.Today);
    private DateOnly Day => SelectedDate is { } d ? DateOnly.FromDateTime(d) : Today;
    // Maps Sunday (0) to 6 and Monday (1) to 0, so weeks always start on Monday; a Wednesday steps
    // back 2 days, and a Sunday steps back 6 to the Monday before it.
    private static DateOnly WeekStart(DateOnly d) => d.AddDays(-(((int)d.DayOfWeek + 6) % 7));   // Monday
    // Fixed wall clock for the design-mode seed.
    private static DateTime DesignNow => new(2026, 9, 30, 11, 20, 0);   // a Wednesday

    protected override async Task LoadAsync()
    {
        // _names stays empty when both calls fail or return no names, so the next load asks again.
        if (_names.Count == 0) await LoadNamesAsync();   // names are loaded once per page, not per refresh
        // Refetch (at most three times) when the selected day moved to another week while the request was in flight.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // Recomputed on each pass from the current selection, so a date picked during the
            // request is picked up here.
            var week = WeekStart(Day);
            var r = await Svc.Api.GetAsync<List<StaffAttendanceMark>>(
                $"staff_attendance?select=staff_id,date,status,time_slot,arrived_at,departed_at&date=gte.{StaffAttendanceTime.Iso(week)}&date=lte.{StaffAttendanceTime.Iso(week.AddDays(6))}&order=date.asc");
            // On failure the previous marks and _loadedWeek stay as they were, and Rebuild does
            // not run.
            if (r is not ApiResult<List<StaffAttendanceMark>>.Ok ok) { ErrorMessage = r.ErrorMessage ?? Loc.T("common.load_failed"); return; }
            _weekMarks = ok.Value ?? new();
            _loadedWeek = week;   // the week this board covers — the next date pick compares to it
            if (WeekStart(Day) == week) break;
        }
        Rebuild();
    }

    private async Task LoadNamesAsync()
    {
        // list-staff gives the roster; people.list (admins only) fills in names for anyone else in the history.
        var staffTask = new Broker(Svc.Api, "hr-actions").CallAsync<StaffAttendanceStaffList>("list-staff");
        var peopleTask = Svc.Auth.IsAdmin ? Svc.People.CallAsync<PeopleListResponse>("people.list") : null;
        await Task.WhenAll(peopleTask is null ? new Task[] { staffTask } : new Task[] { staffTask, peopleTask });
        var names = new Dictionary<string, string>();
        if (peopleTask?.Result.ValueOrDefault?.People is { } people)
            foreach (var p in people)
                if (!string.IsNullOrWhiteSpace(p.FullName)) names[p.UserId] = p.FullName;
        // Runs after the people.list pass, so a list-staff name wins over a people.list name for
        // the same id.
        if (staffTask.Result.ValueOrDefault?.Staff is { } staff)
        {
            foreach (var s in staff) if (!string.IsNullOrWhiteSpace(s.Name)) names[s.UserId] = s.Name;
            // Distinct, so a repeated id gives one day row and one not-in count.
            _rosterIds = staff.Select(s => s.UserId).Distinct().ToList();
            _rosterKnown = true;
        }
        _names = names;
    }

    // ---- Live updates ------------------------------------------------
    public override void OnActivated()
    {
        if (DesignMode) return;
        // The ??= keeps repeated activations from stacking subscriptions; the refresh is posted to
        // the UI thread because it rebuilds bound collections.
        _live ??= Svc.Realtime.Subscribe("staff_attendance", () =>
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() => RefreshCommand.Execute(null)));
    }
    // Disposing here means the next OnActivated subscribes afresh.
    public override void OnDeactivated() { _live?.Dispose(); _live = null; }

    // ---- View toggle / navigation ------------------------------------
    [RelayCommand] private void PreviousDay() => SelectedDate = Day.AddDays(-1).ToDateTime(TimeOnly.MinValue);
    [RelayCommand] private void NextDay() => SelectedDate = Day.AddDays(1).ToDateTime(TimeOnly.MinValue);
    [RelayCommand] private void GoToday() => SelectedDate = Today.ToDateTime(TimeOnly.MinValue);
    /// <summary>"Day" segment tap.</summary>
    [RelayCommand] private void ShowDayView() => ShowWeek = false;
    /// <summary>"Week" segment tap.</summary>
    [RelayCommand] private void ShowWeekView() => ShowWeek = true;
    [RelayCommand] private void ClearSearch() => Query = "";

    // The derived visibility properties are re-notified whenever the mode or row presence changes.
    /// <summary>Query change — HasQuery + re-filter of both tables.</summary>
    partial void OnQueryChanged(string value) { OnPropertyChanged(nameof(HasQuery)); Rebuild(); }
    partial void OnShowWeekChanged(bool value) => NotifyVisibility();
    partial void OnHasDayRowsChanged(bool value) => NotifyVisibility();
    partial void OnHasWeekRowsChanged(bool value) => NotifyVisibility();
    private void NotifyVisibility()
    {
        OnPropertyChanged(nameof(ShowDay));
        OnPropertyChanged(nameof(ShowDayTable));
        OnPropertyChanged(nameof(ShowWeekTable));
        OnPropertyChanged(nameof(ShowNoMatches));
        OnPropertyChanged(nameof(ShowDayEmpty));
        OnPropertyChanged(nameof(ShowWeekEmpty));
    }

    private string NameOf(string? id) => id is not null && _names.TryGetValue(id, out var n) ? n : Loc.T("admin-staff-attendance.unknown_name");
    // A query of only spaces makes HasQuery true but matches every name, since the trimmed text is
    // empty.
    private bool Matches(string name) => Query.Length == 0 || name.Contains(Query.Trim(), StringComparison.CurrentCultureIgnoreCase);

    private void Rebuild()
    {
        var week = WeekStart(Day);
        var iso = StaffAttendanceTime.Iso(Day);
        DayHeading = Formats.LongDate(Day.ToDateTime(TimeOnly.MinValue));
        WeekHeading = Loc.T("admin-staff-attendance.week.heading", Formats.DayMonth(week), Formats.DayMonth(week.AddDays(4)));
        WeekHeaders = Enumerable.Range(0, 5).Select(i => { var d = week.AddDays(i); return $"{Formats.Weekday(d, true)} {d.Day.ToString(CultureInfo.CurrentCulture)}"; }).ToArray();
        // The selected day's marks, straight off the loaded week.
        var todays = _weekMarks.Where(m => m.Date == iso).GroupBy(m => m.StaffId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // The union gives a row to roster members with no marks today (no times, not on site, not
        // late) and to anyone who marked in but is off the roster.
        var dayRows = todays.Keys.Union(_rosterIds).Select(id =>
        {
            var marks = todays.TryGetValue(id, out var t) ? t : new List<StaffAttendanceMark>();
            var worked = marks.Where(m => m.Worked is not null).Aggregate(TimeSpan.Zero, (acc, m) => acc + m.Worked!.Value);
            // A single mark with no departure keeps the person on site, even if another slot was
            // closed.
            return new StaffDayRow
            {
                StaffId = id, Name = NameOf(id),
                FirstIn = marks.Min(m => m.Arrived), LastOut = marks.Max(m => m.Departed),
                OnSite = marks.Any(m => m.Departed is null),
                IsLate = marks.Any(m => m.IsLate),
                Slots = string.Join(", ", marks.Select(m => (m.TimeSlot ?? "").ToUpperInvariant())
                    .Where(s => s.Length > 0).Distinct().OrderBy(s => s)),
                Worked = worked > TimeSpan.Zero ? worked : null,
            };
        }).ToList();
        // These counts run over all day rows before the search filter, so typing a query never
        // changes them.
        SignedInCount = dayRows.Count(r => r.SignedIn);
        OnSiteCount = dayRows.Count(r => r.OnSite);
        LateCount = dayRows.Count(r => r.IsLate);
        // A roster id counts as not in unless its row signed in; people off the roster never add
        // to this count.
        NotInCount = _rosterIds.Count(id => !dayRows.Any(r => r.StaffId == id && r.SignedIn));
        // The not-in count is only meaningful when the roster loaded.
        RosterAvailable = _rosterKnown;

        Fill(DayRows, dayRows.Where(r => Matches(r.Name)).OrderBy(r => r.SortStatus).ThenBy(r => r.SortName));   // status tier first, then name
        HasDayRows = DayRows.Count > 0;

        // Week view: one cell per weekday — first in, last out ("…" while still on site), late flag.
        var weekRows = _weekMarks.GroupBy(m => m.StaffId).Select(g =>
        {
            var cells = new StaffWeekCell[5];
            for (var i = 0; i < 5; i++)
            {
                var dIso = StaffAttendanceTime.Iso(week.AddDays(i));
                var cell = g.Where(m => m.Date == dIso).ToList();
                if (cell.Count == 0) { cells[i] = new(); continue; }
                DateTimeOffset? first = cell.Min(m => m.Arrived);
                // Any open mark leaves the day's last out empty, shown as "…", even if another
                // slot was closed.
                DateTimeOffset? last = cell.Any(m => m.Departed is null) ? null : cell.Max(m => m.Departed);
                cells[i] = new StaffWeekCell { In = StaffAttendanceTime.Time(first), Out = last is not null ? StaffAttendanceTime.Time(last) : "…", IsLate = cell.Any(m => m.IsLate) };
            }
            return new StaffWeekRow
            {
                StaffId = g.Key, Name = NameOf(g.Key), Days = cells,
                DaysIn = g.Where(m => m.Date is { Length: 10 } d && int.TryParse(d[8..], out _)).Select(m => m.Date).Distinct().Count(),
                Late = g.Where(m => m.IsLate).Select(m => m.Date).Distinct().Count(),
                Worked = g.Where(m => m.Worked is not null).Aggregate(TimeSpan.Zero, (acc, m) => acc + m.Worked!.Value),
            };
        }).ToList();
        Fill(WeekRows, weekRows.Where(r => Matches(r.Name)).OrderBy(r => r.SortName));
        HasWeekRows = WeekRows.Count > 0;

        // Uses the unfiltered rows, so with a non-empty roster IsEmpty is always false.
        IsEmpty = dayRows.Count == 0 && weekRows.Count == 0;   // before NotifyVisibility, so ShowDayEmpty/ShowWeekEmpty see the fresh counts
        NotifyVisibility();   // ShowNoMatches/ShowDayEmpty/ShowWeekEmpty are computed — re-evaluated once per refresh
    }

    private static void Fill<T>(ObservableCollection<T> target, System.Collections.Generic.IEnumerable<T> items)
    { target.Clear(); foreach (var i in items) target.Add(i); }

    // ---- CSV ---------------------------------------------------------
    [RelayCommand]
    private async Task ExportCsv()
    {
        // Stops a second export from starting while one is still saving.
        if (IsExporting) return;
        IsExporting = true;
        try
        {
            var week = WeekStart(Day);
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(",", new[] {
                Loc.T("admin-staff-attendance.csv.date"), Loc.T("admin-staff-attendance.csv.name"), Loc.T("admin-staff-attendance.csv.slot"),
                Loc.T("admin-staff-attendance.csv.status"), Loc.T("admin-staff-attendance.csv.arrived"), Loc.T("admin-staff-attendance.csv.departed"), Loc.T("admin-staff-attendance.csv.minutes") }.Select(Csv)));
            // Exports every loaded mark for the week, weekend included, regardless of the search
            // query.
            foreach (var m in _weekMarks.OrderBy(m => m.Date).ThenBy(m => NameOf(m.StaffId)).ThenBy(m => m.TimeSlot))
                sb.AppendLine(string.Join(",", new[] {
                    m.Date, NameOf(m.StaffId), (m.TimeSlot ?? "").ToUpperInvariant(), m.Status ?? "",
                    m.Arrived is { } arrived ? Formats.ToLocal(arrived).ToString("HH:mm", CultureInfo.InvariantCulture) : "",
                    m.Departed is { } departed ? Formats.ToLocal(departed).ToString("HH:mm", CultureInfo.InvariantCulture) : "",
                    m.Worked is { } w ? ((int)Math.Round(w.TotalMinutes)).ToString(CultureInfo.InvariantCulture) : "" }.Select(Csv)));
            // The UTF-8 byte order mark lets spreadsheet apps read non-ASCII names correctly.
            var bytes = new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes(sb.ToString())).ToArray();
            var filename = Loc.T("admin-staff-attendance.csv.filename", StaffAttendanceTime.Iso(week));
            var saved = await Svc.Files.SaveAsync(filename, bytes, Loc.T("admin-staff-attendance.csv.type"), "*.csv");
            // No toast is shown when SaveAsync returns null.
            if (saved is not null)
                Svc.Toast.Show(Loc.T("admin-staff-attendance.csv.saved"), ToastKind.Success);
        }
        catch (Exception ex)
        {
            Log.Error("Staff attendance CSV export failed", ex);
            Svc.Toast.Show(Loc.T("admin-staff-attendance.csv.failed"), ToastKind.Error);
        }
        finally { IsExporting = false; }
    }

    private static string Csv(string s)
    {
        // CSV injection guard: a cell the admin OPENS in Excel must not be able to run as a formula.
        if (s.Length > 0 && "=+-@\t\r".Contains(s[0])) s = "'" + s;   // neutralise a spreadsheet formula
        // Only cells with a comma, quote or line break are quoted, with inner quotes doubled: a"b
        // becomes "a""b".
        return s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    // ---- DesignMode (ui-review) --------------------------------------
    // Default to the day view.
    public override void ApplyDesignData()
    {
        // With the flag set, only the two notifications above the check run; no load starts.
        _suppressDateReload = true;       // the initial pick would otherwise reload
        SelectedDate = DesignNow.Date;       // a Wednesday
        _suppressDateReload = false;
        var names = new[] {
            ("s1","Amelia Hughes"),("s2","Oliver Khan"),("s3","Grace Okafor"),("s4","Noah Patel"),
            ("s5","Isla Brennan"),("s6","Leo Fitzgerald"),("s7","Mia Rowlands"),("s8","Harry Osei"),
            ("s9","Freya Lindqvist"),("s10","Jacob Muir")};
        _names = names.ToDictionary(p => p.Item1, p => p.Item2);
        _rosterIds = names.Select(p => p.Item1).ToList();
        _rosterKnown = true;

        // Mon–Wed, with Wednesday as today — exercises both views, off-site and late rows.
        var week = WeekStart(DateOnly.FromDateTime(DesignNow));
        // A fixed seed, so the design snapshot comes out the same on every run.
        var rnd = new Random(7);
        var marks = new List<StaffAttendanceMark>();
        for (var d = 0; d < 3; d++)
        {
            var day = week.AddDays(d);
            var isToday = d == 2;
            foreach (var (id, _) in names)
            {
                // s9 and s10 stay on the roster with no marks today, so the design day shows two
                // not in.
                if (id is "s9" or "s10" && isToday) continue;        // not in today yet
                if (!isToday && rnd.Next(10) == 0) continue;          // off-site that day
                var late = rnd.Next(7) == 0;
                // On-time arrivals fall between 07:30 and 08:29; late ones, shifted by 70 minutes,
                // between 08:40 and 09:39.
                var arrived = new TimeOnly(7, 30).AddMinutes(rnd.Next(0, 60) + (late ? 70 : 0));
                // Departures fall between 16:00 and 17:49.
                var departed = new TimeOnly(16, 0).AddMinutes(rnd.Next(0, 110));
                // Today's leavers depart at 10:45, before the 11:20 design clock.
                var onSite = isToday && id is not "s6" and not "s7";   // s6 and s7 have already left by the snapshot
                marks.Add(new StaffAttendanceMark { StaffId = id, Date = StaffAttendanceTime.Iso(day), Status = late ? "late" : "present", TimeSlot = "am",
                    ArrivedAt = new DateTimeOffset(day.ToDateTime(arrived), TimeSpan.FromHours(1)).ToString("o", CultureInfo.InvariantCulture),
                    DepartedAt = onSite ? null : new DateTimeOffset(day.ToDateTime(isToday ? new TimeOnly(10, 45) : departed), TimeSpan.FromHours(1)).ToString("o", CultureInfo.InvariantCulture) });
            }
        }
        _weekMarks = marks;
        _loadedWeek = week;   // same-week picks redraw from the seeded marks
        Rebuild();
    }
}
