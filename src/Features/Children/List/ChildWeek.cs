using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Children.List;

/// <summary>
/// A child's weekly schedule. A "slot" is one day for one session (morning or afternoon).
/// </summary>
public sealed class ChildWeek
{
    /// <summary>The day keys, in schedule order.</summary>
    public static readonly string[] Keys = { "mon", "tue", "wed", "thu", "fri" };

    /// <summary>
    /// Index 0–4 lines up with Keys; any other index passed to Am or Pm throws.
    /// </summary>
    private readonly bool[] _am = new bool[5];
    private readonly bool[] _pm = new bool[5];

    /// <summary>
    /// Reads the child's schedule, tolerating absence and unknown shapes. Missing or malformed
    /// days stay empty rather than throwing — this is display data, not validation.
    /// </summary>
    public static ChildWeek From(JsonElement? schedule)
    {
        var week = new ChildWeek();
        // Null, arrays, strings and other non-object values all give an empty week.
        if (schedule is not { ValueKind: JsonValueKind.Object } s) return week;

        for (var i = 0; i < Keys.Length; i++)
        {
            // Missing days and days that are not objects stay off. Keys outside mon–fri are
            // ignored.
            if (!s.TryGetProperty(Keys[i], out var day) || day.ValueKind != JsonValueKind.Object) continue;
            week._am[i] = IsTrue(day, "am");
            week._pm[i] = IsTrue(day, "pm");
        }
        return week;
    }

    /// <summary>Whether the day's morning session is on.</summary>
    public bool Am(int day) => _am[day];

    /// <summary>Whether the day's afternoon session is on.</summary>
    public bool Pm(int day) => _pm[day];

    /// <summary>How many sessions are on across the week.</summary>
    public int Sessions => _am.Count(x => x) + _pm.Count(x => x);

    /// <summary>One cell per day: the day's initial and which sessions run that day.</summary>
    public IReadOnlyList<WeekCell> Cells =>
        Enumerable.Range(0, 5)
            .Select(i => new WeekCell(DayName(i).Substring(0, 1), _am[i], _pm[i]))
            .ToList();

    /// <summary>The narrow summary for the cell headline — days named out, sessions condensed.</summary>
    public string Summary
    {
        get
        {
            var pattern = Enumerable.Range(0, 5)
                .Select(i => (_am[i] ? 1 : 0) | (_pm[i] ? 2 : 0))
                .ToArray();

            if (pattern.All(p => p == 0)) return Loc.T("children-list.sessions.none");

            var parts = new List<string>();
            // Distinct keeps first-seen order, so groups follow their earliest day. Example:
            // [3,1,3,0,0] gives the "Mon, Wed" all-day group, then the "Tue" morning group.
            foreach (var p in pattern.Where(p => p != 0).Distinct())
            {
                var days = Enumerable.Range(0, 5).Where(i => pattern[i] == p).ToList();
                var tail = p == 3 ? Loc.T("children-list.sessions.all_day") : (p == 1 ? Loc.T("children-list.sessions.am") : Loc.T("children-list.sessions.pm"));
                parts.Add(Loc.T("children-list.sessions.group", DayRuns(days), tail));
            }
            return string.Join(Loc.T("children-list.sessions.separator"), parts);
        }
    }

    /// <summary>The full detail for the tooltip — every session day, nothing condensed.</summary>
    public string Detail
    {
        get
        {
            var rows = Enumerable.Range(0, 5)
                .Select(i =>
                {
                    var am = _am[i];
                    var pm = _pm[i];
                    // Both sessions are checked first so a full day is listed once with the
                    // combined label.
                    return am && pm ? DayName(i) + " " + Loc.T("children-list.sessions.am_pm") :
                        am ? DayName(i) + " " + Loc.T("children-list.sessions.am") :
                        pm ? DayName(i) + " " + Loc.T("children-list.sessions.pm") : null;
                })
                .Where(s => s != null)
                .ToList();

            // Exactly one session uses the singular key; zero never reaches the output because
            // rows is then empty.
            var sessions = Sessions == 1 ? Loc.T("children-list.sessions.count_one") : Loc.T("children-list.sessions.count", Sessions);
            return rows.Count == 0 ? Loc.T("children-list.sessions.none") : string.Join(Loc.T("children-list.sessions.separator"), rows) + System.Environment.NewLine + sessions;
        }
    }

    /// <summary>The localized name of the day at the given index.</summary>
    private static string DayName(int i) => Loc.T("children-list.day." + Keys[i]);

    /// <summary>Collapses consecutive days into ranges: [0,1,2] → "Mon–Wed", [0,2,3] → "Mon, Wed–Thu".</summary>
    private static string DayRuns(List<int> days)
    {
        var parts = new List<string>();
        var i = 0;
        while (i < days.Count)
        {
            var j = i;
            while (j + 1 < days.Count && days[j + 1] == days[j] + 1) j++;
            // Two or more consecutive days become a range, so [0,1] reads "Mon–Tue". A lone day is
            // added by name.
            if (j > i)
                parts.Add(Loc.T("children-list.day.range", DayName(days[i]), DayName(days[j])));
            else
                for (var k = i; k <= j; k++) parts.Add(DayName(days[k]));
            i = j + 1;
        }
        return string.Join(Loc.T("children-list.day.list_separator"), parts);
    }

    /// <summary>
    /// Only JSON true or the string "true" in any case counts as on. false, 1 and "yes" are off.
    /// </summary>
    private static bool IsTrue(JsonElement obj, string key) =>
        obj.TryGetProperty(key, out var v) &&
        (v.ValueKind == JsonValueKind.True ||
         (v.ValueKind == JsonValueKind.String && string.Equals(v.GetString(), "true", System.StringComparison.OrdinalIgnoreCase)));
}

/// <summary>One day's cell: the day's initial letter with the session state folded in.</summary>
public sealed record WeekCell(string Letter, bool Am, bool Pm);
