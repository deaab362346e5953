/*
 * Gathers one child's observations, photos, term dates, place name, attendance overview and
 * per-slot attendance marks, then answers per-day and per-term attendance questions from that
 * data. LoadAsync, or ApplyDesign for offline content, fills the shared state, and every query
 * reads it without further requests. Day prefers the overview rows kept in _days and falls back to
 * FromMarks, which combines the slot marks in _marks with Closure (from Terms) and Booked (from
 * the child's timetable). The counting helpers and TermTally all go through IsSchoolDay or Day, so
 * they depend on Terms and the overview being loaded first.
 */
using System.Globalization;
using ZalvoVo.Desktop.Core;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;
using ZalvoVo.Desktop.Features.Children.Record.Sections.Photos;
using ChildPhotoRow = ZalvoVo.Desktop.Features.Children.Record.Sections.Photos.ChildPhotoRow;

namespace ZalvoVo.Desktop.Features.ParentHome;

/// <summary>Everything one child tile reads, loaded once: page one.</summary>
public sealed class PChildStore
{
    public PChildStore(PChild child) => Child = child;

    public PChild Child { get; }
    public POverview? Overview { get; private set; }
    public PTermCalendar? Calendar { get; private set; }
    public string? Place { get; private set; }
    /// <summary>
    /// Set by LoadAsync even when every request failed, so it means a load was attempted, not that
    /// data arrived.
    /// </summary>
    public bool Loaded { get; private set; }
    public DateTime LoadedAt { get; private set; }

    /// <summary>Recent journal rows, newest first, for the Today report card.</summary>
    public List<ObservationRow> Observations { get; private set; } = new();
    /// <summary>Gallery photos, newest first.</summary>
    public List<ChildPhotoRow> Photos { get; private set; } = new();
    /// <summary>Every term date in the org, start ordered.</summary>
    public List<PTermDate> Terms { get; private set; } = new();

    /// <summary>
    /// Overview days keyed by the leading ten characters of their date; filled by LoadAsync or
    /// ApplyDesign and read by Day.
    /// </summary>
    private readonly Dictionary<string, PODay> _days = new();
    /// <summary>
    /// Slot marks keyed as day key, a bar, then the slot; FromMarks looks up the "am" and "pm"
    /// entries.
    /// </summary>
    private readonly Dictionary<string, PAttendanceMark> _marks = new();

    public async Task LoadAsync()
    {
        // Escaped only for the hand-built query strings; the observations call and the RPC get the
        // raw id.
        var id = Uri.EscapeDataString(Child.Id);
        // Each request is started here and not awaited yet, so all six run concurrently.
        var obsT = ObservationsApi.ObservationsAsync(Child.Id);
        var picsT = Api.GetAsync<List<ChildPhotoRow>>(
            "child_photos?select=id,image_path,image_url,caption,created_at" +
            $"&child_id=eq.{id}&order=created_at.desc&limit=200");
        var termsT = Api.GetAsync<List<PTermDate>>(
            "term_dates?select=term_name,academic_year,start_date,end_date,half_term_start,half_term_end,pd_days" +
            "&order=start_date.asc");
        var placeT = PlaceAsync();

        // The overview covers 120 days back to 7 days ahead, while the marks query below stops at
        // today.
        var from = PDates.Key(PDates.Today.AddDays(-120));
        var to = PDates.Key(PDates.Today.AddDays(7));
        var ovT = Api.RpcAsync<POverview>("child_attendance_overview",
            new Dictionary<string, object?> { ["_child"] = Child.Id, ["_from"] = from, ["_to"] = to });
        var marksT = Api.GetAsync<List<PAttendanceMark>>(
            "attendance?select=child_id,date,status,time_slot,arrived_at,departed_at,event_time" +
            $"&child_id=eq.{id}&date=gte.{from}&date=lte.{PDates.TodayKey}&order=date.asc");

        // WhenAll rethrows one failure; only its type name is logged, and each task is checked on
        // its own afterwards so a single failed request does not discard the others.
        try { await Task.WhenAll(obsT, picsT, termsT, placeT, ovT, marksT); }
        catch (Exception ex) { Log.Warn("parent-home: load " + ex.GetType().Name); }

        // A failed or empty result leaves the previous list in place, so a reload keeps older data
        // rather than clearing it.
        if (obsT.IsCompletedSuccessfully && obsT.Result.ValueOrDefault is { } obs) Observations = obs;
        if (picsT.IsCompletedSuccessfully && picsT.Result.ValueOrDefault is { } pics) Photos = pics;
        if (termsT.IsCompletedSuccessfully && termsT.Result.ValueOrDefault is { } terms) Terms = terms;
        // A null place keeps the earlier value.
        if (placeT.IsCompletedSuccessfully) Place = placeT.Result ?? Place;
        if (marksT.IsCompletedSuccessfully && marksT.Result.ValueOrDefault is { } marks)
        {
            _marks.Clear();
            // A later row with the same day and slot overwrites an earlier one.
            foreach (var m in marks) _marks[m.DayKey + "|" + m.Slot] = m;
        }
        if (ovT.IsCompletedSuccessfully && ovT.Result.ValueOrDefault is { } ov)
        {
            Overview = ov;
            _days.Clear();
            foreach (var d in ov.Days)
                _days[d.Date.Length >= 10 ? d.Date[..10] : d.Date] = d;
            // The calendar is fetched only after the overview succeeds, because it needs the
            // overview's hub id, falling back to the child's brand id; this await sits outside the
            // try above.
            var cal = (await Api.RpcAsync<PTermCalendar>("term_calendar", CalendarArgs(ov.HubId ?? Child.BrandId))).ValueOrDefault;
            if (cal is not null) Calendar = cal;
        }
        Loaded = true;
        LoadedAt = DateTime.UtcNow;
    }

