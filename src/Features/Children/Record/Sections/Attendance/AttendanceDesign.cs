using System.Text.Json;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Attendance;

/// <summary>Standalone attendance sample data — no account, no network.</summary>
internal static class AttendanceDesign
{
    /// <summary>
    /// Fixed sample child. Schedule is serialised to a JSON element keyed by weekday, then
    /// "am"/"pm", so it has the same shape as a loaded child. Wednesday is mornings only and Friday
    /// has no sessions.
    /// </summary>
    public static HubChild Child() => new()
    {
        Id = "design-child-oliver",
        DisplayName = "Oliver Khan",
        FirstName = "Oliver",
        LastName = "Khan",
        Status = "active",
        Schedule = JsonSerializer.SerializeToElement(new Dictionary<string, Dictionary<string, bool>>
        {
            ["mon"] = new() { ["am"] = true, ["pm"] = true },
            ["tue"] = new() { ["am"] = true, ["pm"] = true },
            ["wed"] = new() { ["am"] = true, ["pm"] = false },
            ["thu"] = new() { ["am"] = true, ["pm"] = true },
            ["fri"] = new() { ["am"] = false, ["pm"] = false },
        })
    };

    /// <summary>Spring and summer 2025/26, autumn and spring 2026/27 — enough to exercise every tone
    /// and the half-term/PD-day bands against the design clock (2026-09-30).</summary>
    public static List<AttendanceTermDate> Terms() =>
    [
        Term("t1", 2025, "Spring", "2026-01-05", "2026-03-27", "2026-02-16", "2026-02-20", "2026-01-05"),
        Term("t2", 2025, "Summer", "2026-04-13", "2026-07-22", "2026-05-25", "2026-05-29"),
        Term("t3", 2026, "Autumn", "2026-09-01", "2026-12-18", "2026-10-26", "2026-10-30", "2026-09-01", "2026-11-13"),
        Term("t4", 2026, "Spring", "2027-01-05", "2027-03-26", "2027-02-15", "2027-02-19"),
    ];

    /// <summary>
    /// Dates stay as ISO strings, as they arrive over JSON; the term's Start/End views parse them.
    /// Any trailing arguments become PD days, and none gives an empty list.
    /// </summary>
    private static AttendanceTermDate Term(string id, int year, string name, string start, string end, string hs, string he, params string[] pd) =>
        new()
        {
            Id = id,
            AcademicYear = year,
            TermName = name,
            StartDate = start,
            EndDate = end,
            HalfTermStartDate = hs,
            HalfTermEndDate = he,
            PdDays = pd.ToList(),
        };

    /// <summary>Marks for every timetabled session of the sample terms up to the design clock:
    /// mostly present, with a few late arrivals, an illness run, an early collection and the odd
    /// authorised holiday. Seeded by date so it's stable between runs.</summary>
    public static List<AttendanceMarkRow> Marks(string childId)
    {
        var child = Child();
        var terms = Terms();
        // Pinned to the design clock so the generated marks never change with the real date.
        var today = new DateOnly(2026, 9, 30);
        var rows = new List<AttendanceMarkRow>();

        // Terms that start after the design clock (the 2027 spring term) produce no marks, and the
        // autumn term only runs to 30 September.
        foreach (var term in terms.Where(t => t.Start <= today))
        {
            // Assumes every sample term has parseable dates; .Value throws otherwise. Both bounds
            // are inclusive.
            for (var d = term.Start!.Value; d <= term.End!.Value && d <= today; d = d.AddDays(1))
            {
                if (AttendanceClock.WeekdayKey(d) == null) continue;
                // Closed days get no marks, matching the half-term and PD cells in the grid.
                if (term.IsHalfTerm(d) || term.IsPdDay(d)) continue;
                // A day with no timetabled sessions gives an empty slot list, so DayDefaults
                // yields nothing for it.
                var slots = AttendanceClock.Slots(child.Schedule, d);
                rows.AddRange(Day(d, slots));
            }
        }

        // A make-up session on a day he isn't normally timetabled.
        rows.AddRange([
            Mark(new DateOnly(2026, 9, 11), "am", "present", At(9, 11, 8, 39), At(9, 11, 11, 56), "Extra session booked by mum for this week only."),
        ]);

        // The make-up row is appended after the loop, so sorting moves it back among its
        // neighbours. "am" orders before "pm".
        return rows.OrderBy(r => r.Date).ThenBy(r => r.TimeSlot).ToList();
    }

