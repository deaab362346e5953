using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Features.Admin.StaffAttendance;
using ZalvoVo.Desktop.Features.Panic;

namespace ZalvoVo.Desktop.Features.Home;

/// <summary>
/// The HR / DSL Home: staff attendance for the school day, staff absences awaiting a decision,
/// and any open panic alert. Home shows what is outstanding and opens Absence Approvals for every change.
/// </summary>
public sealed class HrSnapshot : HomeSnapshot
{
    /// <summary>Leave requests still waiting on a decision.</summary>
    public List<HomeAbsenceRequest> Pending { get; set; } = new();

    /// <summary>Decided leave; the Home counts the approved requests that cover today.</summary>
    public List<HomeAbsenceRequest>? History { get; set; }

    public List<StaffAttendanceStaffMember>? Staff { get; set; }

    /// <summary>Today's staff arrivals — each carries its attendance <c>status</c>.</summary>
    public List<HomeStaffMark>? StaffMarks { get; set; }

    public List<PanicAlertRow>? Panics { get; set; }
}

public sealed partial class HrDashboardViewModel : HomeDashboard<HrSnapshot>
{
    /// <summary>How many requests to show before «+N more» — they are the urgent fact, not a full inbox.</summary>
    private const int MaxRows = 8;

    protected override string CacheKey => "home.hr";
    public override string Subtitle => Loc.T("home.subtitle.hr");
    public override IReadOnlyList<string> LiveTables { get; } =
        ["absence_requests", "staff_attendance", "panic_alerts"];

    public ObservableCollection<AbsenceRow> Requests { get; } = new();
    [ObservableProperty] private int _moreRequests;

    /// <summary>
    /// Opens Absence Approvals, HR's workspace; it can only run where that workspace is available.
    /// </summary>
    public IRelayCommand OpenApprovals { get; }

    public bool CanOpenApprovals { get; }

    public HrDashboardViewModel()
    {
        var approvals = HomeRoutes.AbsenceApprovals;
        CanOpenApprovals = approvals.IsAvailable;
        // CanOpenApprovals is read once at construction, but the command re-reads IsAvailable each
        // time it is asked.
        OpenApprovals = new RelayCommand(approvals.Go, () => approvals.IsAvailable);
    }

    protected override async Task<(HrSnapshot? Snapshot, FetchError? Error)> FetchAsync()
    {
        var pending = HomeApi.PendingAbsence();
        var history = HomeApi.AbsenceHistory();
        var staff = HomeApi.StaffList();
        var marks = HomeApi.StaffMarks(HomeToday.Iso);
        var panics = HomeApi.OpenPanics();
        // All five requests run at once. Each Result is read only after WhenAll, so reading it
        // never blocks.
        await Task.WhenAll(pending, history, staff, marks, panics);

        // Only the approval inbox is mandatory — it is the Home's whole point. The people
        // facts beneath it degrade on their own.
        if (pending.Result.ValueOrDefault is not { } p) return (null, FetchError.From(pending.Result));
        // An optional list stays null when its own fetch failed. Render shows null as
        // "unavailable", which is different from a real zero.
        return (new HrSnapshot
        {
            Pending    = p.Requests,
            History    = history.Result.ValueOrDefault?.Requests,
            Staff      = staff.Result.ValueOrDefault?.Staff,
            StaffMarks = marks.Result.ValueOrDefault,
            Panics     = panics.Result.ValueOrDefault,
        }, null);
    }

