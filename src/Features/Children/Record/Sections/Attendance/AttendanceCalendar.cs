using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Attendance;

/// <summary>
/// One term's range laid out as a grid, one school week (Mon-Fri) per row.
/// <para>
/// A run of weeks in which every in-range school day is a half-term, and no day has a mark,
/// collapses into one compact banner row instead of rows of empty weekdays. A week that has any
/// mark is shown as a normal week row. When the term is still running, a footer row says how many
/// school weeks remain.
/// </para>
/// </summary>
public sealed class AttendanceCalendar
{
    /// <summary>
    /// Holds WeekRow, BandRow and FooterRow objects in display order.
    /// </summary>
    public List<object> Rows { get; } = [];

    /// <summary>
    /// Only days from week rows are added. Days folded into a banner are never counted in the
    /// totals.
    /// </summary>
    public List<DayCell> Days { get; } = [];

    /// <summary>The term's totals, counted from the session cells.</summary>
    public TermTotals Totals { get; private set; } = new();

    /// <summary>
    /// Builds the grid from the first Monday of the term up to the Monday of the week that holds
    /// today, or of the term's last week if the term has already ended.
    /// <para>
    /// Each week is one of two kinds. A half-term week has every in-range school day a half-term
    /// (<see cref="AttendanceTermDate.IsHalfTerm"/>) and no marks; it joins the current banner, so
    /// adjacent half-term weeks fold into one <see cref="BandRow"/>. Any other week flushes a pending
    /// banner and becomes a <see cref="WeekRow"/> of day cells.
    /// </para>
    /// <para>
    /// <paramref name="select"/> is handed to each day cell and runs when that day is picked.
    /// </para>
    /// </summary>
    public static AttendanceCalendar Build(
        TermOption term,
        IReadOnlyList<AttendanceMarkRow> marks,
        JsonElement? schedule,
        DateOnly today,
        AttendanceWindows windows,
        Action<DayCell>? select)
    {
        var t = term.Term;

        // Group the child's marks by date so each day can pick up its own rows directly.
        var byDay = marks
            .Where(m => m.Day is not null)
            .GroupBy(m => m.Day!.Value)
            .ToDictionary(g => g.Key, g => g.ToList());

        var result = new AttendanceCalendar();
        // The earlier of term end and today. For example, a term ending Fri 19 Jul, viewed on 1
        // Aug, stops at the week of Mon 15 Jul.
        var lastDay = term.End < today ? term.End : today;
        var firstMonday = AttendanceClock.Monday(term.Start);
        var lastMonday = AttendanceClock.Monday(lastDay);
        int weekN = 0;
        BandRowBuilder? band = null;
        // A term that starts after today produces no rows at all.
        for (var monday = firstMonday; monday <= lastMonday && term.Start <= today; monday = monday.AddDays(7))
        {
            // All five weekdays get cells, including days outside the term, because the first and
            // last weeks can start or end midweek.
            var week = Enumerable.Range(0, 5).Select(i => monday.AddDays(i)).ToList();
            var inRange = week.Where(d => term.Start <= d && d <= term.End).ToList();
            // A week reads as a half-term when every one of its in-range school days is a half-term.
            // Any mark on any of those days makes it an ordinary week instead.
            if (inRange.Count > 0 && inRange.All(t.IsHalfTerm))
            {
                // A mark on a half-term day makes this an ordinary week, so the mark stays
                // visible.
                if (!inRange.Any(byDay.ContainsKey))
                {
                    // The banner starts at the first in-range day of the first closed week, not at
                    // its Monday.
                    band ??= new BandRowBuilder(inRange[0]);
                    // Extend the banner to the last in-range day of this week.
                    band.End = inRange[^1];
                    continue;
                }
            }
            // The pending banner is flushed before this week, so rows stay in date order.
            if (band is not null)
            {
                result.Rows.Add(band.Build());
                band = null;
            }

            // Only shown weeks are numbered. A week folded into a banner uses no number, so
            // numbering runs on across a half-term.
            weekN++;
            var days = week.Select(d => BuildDay(d, term, t, today, schedule, byDay.GetValueOrDefault(d), windows, select)).ToList();
            result.Days.AddRange(days);
            result.Rows.Add(new WeekRow
            {
                Label = Loc.T("child-sec-attendance.week.wc", TermOption.Short(monday)),
                ShortLabel = TermOption.Short(monday),
                WeekNumber = Loc.T("child-sec-attendance.week.number", weekN),
                Days = days,
                IsCurrent = week.Contains(today),
            });
        }
        // A term that ends during a half-term still needs its pending banner added.
        if (band is not null) result.Rows.Add(band.Build());

        // While the term is still running, count the later weeks that hold at least one school day
        // that is not a half-term, and show that count in a footer row.
        if (term.Start <= today && today < term.End)
        {
            var currentMonday = AttendanceClock.Monday(today);
            var remaining = 0;
            // Counting starts the week after the one that holds today.
            for (var m = currentMonday.AddDays(7); m <= term.End; m = m.AddDays(7))
            {
                var week = Enumerable.Range(0, 5)
                    .Select(i => m.AddDays(i)).Where(d => term.Start <= d && d <= term.End).ToList();
                // A week with any non-half-term school day counts, even if part of it is a
                // half-term.
                if (week.Count > 0 && !week.All(t.IsHalfTerm)) remaining++;
            }
            if (remaining > 0)
            {
                result.Rows.Add(new FooterRow
                {
                    Text = Loc.T(
                        remaining == 1 ? "child-sec-attendance.week.more_one" : "child-sec-attendance.week.more",
                        remaining,
                        TermOption.ShortYear(term.End)),
                });
            }
        }

        result.Totals = TermTotals.From(result.Days, today);
        return result;

        // Builds one day cell from the day's marks and the child's timetable.
        static DayCell BuildDay(
            DateOnly d,
            TermOption term,
            AttendanceTermDate t,
            DateOnly today,
            JsonElement? schedule,
            List<AttendanceMarkRow>? marks,
            AttendanceWindows windows,
            Action<DayCell>? select)
        {
            marks ??= [];
            var hasMarks = marks.Count > 0;
            // The order matters. Outside-term wins even over marks. Marks override PD and
            // half-term. A past unmarked school day falls through to Session.
            var kind = d < term.Start || d > term.End ? DayKind.Blank
                : hasMarks ? DayKind.Session
                : t.IsPdDay(d) ? DayKind.PdDay
                : t.IsHalfTerm(d) ? DayKind.HalfTerm
                : d > today ? DayKind.Future
                : DayKind.Session;

            // The slots the child's standing timetable expects on this day.
            var scheduled = AttendanceClock.Slots(schedule, d);
            var attended = marks.Where(m => m.Attended).ToList();
            var absent = marks.Any(m => m.IsAbsent); // an absence can sit next to an attendance

            // Any attended slot beats an absence. The tone is Late if any of the day's marks is
            // late. Marks that are neither attended nor absent give Expected.
            var tone = attended.Count > 0
                ? (marks.Any(m => m.IsLate) ? DayTone.Late : DayTone.Present)
                : absent ? DayTone.Absent
                : hasMarks ? DayTone.Expected
                : scheduled.Count > 0 ? (d == today ? DayTone.NoDataToday : DayTone.NoRecord)
                : DayTone.NotTimetabled;

            // The span of this day's attendance timestamps: earliest arrival to latest departure.
            var firstIn = attended.Select(m => m.ArrivedAt).Where(x => x is not null).Min();
            // A departure is shown only when every attended slot has one. Otherwise it is null, as
            // while a child is still in.
            DateTimeOffset? lastOut = attended.Count > 0 && attended.All(m => m.DepartedAt is not null)
                ? attended.Max(m => m.DepartedAt)
                : null;

            return new DayCell(d, kind, select)
            {
                Tone = tone,
                IsToday = d == today,
                PartDay = attended.Count > 0 && absent,
                // Today, with an attended slot that has no departure yet.
                StillHere = d == today && attended.Any(m => m.DepartedAt is null),
                LeftEarly = marks.Any(m => IsLeftEarly(m, windows)),
                ScheduledSlots = scheduled,
                Marks = marks,
                FirstIn = firstIn,
                LastOut = lastOut,
            };
        }
    }

