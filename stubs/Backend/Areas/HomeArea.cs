using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZalvoVo.Backend.Areas;

/// <summary>
/// What the home screens read: <c>admin-stats</c>; the RPCs <c>admin_open_panics</c>,
/// <c>child_attendance_overview</c> and <c>term_calendar</c>. Seed rows of seed.d/home.json may name dates relative to the
/// day the stand-in starts: <c>@today</c>, <c>@today-3</c>, <c>@today+2 09:15</c> (London time),
/// <c>@now-40m</c>, <c>@now-2h</c>, <c>@now-1d</c>.
/// </summary>
public sealed class HomeArea : IArea
{
    private static readonly string[] StaffTypes = ["admin", "support", "hr", "staff"];

    private static readonly TimeZoneInfo London = FindLondon();

    public void Map(Registry r)
    {
        ResolveRelativeDates(r.Store);

        r.Function("admin-stats", AdminStats);
        r.Rpc("admin_open_panics", OpenPanics);
        r.Rpc("child_attendance_overview", AttendanceOverview);
        r.Rpc("term_calendar", TermCalendar);
    }

    // ----- dates ---------------------------------------------------------------------------

    private static TimeZoneInfo FindLondon()
    {
        foreach (var id in new[] { "Europe/London", "GMT Standard Time" })
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (TimeZoneNotFoundException) { }
        return TimeZoneInfo.Utc;
    }