    protected override void Render(HrSnapshot s)
    {
        // Every count compares against the snapshot's own business date, never the device's
        // local date — the two disagree around midnight or on a skewed clock.
        var today = HomeToday.ParseDate(s.Day) ?? HomeToday.Date;

        // A null panic list renders as no rows.
        HomeDashboard.Fill(Panics, (s.Panics ?? []).Select(p => new PanicRow(p)));

        // Counts, not lists: the full rosters live in the attendance register one click away.
        var inIds   = s.StaffMarks?.Where(m => m.IsIn).Select(m => m.StaffId).Distinct().ToList();
        // Distinct counts a person once even when they have several marks, such as both am and pm.
        // Late matches only the exact status "late".
        var lateIds = s.StaffMarks?.Where(m => m.Status == "late").Select(m => m.StaffId).Distinct().ToList();
        // Out today = adults whose approved leave covers today.
        var offToday = s.History?
            .Where(r => r.Status is "approved" or "approved_with_guidance"
                     && HomeToday.ParseDate(r.StartDate) is { } a && a <= today
                     && (HomeToday.ParseDate(r.EndDate) ?? a) >= today)
            .Select(r => r.StaffId).Distinct().Count();
        // This is null when the staff list failed. The staff-in tile then uses the plain caption
        // and shows no progress bar.
        var staffTotal = s.Staff?.Count;
        var unavailable = Loc.T("home.unavailable.short");

        HomeDashboard.Fill(Tiles, new[]
        {
            new StatTile(Loc.T("home.tile.absence_waiting"),
                         s.Pending.Count.ToString(), Material.Icons.MaterialIconKind.Bell,
                         s.Pending.Count > 0 ? Tone.Warn : Tone.Ok, HomeRoutes.AbsenceApprovals)
            {
                Caption = s.Pending.Count == 0 ? Loc.T("home.tile.absence_waiting.none")
                                               : Loc.T("home.tile.absence_waiting.oldest", HomeToday.Ago(Oldest(s.Pending))),
                Pill    = s.Pending.Count > 0 ? new Pill(Loc.T("home.pill.to_decide"), Tone.Warn) : null,
            },
            new StatTile(Loc.T("home.tile.staff_in"),
                         inIds == null ? Loc.T("home.value.none") : inIds.Count.ToString(),
                         Material.Icons.MaterialIconKind.Clock, Tone.Teal, HomeRoutes.StaffAttendance)
            {
                Caption = inIds == null ? unavailable
                    : staffTotal is { } total ? Loc.T("home.tile.staff_in.of", total) : Loc.T("home.tile.staff_in.caption"),
                Progress = inIds == null || staffTotal is not > 0 ? null : (double)inIds.Count / staffTotal.Value,
                Tooltip = Loc.T("home.tile.staff_in.tip"),
            },
            new StatTile(Loc.T("home.tile.staff_late"),
                         lateIds == null ? Loc.T("home.value.none") : lateIds.Count.ToString(),
                         Material.Icons.MaterialIconKind.AlertCircle,
                         lateIds is { Count: > 0 } ? Tone.Warn : Tone.Neutral, HomeRoutes.StaffAttendance)
            {
                Caption = lateIds == null ? unavailable : Loc.T("home.tile.staff_late.caption"),
            },
            new StatTile(Loc.T("home.tile.staff_off"),
                         offToday == null ? Loc.T("home.value.none") : offToday.Value.ToString(),
                         Material.Icons.MaterialIconKind.CalendarMonth, Tone.Neutral, HomeRoutes.AbsenceApprovals)
            {
                Caption = offToday == null ? unavailable : Loc.T("home.tile.staff_off.caption"),
            },
        });

        // The ones waiting longest lead, so a thin list reads as "nothing is waiting long".
        var requests = s.Pending.OrderBy(Oldest).ToList();
        // Every row shares the one OpenApprovals command, so a row opens the workspace and not a
        // single request.
        HomeDashboard.Fill(Requests, requests.Take(MaxRows).Select(r => new AbsenceRow(r, OpenApprovals)));
        // Max keeps the count at zero or above. For example, 10 pending shows 8 rows and
        // MoreRequests 2, while 3 pending gives 0.
        MoreRequests = Math.Max(0, requests.Count - MaxRows);
        // These computed properties raise no change notice of their own. They are raised here,
        // after Requests and MoreRequests are set, so bindings read the new values.
        OnPropertyChanged(nameof(HasRequests));
        OnPropertyChanged(nameof(ShowNoRequests));
        OnPropertyChanged(nameof(HasMoreRequests));
        OnPropertyChanged(nameof(MoreRequestsText));
    }

    public bool HasRequests => Requests.Count > 0;
    public bool ShowNoRequests => HasData && Requests.Count == 0;
    public bool HasMoreRequests => MoreRequests > 0;
    public string MoreRequestsText => Loc.T("home.hr.more", MoreRequests);

    /// <summary>Longest-waiting first. An unreadable timestamp sorts last rather than throwing.</summary>
    private static DateTimeOffset Oldest(HomeAbsenceRequest r) =>
        HomeToday.ParseInstant(r.CreatedAt) ?? DateTimeOffset.MaxValue;
    /// <summary>
    /// Callers must pass a non-empty list, because Min throws on an empty sequence. The caption
    /// only calls it when Pending has items.
    /// </summary>
    private static DateTimeOffset Oldest(IEnumerable<HomeAbsenceRequest> rs) =>
        rs.Min(Oldest);