    private static Dictionary<string, object?> CalendarArgs(string? hub)
    {
        // Calendar range runs from 400 days back to 800 days ahead.
        var args = new Dictionary<string, object?>
        {
            ["_from"] = PDates.Key(PDates.Today.AddDays(-400)),
            ["_to"] = PDates.Key(PDates.Today.AddDays(800)),
        };
        // A blank hub leaves out the _hub argument entirely.
        if (!string.IsNullOrWhiteSpace(hub)) args["_hub"] = hub;
        return args;
    }

    /// <summary>
    /// Looks up the location name, then the room name, one after the other; a missing or blank name
    /// is skipped, and null is returned when neither is found.
    /// </summary>
    private async Task<string?> PlaceAsync()
    {
        var parts = new List<string>();
        if (Child.LocationId is { Length: > 0 } lid)
        {
            var rows = (await Api.GetAsync<List<PNameRow>>("locations?select=name&id=eq." + Uri.EscapeDataString(lid) + "&limit=1")).ValueOrDefault;
            var name = rows?.FirstOrDefault()?.Name?.Trim();
            if (!string.IsNullOrEmpty(name)) parts.Add(name);
        }
        if (Child.RoomId is { Length: > 0 } rid)
        {
            var rows = (await Api.GetAsync<List<PNameRow>>("rooms?select=name&id=eq." + Uri.EscapeDataString(rid) + "&limit=1")).ValueOrDefault;
            var name = rows?.FirstOrDefault()?.Name?.Trim();
            if (!string.IsNullOrEmpty(name)) parts.Add(name);
        }
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>The state of one calendar day, today's being live.</summary>
    public PDay Day(DateOnly date)
    {
        // Today's answer comes from the overview's live fields, other days from the overview rows,
        // and anything else from the slot marks.
        var key = PDates.Key(date);
        var today = date == PDates.Today;
        if (Overview is { } ov)
        {
            if (today)
            {
                // For today, the overview row supplies only the clock times and the late status.
                _days.TryGetValue(key, out var pd);
                var arrived = PDates.Clock(pd?.ArrivedAt);
                var departed = PDates.Clock(pd?.DepartedAt);
                // Any day type other than "term" closes today; a null day type falls through to
                // the state checks.
                if (ov.TodayDayType is { } dt && dt != "term")
                    return new PDay("closed", null, null, true, "none", PDay.ClosureLabel(dt));
                // Both "arrived" and "left" count as attended, and any unrecognised state becomes
                // "notYet".
                var kind = ov.TodayState switch
                {
                    "arrived" or "left" => "attended",
                    "absent" => "absent",
                    "not_scheduled" => "notScheduled",
                    _ => "notYet",
                };
                if (kind == "attended" && pd?.Status == "late") kind = "late";
                return new PDay(kind, arrived, departed, true, ov.TodayScheduled ?? "none", null);
            }
            if (_days.TryGetValue(key, out var day))
            {
                // A row with a non-term day type is closed, labelled by ClosureLabel.
                if (day.DayType != "term")
                    return new PDay("closed", null, null, false, "none", PDay.ClosureLabel(day.DayType));
                if (day.Scheduled == "none")
                    return new PDay("notScheduled", null, null, false, "none", null);
                // A row with no recognised status reads "future" when it is after today and
                // "noRecord" otherwise.
                var kind = day.Status switch
                {
                    "present" => "attended",
                    "late" => "late",
                    "absent" => "absent",
                    _ => date > PDates.Today ? "future" : "noRecord",
                };
                return new PDay(kind, PDates.Clock(day.ArrivedAt), PDates.Clock(day.DepartedAt),
                    false, day.Scheduled, null);
            }
            // A weekend with no overview row is closed without consulting the marks.
            if (PDates.IsWeekend(date))
                return new PDay("closed", null, null, today, "none", "Weekend");
        }
        // Reached when there is no overview, or when a weekday has no overview row.
        return FromMarks(date);
    }

    /// <summary>Frame attendance on an older stack: the two per-slot marks for one day.</summary>
    private PDay FromMarks(DateOnly date)
    {
        var key = PDates.Key(date);
        var today = date == PDates.Today;
        // At most two marks, am before pm, with missing slots dropped.
        var marks = new[] { "am", "pm" }
            .Select(s => _marks.GetValueOrDefault(key + "|" + s))
            .OfType<PAttendanceMark>().ToList();
        var present = marks.Where(m => m.Status is "present" or "late").ToList();
        // The kind comes from the first present or late mark, so late am with present pm gives
        // "late" but present am with late pm gives "attended"; arrival is the earliest non-null
        // clock and departure the latest.
        if (present.Count > 0)
            return new PDay(present[0].Status == "late" ? "late" : "attended",
                present.Select(m => m.ArrivedClock).FirstOrDefault(c => c is not null),
                present.Select(m => m.DepartedClock).LastOrDefault(c => c is not null),
                today, null, null);
        // Presence is checked before closure, so a mark on a closure day still counts as attended.
        var closure = Closure(date);
        if (closure is not null) return new PDay("closed", null, null, today, null, closure);
        // Only a known timetable marks a day not scheduled; an unknown timetable (null) falls
        // through.
        if (Booked(date) == false) return new PDay("notScheduled", null, null, today, null, null);
        if (marks.Any(m => m.Status == "absent")) return new PDay("absent", null, null, today, null, null);
        // Example: a past weekday with no marks gives "noRecord", today gives "notYet", and a
        // later day gives "future".
        return new PDay(date > PDates.Today ? "future" : today ? "notYet" : "noRecord", null, null, today, null, null);
    }

    /// <summary>Whether this child is normally booked in on a date; null when the timetable is unknown.</summary>
    public bool? Booked(DateOnly date)
    {
        var tt = Child.Timetable();
        if (tt is null) return null;
        if (PDates.IsWeekend(date)) return false;
        // Weekends return above, so the default arm covers only Friday.
        var key = date.DayOfWeek switch
        {
            DayOfWeek.Monday => "mon",
            DayOfWeek.Tuesday => "tue",
            DayOfWeek.Wednesday => "wed",
            DayOfWeek.Thursday => "thu",
            _ => "fri",
        };
        // A weekday missing from the timetable counts as not booked.
        return tt.TryGetValue(key, out var t) && (t.AM || t.PM);
    }

    /// <summary>The named reason the setting is closed that day; null on an open day.</summary>
    public string? Closure(DateOnly date)
    {
        // Weekends are named before any term data is consulted.
        if (PDates.IsWeekend(date)) return "Weekend";
        // With no term dates, every weekday counts as open.
        if (Terms.Count == 0) return null;
        var key = PDates.Key(date);
        foreach (var t in Terms)
        {
            // Dates compare as strings with ordinal order on their first ten characters; the half
            // term includes both its start and end days.
            if (t.HalfTermStart?.Length >= 10 && t.HalfTermEnd?.Length >= 10
                && string.CompareOrdinal(t.HalfTermStart[..10], key) <= 0
                && string.CompareOrdinal(key, t.HalfTermEnd[..10]) <= 0)
                return "Half term";
            if (t.PdDays?.Any(p => p.Length >= 10 && p[..10] == key) == true)
                return "PD day";
        }
        // A missing start becomes "9999" and a missing end becomes "", so a term without either
        // bound never contains a key; Math.Min guards strings shorter than ten characters.
        var inAnyTerm = Terms.Any(t =>
            string.CompareOrdinal((t.StartDate ?? "9999")[..Math.Min(10, (t.StartDate ?? "9999").Length)], key) <= 0
            && string.CompareOrdinal(key, (t.EndDate ?? "")[..Math.Min(10, (t.EndDate ?? "").Length)]) <= 0);
        // A weekday outside every term, and not a half term or PD day, is a holiday.
        return inAnyTerm ? null : "Holiday";
    }

    /// <summary>Whether a date is a day the setting was open: a term day and not a named closure.</summary>
    public bool IsSchoolDay(DateOnly d) => Closure(d) is null;

    // --- design sample ---------------------------------------------------------

    /// <summary>Fills the store with offline sample data.</summary>
    internal void ApplyDesign(bool rich)
    {
        // Overwrites the loaded fields with fixed content; _marks is left as it was.
        var today = PDates.Today;
        Place = "Neale Street · Rainbow Room";
        Terms = new List<PTermDate>
        {
            new()
            {
                TermName = "Autumn", AcademicYear = 2026,
                StartDate = "2026-09-03", EndDate = "2026-12-18",
                HalfTermStart = "2026-10-26", HalfTermEnd = "2026-10-30",
                PdDays = new() { "2026-11-20" },
            },
        };
        Overview = new POverview
        {
            TodayDayType = "term",
            TodayScheduled = "both",
            TodayState = rich ? "arrived" : "expected",
            TermSummary = new PTermSummary
            {
                TermName = "Autumn term",
                AcademicYear = 2026,
                TermStart = "2026-09-03",
                TermEnd = "2026-12-18",
                ScheduledDaysSoFar = 29,
                AttendedDays = 25,
                LateDays = 2,
                AbsentDays = 2,
                TotalScheduledDaysInTerm = 72,
                Percent = 93,
            },
        };
        // Past weekdays are present, Tuesdays late; today and later have no status yet.
        _days.Clear();
        foreach (var d in PDates.Weekdays(today))
        {
            var past = d < today;
            // Days before today get a status, Tuesdays "late" and other days "present"; today and
            // later get "none".
            var status = !past ? "none" : d.DayOfWeek == DayOfWeek.Tuesday ? "late" : "present";
            _days[PDates.Key(d)] = new PODay
            {
                Date = PDates.Key(d),
                DayType = "term",
                Scheduled = "both",
                Status = status,
                ArrivedAt = d == today && rich
                    ? DateTimeOffset.Now.Date.AddHours(8).AddMinutes(52).ToString("o")
                    : null,
            };
        }
        Calendar = new PTermCalendar
        {
            Current = new PTermEvent { Kind = "term", Label = "Autumn 1", Start = "2026-09-03", End = "2026-10-23" },
            NextEvent = new PTermEvent { Kind = "half_term", Label = "Half term", Start = "2026-10-26", End = "2026-10-30" },
        };
        // Twelve school days of observations, newest first.
        var logs = new List<ObservationRow>();
        int[] moods = { 4, 3, 4, 5, 4, 3, 4, 4, 5, 5, 4, 5 };
        string[] zones = { "green", "green", "yellow", "green", "blue", "green", "green", "yellow", "green", "green", "green", "green" };
        // SchoolDaysEndingAt returns oldest first, and the loop reads from the end, so i = 0 is
        // the latest school day and the only one with food and drink.
        var days = SchoolDaysEndingAt(today, 12);
        // The rich flag is in the loop condition, so the plain sample has no observations; fewer
        // than twelve days yields fewer rows.
        for (var i = 0; i < days.Count && rich; i++)
        {
            var day = days[^(1 + i)];
            logs.Add(new ObservationRow
            {
                Id = $"o{i}",
                Date = PDates.Key(day),
                MoodScore = moods[i],
                MoodLabel = moods[i] >= 5 ? "Happy" : moods[i] == 4 ? "Content" : "Calm",
                Zone = zones[i],
                Curriculum = "Forest School",
                LearningObjective = "Work together to build something",
                Food = i == 0 ? "Pasta bake, apple slices" : null,
                Drink = i == 0 ? "Water, milk" : null,
                Content = "Alfie worked with two friends to build a tall tower from logs, taking turns and talking about which pieces would balance best.",
                CreatedAt = new DateTimeOffset(day.ToDateTime(new TimeOnly(10, 35)), TimeSpan.Zero),
            });
        }
        Observations = logs;
        // Photos carry only an id and a creation time spaced five minutes apart.
        Photos = rich
            ? Enumerable.Range(0, 4).Select(i => new ChildPhotoRow
            {
                Id = $"p{i}",
                CreatedAt = DateTimeOffset.UtcNow.AddMinutes(-30 - i * 5),
            }).ToList()
            : new List<ChildPhotoRow>();
        Loaded = true;
        LoadedAt = DateTime.UtcNow;
    }

    // --- numbers the page and the sheets share -------------------------------

    /// <summary>The last school days ending <paramref name="end"/>, oldest first, looking back at most 120 days.</summary>
    public List<DateOnly> SchoolDaysEndingAt(DateOnly end, int count)
    {
        var list = new List<DateOnly>();
        var d = end;
        // The 120-iteration cap can return fewer than count days, for example during a long
        // holiday; end itself is included when it is a school day.
        for (var i = 0; list.Count < count && i < 120; i++)
        {
            if (IsSchoolDay(d)) list.Add(d);
            d = d.AddDays(-1);
        }
        list.Reverse();
        return list;
    }

    /// <summary>School days strictly after <paramref name="a"/> and before <paramref name="b"/>.</summary>
    public int SchoolDaysBetween(DateOnly a, DateOnly b)
    {
        var n = 0;
        // Both ends are excluded, so equal or adjacent dates give 0.
        for (var d = a.AddDays(1); d < b; d = d.AddDays(1))
            if (IsSchoolDay(d)) n++;
        return n;
    }

    /// <summary>School days from <paramref name="a"/> up to and including <paramref name="b"/>.</summary>
    public int SchoolDaysFromThrough(DateOnly a, DateOnly b)
    {
        var n = 0;
        // Both ends are included; a after b gives 0.
        for (var d = a; d <= b; d = d.AddDays(1))
            if (IsSchoolDay(d)) n++;
        return n;
    }

    /// <summary>The term holding today, else the next one to start.</summary>
    public PTermDate? CurrentOrNextTerm()
    {
        var key = PDates.TodayKey;
        // The current term is the first match in list order; otherwise the earliest term whose
        // start sorts after today.
        return Terms.FirstOrDefault(t => string.CompareOrdinal(t.StartDate ?? "9999", key) <= 0
                                         && string.CompareOrdinal(key, t.EndDate ?? "") <= 0)
               ?? Terms.Where(t => string.CompareOrdinal(t.StartDate ?? "", key) > 0)
                   .OrderBy(t => t.StartDate).FirstOrDefault();
    }

    /// <summary>The label the tally band carries: the term's own name for the period.</summary>
    public string TermLabel
    {
        get
        {
            // The overview's term summary wins over the local term dates; a blank summary name
            // becomes "This term".
            if (Overview?.TermSummary is { } ts)
            {
                var n = string.IsNullOrWhiteSpace(ts.TermName) ? "This term" : ts.TermName!.Trim();
                // The suffix is the year, a slash and the last two digits of the next year,
                // zero-padded, so a year ending in 99 gets "/00".
                if (ts.AcademicYear is { } y) n += $" {y}/{(y + 1) % 100:00}";
                return n;
            }
            var key = PDates.TodayKey;
            // If no term holds today, the last term in list order that has already started is
            // used; Terms arrives ordered by start date, so that is the most recent one.
            var term = Terms.FirstOrDefault(t => string.CompareOrdinal(t.StartDate ?? "9999", key) <= 0
                                                 && string.CompareOrdinal(key, t.EndDate ?? "") <= 0)
                       ?? Terms.LastOrDefault(t => string.CompareOrdinal(t.StartDate ?? "9999", key) <= 0);
            if (term is not null)
            {
                // Here " term" is added to the bare name, unlike the summary path above.
                var n = term.TermName is { } nm ? nm + " term" : "This term";
                if (term.AcademicYear is { } y) n += $" {y}/{(y + 1) % 100:00}";
                return n;
            }
            // Matches TermTally's 84-day fallback window when no term is known.
            return "Last 12 weeks";
        }
    }

    /// <summary>Present, late and absent counts over the term, plus the attendance rate.</summary>
    public Tally TermTally()
    {
        if (Overview?.TermSummary is { } ts)
        {
            // The server's Percent is used when scheduled days exist; otherwise the rate is
            // computed, for example 25 attended, 2 late and 2 absent give 27/29, about 0.93; with
            // no counted days it is null.
            var rate = ts.ScheduledDaysSoFar > 0 ? ts.Percent / 100d
                : ts.AttendedDays + ts.LateDays + ts.AbsentDays > 0
                    ? (double)(ts.AttendedDays + ts.LateDays) / (ts.AttendedDays + ts.LateDays + ts.AbsentDays)
                    : (double?)null;
            return new Tally(ts.AttendedDays, ts.LateDays, ts.AbsentDays, rate, TermLabel);
        }
        var key = PDates.TodayKey;
        // Counting starts at the current term's start, or 84 days back when no term holds today.
        var start = PDates.Date(Terms.FirstOrDefault(t =>
            string.CompareOrdinal(t.StartDate ?? "9999", key) <= 0 && string.CompareOrdinal(key, t.EndDate ?? "") <= 0)?.StartDate)
                    ?? PDates.Today.AddDays(-84);
        int present = 0, late = 0, absent = 0;
        // Each weekday goes through Day, so closures, future days and days with no record are not
        // counted.
        for (var d = start; d <= PDates.Today; d = d.AddDays(1))
        {
            if (PDates.IsWeekend(d)) continue;
            switch (Day(d).Kind)
            {
                case "attended": present++; break;
                case "late": late++; break;
                case "absent": absent++; break;
            }
        }
        var total = present + late + absent;
        // Late days count as attended in the rate.
        return new Tally(present, late, absent, total > 0 ? (double)(present + late) / total : null, TermLabel);
    }

    public sealed record Tally(int Present, int Late, int Absent, double? Rate, string Label);

    /// <summary>Food and drink seen on the observations of one day.</summary>
    public (List<string> Food, List<string> Drink) FoodAndDrink(string dayKey)
    {
        // Observations are matched by DayKeyOf, so the date field takes precedence over the
        // creation time.
        var logs = Observations.Where(o => DayKeyOf(o) == dayKey).ToList();
        return (Uniq(logs.Select(o => o.Food)), Uniq(logs.Select(o => o.Drink)));
    }

    public static string DayKeyOf(ObservationRow o) =>
        o.Date is { Length: >= 10 } d ? d[..10] : PDates.DayKey(o.CreatedAt) ?? "";

    internal static List<string> Uniq(IEnumerable<string?> v) =>
        v.Select(x => x?.Trim()).OfType<string>().Where(x => x.Length > 0)
         .GroupBy(x => x.ToLowerInvariant()).Select(g => g.First()).ToList();
}