    public static DateOnly Today => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, London).DateTime);

    public static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static DateOnly? Date(JsonNode? n)
        => Store.Text(n) is { Length: >= 10 } s && DateOnly.TryParseExact(s[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : null;

    private static readonly Regex DayToken = new(@"^@today(?<off>[+-]\d+)?(?: (?<h>\d\d):(?<m>\d\d))?$");
    private static readonly Regex NowToken = new(@"^@now-(?<n>\d+)(?<u>[mhd])$");

    /// <summary>Turns the relative dates of seed rows into real ones, once, at start.</summary>
    private static void ResolveRelativeDates(Store store) => store.Write(tx =>
    {
        foreach (var table in store.TableNames)
            foreach (var row in tx.Rows(table))
                foreach (var (key, value) in row.ToList())
                    if (Store.Text(value) is { } s && s.StartsWith('@') && Resolve(s) is { } real)
                        row[key] = real;
        return 0;
    });

    private static string? Resolve(string token)
    {
        if (DayToken.Match(token) is { Success: true } d)
        {
            var day = Today.AddDays(d.Groups["off"].Success ? int.Parse(d.Groups["off"].Value, CultureInfo.InvariantCulture) : 0);
            if (!d.Groups["h"].Success) return Iso(day);
            var local = day.ToDateTime(new TimeOnly(int.Parse(d.Groups["h"].Value), int.Parse(d.Groups["m"].Value)));
            return new DateTimeOffset(local, London.GetUtcOffset(local)).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'+00:00'");
        }
        if (NowToken.Match(token) is { Success: true } n)
        {
            var amount = int.Parse(n.Groups["n"].Value, CultureInfo.InvariantCulture);
            var span = n.Groups["u"].Value switch { "m" => TimeSpan.FromMinutes(amount), "h" => TimeSpan.FromHours(amount), _ => TimeSpan.FromDays(amount) };
            return (DateTimeOffset.UtcNow - span).ToString("yyyy-MM-dd'T'HH:mm:ss'+00:00'");
        }
        return null;
    }

    // ----- helpers -------------------------------------------------------------------------

    private static string? NameOf(Store store, string? userId)
        => store.Find("profiles", "user_id", userId) is { } p ? Store.Text(p["full_name"]) ?? Store.Text(p["display_name"]) : null;

    private static JsonArray Array(IEnumerable<JsonNode?> items) => new(items.ToArray());

    private static bool IsFamily(Ctx c) => CoreArea.IsFamily(c.Caller);

    private static bool LinkedTo(Ctx c, string? childId)
        => c.Store.Where("child_guardians", g => Store.Text(g["child_id"]) == childId && Store.Text(g["user_id"]) == c.UserId).Count > 0;

    // ----- admin ---------------------------------------------------------------------------

    /// <summary><c>{totals{children,people,pending}, tickets{open,unread}}</c> for admins and support.</summary>
    private static object AdminStats(Ctx c)
    {
        if (!c.Has("admin", "support")) return c.Error(403, "admins only");
        var open = c.Store.Where("support_conversations", s => Store.Text(s["status"]) != "closed");
        return new JsonObject
        {
            ["totals"] = new JsonObject
            {
                ["children"] = c.Store.Where("children", ch => (Store.Text(ch["status"]) ?? "active") == "active").Count,
                ["people"] = c.Store.All("profiles").Count,
                ["pending"] = c.Store.Where("profiles", p => Store.Text(p["has_completed_setup"]) == "false").Count,
            },
            ["tickets"] = new JsonObject
            {
                ["open"] = open.Count,
                ["unread"] = open.Sum(s => Unread(c.Store, Store.Text(s["id"]))),
            },
        };
    }

    /// <summary>Open panic alerts, newest first, for the staff-type roles.</summary>
    private static object OpenPanics(Ctx c)
    {
        if (!c.Has(StaffTypes)) return c.Error(403, "staff only");
        return Array(c.Store.Where("panic_alerts", p => Store.Text(p["resolved"]) != "true")
            .OrderByDescending(p => Store.Text(p["created_at"]), StringComparer.Ordinal)
            .Select(p => (JsonNode)new JsonObject
            {
                ["id"] = p["id"]?.DeepClone(),
                ["staff_name"] = p["staff_name"]?.DeepClone(),
                ["note"] = p["note"]?.DeepClone(),
                ["created_at"] = p["created_at"]?.DeepClone(),
                ["location_lat"] = p["location_lat"]?.DeepClone(),
                ["location_lng"] = p["location_lng"]?.DeepClone(),
            }));
    }

    // ----- support -------------------------------------------------------------------------

    /// <summary>Messages from the family side that staff have not read yet.</summary>
    private static int Unread(Store store, string? conversationId)
        => store.Where("support_messages", m => Store.Text(m["conversation_id"]) == conversationId
                                               && Store.Text(m["from_staff"]) != "true" && m["read_at"] is null).Count;

    // ----- consent -------------------------------------------------------------------------

    // ----- children ------------------------------------------------------------------------

    // ----- the parent's calendar -----------------------------------------------------------

    /// <summary>The kind of a day from the term dates: term, weekend, half_term, pd_day or holiday.</summary>
    private static string DayType(List<JsonObject> terms, DateOnly d)
    {
        if (d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) return "weekend";
        foreach (var t in terms)
        {
            if (Date(t["half_term_start"]) is { } hs && Date(t["half_term_end"]) is { } he && hs <= d && d <= he) return "half_term";
            if (t["pd_days"] is JsonArray pd && pd.Any(p => Date(p) == d)) return "pd_day";
        }
        return terms.Any(t => Date(t["start_date"]) is { } a && Date(t["end_date"]) is { } b && a <= d && d <= b) ? "term" : "holiday";
    }

    /// <summary>none, am, pm or both from a child's <c>schedule</c> <c>{mon:{am,pm}}</c>.</summary>
    private static string Scheduled(JsonObject child, DateOnly d)
    {
        var key = d.DayOfWeek switch
        {
            DayOfWeek.Monday => "mon", DayOfWeek.Tuesday => "tue", DayOfWeek.Wednesday => "wed",
            DayOfWeek.Thursday => "thu", DayOfWeek.Friday => "fri", _ => "",
        };
        if (child["schedule"] is not JsonObject s || s[key] is not JsonObject day) return "none";
        bool am = Store.Text(day["am"]) == "true", pm = Store.Text(day["pm"]) == "true";
        return am && pm ? "both" : am ? "am" : pm ? "pm" : "none";
    }

    /// <summary>
    /// <c>{_child,_from,_to}</c> → the child's days (type, booking, attendance) in the range, today's
    /// state and the current term's tally. Staff, or a guardian of the child.
    /// </summary>
    private static object AttendanceOverview(Ctx c)
    {
        var childId = c.Str("_child");
        var child = c.Store.Find("children", "id", childId);
        if (child is null) return c.Error(404, "no such child");
        if (!c.Has(StaffTypes) && !LinkedTo(c, childId)) return c.Error(403, "not your child");
        var today = Today;
        var from = Date(c["_from"]) ?? today.AddDays(-120);
        var to = Date(c["_to"]) ?? today.AddDays(7);
        var terms = c.Store.All("term_dates");
        var marks = c.Store.Where("attendance", a => Store.Text(a["child_id"]) == childId);

        JsonObject DayOf(DateOnly d)
        {
            var type = DayType(terms, d);
            var mine = marks.Where(a => Date(a["date"]) == d).ToList();
            var status = mine.Any(a => Store.Text(a["status"]) == "late") ? "late"
                : mine.Any(a => Store.Text(a["status"]) == "present") ? "present"
                : mine.Count > 0 && mine.All(a => Store.Text(a["status"]) is "absent" or "cancelled" or "excused") ? "absent"
                : "none";
            return new JsonObject
            {
                ["date"] = Iso(d),
                ["day_type"] = type,
                ["scheduled"] = type == "term" ? Scheduled(child, d) : "none",
                ["status"] = status,
                ["arrived_at"] = mine.Select(a => Store.Text(a["arrived_at"])).Where(x => x is not null).Min(),
                ["departed_at"] = mine.Select(a => Store.Text(a["departed_at"])).Where(x => x is not null).Max(),
            };
        }

        var days = new JsonArray();
        for (var d = from; d <= to; d = d.AddDays(1)) days.Add(DayOf(d));
        var now = DayOf(today);
        var nowMarks = marks.Where(a => Date(a["date"]) == today).ToList();
        var came = nowMarks.Where(a => Store.Text(a["status"]) is "present" or "late").ToList();
        var state = came.Count > 0 ? (came.All(a => a["departed_at"] is not null) ? "left" : "arrived")
            : Store.Text(now["status"]) == "absent" ? "absent"
            : Store.Text(now["scheduled"]) == "none" ? "not_scheduled" : "expected";

        JsonObject? summary = null;
        var term = terms.FirstOrDefault(t => Date(t["start_date"]) is { } a && Date(t["end_date"]) is { } b && a <= today && today <= b);
        if (term is not null)
        {
            var start = Date(term["start_date"])!.Value;
            var end = Date(term["end_date"])!.Value;
            int soFar = 0, total = 0, attended = 0, late = 0, absent = 0;
            for (var d = start; d <= end; d = d.AddDays(1))
            {
                if (DayType(terms, d) != "term" || Scheduled(child, d) == "none") continue;
                total++;
                if (d > today) continue;
                soFar++;
                switch (Store.Text(DayOf(d)["status"]))
                {
                    case "present": attended++; break;
                    case "late": late++; break;
                    case "absent": absent++; break;
                }
            }
            summary = new JsonObject
            {
                ["term_name"] = term["term_name"]?.DeepClone(),
                ["academic_year"] = term["academic_year"]?.DeepClone(),
                ["term_start"] = Iso(start),
                ["term_end"] = Iso(end),
                ["scheduled_days_so_far"] = soFar,
                ["attended_days"] = attended,
                ["late_days"] = late,
                ["absent_days"] = absent,
                ["total_scheduled_days_in_term"] = total,
                // Over the days the register recorded: a day with no record is not counted as missed.
                ["percent"] = attended + late + absent > 0 ? Math.Round(100.0 * (attended + late) / (attended + late + absent)) : 0,
            };
        }
        return new JsonObject
        {
            ["hub_id"] = child["brand_id"]?.DeepClone(),
            ["days"] = days,
            ["today_day_type"] = now["day_type"]?.DeepClone(),
            ["today_scheduled"] = now["scheduled"]?.DeepClone(),
            ["today_state"] = state,
            ["term_summary"] = summary,
        };
    }

    /// <summary>
    /// <c>{_from,_to,_hub?}</c> → the calendar's segments (terms, half terms, PD days and the breaks
    /// between terms) touching the range, the one today falls in and the next one to start.
    /// </summary>
    private static object TermCalendar(Ctx c)
    {
        var today = Today;
        var from = Date(c["_from"]) ?? today.AddDays(-400);
        var to = Date(c["_to"]) ?? today.AddDays(800);
        var terms = c.Store.All("term_dates").Where(t => Date(t["start_date"]) is not null && Date(t["end_date"]) is not null)
            .OrderBy(t => Date(t["start_date"])).ToList();
        var segments = new List<(string Kind, string Label, DateOnly Start, DateOnly End, JsonNode? Year)>();
        for (var i = 0; i < terms.Count; i++)
        {
            var t = terms[i];
            var name = Store.Text(t["term_name"]) ?? "Term";
            var year = t["academic_year"];
            var start = Date(t["start_date"])!.Value;
            var end = Date(t["end_date"])!.Value;
            segments.Add(("term", name + " term", start, end, year));
            if (Date(t["half_term_start"]) is { } hs && Date(t["half_term_end"]) is { } he)
                segments.Add(("half_term", "Half term", hs, he, year));
            if (t["pd_days"] is JsonArray pd)
                foreach (var p in pd)
                    if (Date(p) is { } pdDay) segments.Add(("pd_day", "PD day", pdDay, pdDay, year));
            if (i + 1 < terms.Count && Date(terms[i + 1]["start_date"]) is { } following && following > end.AddDays(1))
                segments.Add(("break", "Holiday", end.AddDays(1), following.AddDays(-1), year));
        }
        var inRange = segments.Where(s => s.End >= from && s.Start <= to).OrderBy(s => s.Start).ToList();
        JsonObject Seg((string Kind, string Label, DateOnly Start, DateOnly End, JsonNode? Year) s) => new()
        {
            ["kind"] = s.Kind,
            ["label"] = s.Label,
            ["start"] = Iso(s.Start),
            ["end"] = Iso(s.End),
            ["academic_year"] = s.Year?.DeepClone(),
        };
        // The narrowest segment holding today (a PD day inside a term) is the current one.
        var current = inRange.Where(s => s.Start <= today && today <= s.End)
            .OrderBy(s => s.End.DayNumber - s.Start.DayNumber).Select(Seg).FirstOrDefault();
        var next = inRange.Where(s => s.Start > today).OrderBy(s => s.Start).Select(Seg).FirstOrDefault();
        return new JsonObject
        {
            ["current"] = current,
            ["next_event"] = next,
            ["segments"] = Array(inRange.Select(s => (JsonNode)Seg(s))),
        };
    }
}