    protected override HrSnapshot? DesignSnapshot(string state)
    {
        var day = HomeToday.Date;
        // This gives the design day shifted by offset as a date string. DayAt(-1) is yesterday and
        // DayAt(0) is today.
        string DayAt(int offset) => day.AddDays(offset).ToString("yyyy-MM-dd");
        // A pinned FixedNow keeps the design timestamps and "ago" texts stable.
        var now = HomeToday.FixedNow ?? DateTimeOffset.UtcNow;
        // This gives 11 arrivals out of 14 staff, with s3 and s8 late, and s12 on holiday covering
        // today. So the tiles read 11, 2 and 1.
        var s = new HrSnapshot
        {
            Staff = Enumerable.Range(0, 14)
                              .Select(i => new StaffAttendanceStaffMember { UserId = $"s{i}", Name = $"Staff {i}" }).ToList(),
            StaffMarks = Enumerable.Range(0, 11).Select(i => new HomeStaffMark
            {
                StaffId    = $"s{i}",
                Status     = i is 3 or 8 ? "late" : "present",
                TimeSlot   = "am",
                ArrivedAt  = now.AddHours(-2).ToString("O"),
            }).ToList(),
            History = new List<HomeAbsenceRequest>
            {
                new HomeAbsenceRequest { Id = "h1", StaffId = "s12", Status = "approved",
                                         Type = "holiday", StartDate = DayAt(-1), EndDate = DayAt(3) },
            },
            Panics = state == "panic"
                ? new List<PanicAlertRow> { new() { Id = "p1", StaffName = "Hannah Lewis",
                      Note = "Garden gate — need a second adult", CreatedAt = now.AddMinutes(-3).ToString("O") } }
                : new List<PanicAlertRow>(),
        };
        // "empty" keeps the attendance facts but no pending requests. This shows the zero tile and
        // the no-requests message.
        if (state == "empty") return s;

        // Creation times are spread over two days so the ordering puts a1 first and a4 last.
        s.Pending = new List<HomeAbsenceRequest>
        {
            new() { Id = "a1", StaffName = "Daniel Price", Type = "sickness",
                    Status = "pending", StartDate = DayAt(-2), EndDate = DayAt(0), SickDays = 3,
                    CreatedAt = now.AddDays(-2).AddHours(-3).ToString("O") },
            new() { Id = "a2", StaffName = "Hannah Lewis", Type = "holiday",
                    Status = "pending", StartDate = DayAt(19), EndDate = DayAt(23),
                    CreatedAt = now.AddDays(-1).ToString("O") },
            new() { Id = "a3", StaffName = "Samuel Okoro", Type = "family_emergency",
                    Status = "pending", StartDate = DayAt(1), EndDate = DayAt(1),
                    CreatedAt = now.AddHours(-5).ToString("O") },
            new() { Id = "a4", StaffName = "Rachel Byrne", Type = "other",
                    Status = "pending", StartDate = DayAt(8), EndDate = DayAt(8),
                    CreatedAt = now.AddMinutes(-40).ToString("O") },
        };
        return s;
    }
}

/// <summary>
/// One pending request in the list: who, what kind, when, how long and how long ago it was asked.
/// A range that starts and ends on one day renders as one day.
/// </summary>
public sealed class AbsenceRow
{
    public AbsenceRow(HomeAbsenceRequest r, IRelayCommand open)
    {
        // The placeholder is applied before Avatar, so the avatar is built from the same name the
        // row shows.
        Name = string.IsNullOrWhiteSpace(r.StaffName) ? Loc.T("home.hr.unnamed") : r.StaffName;
        Avatar = new Avatar(Name);
        Open = open;

        var start = HomeToday.ParseDate(r.StartDate);
        var end = HomeToday.ParseDate(r.EndDate) ?? start; // a range with no end covers its start day
        TypePill = r.Type switch
        {
            "sickness" or "sick" => new Pill(Loc.T("home.absence.sickness"), Tone.Warn),
            "holiday"            => new Pill(Loc.T("home.absence.holiday"), Tone.Teal),
            "family_emergency"   => new Pill(Loc.T("home.absence.family_emergency"), Tone.Err),
            _                    => new Pill(Loc.T("home.absence.other"), Tone.Neutral),
        };
        // A range uses day-month at both ends, and a single day uses the short date. An unreadable
        // start gives the "none" value.
        When = start is null || end is null ? Loc.T("home.value.none")
            : start == end ? HomeToday.ShortDate(start.Value)
            : Loc.T("home.absence.range", HomeToday.DayMonth(start.Value), HomeToday.DayMonth(end.Value));
        // WhenLong differs from When only for multi-day ranges, where it uses the fuller short
        // dates.
        WhenLong = start is null || end is null ? When
            : start == end ? When
            : Loc.T("home.absence.range", HomeToday.ShortDate(start.Value), HomeToday.ShortDate(end.Value));
        // A stored SickDays wins over the counted weekdays. Otherwise Monday to Friday of one week
        // gives 5.
        var days = r.SickDays ?? (start is { } a && end is { } b ? (int?)CountWeekdays(a, b) : null);
        // Only exactly 1 uses the singular key, so 0 reads as plural.
        Length = days is null ? Loc.T("home.value.none") : Loc.T(days == 1 ? "home.absence.day" : "home.absence.days", days);
        Asked = HomeToday.ParseInstant(r.CreatedAt) is { } c ? HomeToday.Ago(c) : Loc.T("home.value.none");
    }

    public string Name { get; }
    public Avatar Avatar { get; }
    public Pill TypePill { get; }
    public string When { get; }
    public string WhenLong { get; }
    public string Length { get; }
    public string Asked { get; }
    public IRelayCommand Open { get; }

    /// <summary>Weekdays in the range, counted from the dates.</summary>
    private static int CountWeekdays(DateOnly a, DateOnly b)
    {
        // Both ends are included. A start after the end yields 0, and only days that WeekdayKey
        // gives a key for are counted.
        var count = 0;
        for (var d = a; d <= b; d = d.AddDays(1))
            if (HomeToday.WeekdayKey(d) is not null) count++;
        return count;
    }
}