    /// <summary>One term day: a handful of hand-written days in September 2026, every other day
    /// falls back to the seeded defaults.</summary>
    private static IEnumerable<AttendanceMarkRow> Day(DateOnly d, IReadOnlyList<string> slots) => d switch
    {
        { Year: 2026, Month: 9, Day: 23 } => [], // No marks at all: a day nobody registered.
        { Year: 2026, Month: 9, Day: 3 } => [  // Late in the morning.
            Mark(d, "am", "late", At(d.Month, d.Day, 9, 14), At(d.Month, d.Day, 11, 55), "Traffic on the ring road — mum phoned ahead."),
            Mark(d, "pm", "present", At(d.Month, d.Day, 12, 34), At(d.Month, d.Day, 15, 41)),
        ],
        { Year: 2026, Month: 9, Day: 14 } => [ // Start of a two-day illness run.
            ..slots.Select(s => Mark(d, s, "absent", null, null, s == "am" ? "Unwell with a temperature. Dad called at 07:55." : null)),
        ],
        { Year: 2026, Month: 9, Day: 15 } => [ // Still unwell.
            ..slots.Select(s => Mark(d, s, "absent", null, null, s == "am" ? "Still unwell — expected back on Wednesday." : null)),
        ],
        { Year: 2026, Month: 9, Day: 17 } => [ // Collected early in the afternoon.
            Mark(d, "am", "present", At(d.Month, d.Day, 8, 44), At(d.Month, d.Day, 11, 52)),
            Mark(d, "pm", "present", At(d.Month, d.Day, 12, 31), At(d.Month, d.Day, 13, 40), "Collected early by grandad for a dentist appointment."),
        ],
        { Year: 2026, Month: 9, Day: 29 } => [ // Late back for the afternoon.
            Mark(d, "am", "present", At(d.Month, d.Day, 8, 41), At(d.Month, d.Day, 11, 54)),
            Mark(d, "pm", "late", At(d.Month, d.Day, 12, 58), At(d.Month, d.Day, 15, 36)),
        ],
        { Year: 2026, Month: 9, Day: 30 } => [ // Today: in, not yet out.
            Mark(d, "am", "present", At(d.Month, d.Day, 8, 47), null),
        ],
        _ => DayDefaults(d, slots),
    };

    /// <remarks>Mostly present; one day in twenty-three is an authorised family holiday, and one
    /// morning in seventeen is a late arrival with a note attached.</remarks>
    private static IEnumerable<AttendanceMarkRow> DayDefaults(DateOnly d, IReadOnlyList<string> slots)
    {
        // DayNumber depends only on the date, so each date always gets the same marks.
        var seed = d.DayNumber;
        foreach (var slot in slots)
        {
            // The seed is per day, so both sessions of a holiday day are absent. Only the morning
            // carries the note.
            if (seed % 23 == 0)
            {
                yield return Mark(d, slot, "absent", null, null, slot == "am" ? "Family holiday (authorised)." : null);
                continue;
            }

            // Checked after the holiday test, so a day divisible by both 23 and 17 is a holiday,
            // not a late arrival.
            var late = slot == "am" && seed % 17 == 0;
            // Any slot other than "am" is treated as an afternoon. With seed % 20 and % 9,
            // mornings run 08:30–08:49 in and 11:50–11:58 out. Afternoons run 12:30–12:41 in and
            // 15:33–15:52 out.
            yield return slot switch
            {
                "am" => Mark(d, slot, late ? "late" : "present",
                    At(d.Month, d.Day, late ? 9 : 8, late ? 12 : 30 + seed % 20, d.Year),
                    At(d.Month, d.Day, 11, 50 + seed % 9, d.Year),
                    late ? "Overslept — arrived with dad." : null),
                _ => Mark(d, slot, "present",
                    At(d.Month, d.Day, 12, 30 + seed % 12, d.Year),
                    At(d.Month, d.Day, 15, 33 + seed % 20, d.Year)),
            };
        }
    }

    /// <summary>
    /// Id is date plus slot, so two marks for the same session would share an Id. The 11 September
    /// make-up falls on a Friday, which has no timetabled slot, so it doesn't clash.
    /// </summary>
    private static AttendanceMarkRow Mark(DateOnly d, string slot, string status, DateTimeOffset? inAt, DateTimeOffset? outAt, string? note = null) => new()
    {
        Id = $"{AttendanceClock.Iso(d)}-{slot}",
        Date = AttendanceClock.Iso(d),
        TimeSlot = slot,
        Status = status,
        ArrivedAt = inAt,
        DepartedAt = outAt,
        Notes = note,
    };

    /// <summary>
    /// The offset depends on the month alone: +01:00 for April to October, +00:00 otherwise. The
    /// hand-written September days rely on the default year.
    /// </summary>
    private static DateTimeOffset At(int month, int day, int hour, int minute, int year = 2026)
    {
        var offset = month is >= 4 and <= 10 ? TimeSpan.FromHours(1) : TimeSpan.Zero;
        return new DateTimeOffset(new DateTime(year, month, day, hour, minute, 0), offset);
    }
}