    /// <summary>
    /// A half-term band being built. Its end moves forward as the week walk reaches each adjacent
    /// closed week.
    /// </summary>
    private sealed class BandRowBuilder(DateOnly start)
    {
        public DateOnly Start { get; } = start;

        public DateOnly End { get; set; } = start;

        public BandRow Build() => new()
        {
            Title = Loc.T("child-sec-attendance.day.half_term"),
            Range = Loc.T("child-sec-attendance.term.range", TermOption.Short(Start), TermOption.Short(End)),
        };
    }

    /// <summary>
    /// True when an attended slot's departure time, in London time, is earlier than the start of
    /// that slot's departure window (<see cref="AttendanceWindows.DepartureStartFor"/>). An absent
    /// slot never counts as left early. Neither does a slot with no departure time, or a slot whose
    /// window has no departure start.
    /// </summary>
    public static bool IsLeftEarly(AttendanceMarkRow m, AttendanceWindows w)
    {
        if (m.DepartedAt is not { } departedAt || m.IsAbsent) return false;

        var departure = w.DepartureStartFor(m.TimeSlot);
        // Only attended slots with a departure time reach this point. For example, a departure
        // window starting at 15:00 and a departure at 14:30 London time count as left early.
        return departure is { } d && AttendanceClock.LondonTime(departedAt) < d;
    }
}

/// <summary>
/// Totals counted from a term's session cells. The attendance rate is attended cells divided by
/// recorded cells (attended plus absent).
/// </summary>
public sealed class TermTotals
{
    public int Attended { get; private init; }

    /// <summary>Attended cells with a present tone. Always a subset of <see cref="Attended"/>.</summary>
    public int Present { get; private init; }

    /// <summary>Attended cells with a late tone.</summary>
    public int Late { get; private init; }

    public int Absent { get; private init; }

    public int LeftEarly { get; private init; }

    public int NoRecord { get; private init; }

    /// <summary>The recorded part of the term (attended plus absent), used as the denominator of the rate.</summary>
    public int Recorded => Attended + Absent;

    /// <summary>Attended divided by recorded, or null before any day is recorded.</summary>
    public double? Rate => Recorded > 0 ? (double)Attended / Recorded : null;

    /// <summary>
    /// Rate example: 18 attended and 2 absent give 18 / 20 = 0.9. Counts are per day cell, not per
    /// slot.
    /// </summary>
    public static TermTotals From(IEnumerable<DayCell> days, DateOnly today)
    {
        // Only session cells count toward any total.
        var session = days.Where(d => d.IsSession).ToList();
        return new TermTotals
        {
            Attended = session.Count(d => d.Tone is DayTone.Present or DayTone.Late),
            Present = session.Count(d => d.Tone == DayTone.Present),
            Late = session.Count(d => d.Tone == DayTone.Late),
            Absent = session.Count(d => d.Tone == DayTone.Absent),
            LeftEarly = session.Count(d => d.LeftEarly),
            NoRecord = session.Count(d => d.Tone == DayTone.NoRecord && d.Date < today),
        };
    }
}
