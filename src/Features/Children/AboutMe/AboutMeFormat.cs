/*
 * Turns a child's detail fields into display text: a name, a birthday, a weekly session summary,
 * capture stamps, a PDF file name and a possessive form. ReadSchedule parses the raw schedule JSON
 * into per-weekday morning and afternoon flags. Sessions then condenses those flags into one line,
 * using Runs to group adjacent weekdays that share a session kind. Every user-facing phrase comes
 * from a Loc.T key, so wording and order belong to the localization files.
 */
using System.Text;
using System.Text.Json;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Children.AboutMe;

public static class AboutMeFormat
{
    /// <summary>
    /// Weekday keys in Monday-to-Friday order. ReadSchedule reads only these keys, and Runs uses
    /// their positions here to decide which days are adjacent.
    /// </summary>
    private static readonly string[] Days = ["mon", "tue", "wed", "thu", "fri"];

    public static string NameOf(AboutMeChildRow row)
    {
        // A non-blank display name wins. Otherwise the first and last names are joined and
        // trimmed, and a null part adds nothing to the concatenation. If both are missing, the
        // localized unnamed text is used.
        if (!string.IsNullOrWhiteSpace(row.DisplayName))
        {
            return row.DisplayName.Trim();
        }

        var full = (row.FirstName + " " + row.LastName).Trim();
        return full.Length > 0 ? full : Loc.T("about-me.unnamed");
    }

    public static string? Birthday(int? day, int? month)
    {
        if (day is not (>= 1 and <= 31) || month is not (>= 1 and <= 12))
        {
            return null;
        }

        // The year 2000 is a leap year, so 29 February is accepted. Days past the month's end are
        // rejected: day 31 with month 4 gives DaysInMonth 30, so the result is null.
        if (day > DateTime.DaysInMonth(2000, month!.Value))
        {
            return null; // 30 February - not a date, just a typo.
        }

        // The fixed year only makes the DateTime valid; the format prints just the day and the
        // month name.
        return new DateTime(2000, month.Value, day!.Value)
            .ToString("d MMMM", Formats.Culture);
    }

    public static Dictionary<string, AboutMeDay>? ReadSchedule(JsonElement? json)
    {
        // Anything other than a JSON object, including null, gives null instead of an empty
        // dictionary.
        if (json is not { ValueKind: JsonValueKind.Object } obj)
        {
            return null;
        }

        var sessions = new Dictionary<string, AboutMeDay>();
        foreach (var day in Days)
        {
            if (!obj.TryGetProperty(day, out var d) || d.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // A flag counts only if it is JSON true or the exact string "true". A missing
            // property, false, numbers and other strings all count as off.
            var am = d.TryGetProperty("am", out var a) && IsTrue(a);
            var pm = d.TryGetProperty("pm", out var p) && IsTrue(p);
            if (am || pm)
            {
                // Only days with at least one session are stored, so a day present with both flags
                // off is dropped.
                sessions[day] = new AboutMeDay { Am = am, Pm = pm };
            }
        }

        return sessions.Count > 0 ? sessions : null;
    }

    private static bool IsTrue(JsonElement e) =>
        e.ValueKind == JsonValueKind.True ||
        e.ValueKind == JsonValueKind.String && e.GetString() == "true";

    public static string? Sessions(Dictionary<string, AboutMeDay>? sessions)
    {
        if (sessions is null || sessions.Count == 0)
        {
            return null;
        }

        // Scheduled days are put in weekday order whatever the dictionary order is. Keys that are
        // not in Days are ignored.
        var on = Days.Where(sessions.ContainsKey).ToList();
        var kinds = on.Select(d => Kind(sessions[d])).Distinct().ToList();

        // When every day has the same kind, a constant kindOf breaks runs only at gaps. For
        // example, Mon, Tue, Wed and Fri, all "am", give a span label for Mon–Wed and a single
        // label for Fri. All five days use the every-weekday phrase instead.
        if (kinds.Count == 1)
        {
            var part = Loc.T("about-me.sessions." + kinds[0]);
            return on.Count == 5
                ? Loc.T("about-me.sessions.every_weekday", part)
                : Loc.T("about-me.sessions.some_days",
                    part, string.Join(" · ", Runs(on, _ => "").Select(r => r.Label)));
        }

        // With mixed kinds, each run of adjacent days with the same kind gets its own part. A run
        // of several days uses the range key and a single day uses the one key. For example, Mon
        // full, Tue full and Wed am give two parts.
        return string.Join(" · ",
            Runs(on, d => Kind(sessions[d])).Select(r =>
                Loc.T("about-me.sessions.day_part",
                    r.Label, Loc.T(r.Count > 1
                        ? "about-me.sessions.range." + r.Kind
                        : "about-me.sessions.one." + r.Kind))));
    }

    /// <summary>
    /// Scans greedily. Starting at i, j advances while the next day is the next weekday and has the
    /// same kind as on[i]. It then yields the label, the kind and the length j-i+1, and continues
    /// after j.
    /// </summary>
    private static IEnumerable<(string Label, string Kind, int Count)> Runs(
        List<string> on, Func<string, string> kindOf)
    {
        var i = 0;
        while (i < on.Count)
        {
            var j = i;
            while (j + 1 < on.Count &&
                   Array.IndexOf(Days, on[j + 1]) == Array.IndexOf(Days, on[j]) + 1 &&
                   kindOf(on[j + 1]) == kindOf(on[i]))
            {
                j++;
            }

            var label = j == i
                ? DayShort(on[i])
                : Loc.T("about-me.sessions.span", DayShort(on[i]), DayShort(on[j]));
            yield return (label, kindOf(on[i]), j - i + 1);
            i = j + 1;
        }
    }

    /// <summary>
    /// Both flags give "full" and morning only gives "am". Any other day, including one with
    /// neither flag, maps to "pm".
    /// </summary>
    private static string Kind(AboutMeDay d) => d is { Am: true, Pm: true } ? "full" : d.Am ? "am" : "pm";

    private static string DayShort(string d) => Loc.T("about-me.day." + d);

    public static string Captured(DateTimeOffset at) =>
        Loc.T("about-me.captured", DayMonthYear(at), Formats.Time(at));

    /// <summary>
    /// Converts to local time before formatting, so the printed date is the local one.
    /// </summary>
    public static string DayMonthYear(DateTimeOffset at) =>
        Formats.ToLocal(at).ToString("d MMMM yyyy", Formats.Culture);

    public static string PdfFileName(string name)
    {
        // Adds the characters that Windows forbids to the platform's own invalid set. A name built
        // on one platform then stays valid on another.
        var bad = Path.GetInvalidFileNameChars()
            .Concat(['/', '\\', ':', '*', '?', '"', '<', '>', '|'])
            .ToHashSet();
        // Control characters are also removed. Trimming spaces and then dots keeps names like
        // "..." or " . " from surviving; they become empty and fall back to the unnamed text.
        var clean = new string([.. name.Where(c => !bad.Contains(c) && !char.IsControl(c))])
            .Trim().Trim('.');
        return Loc.T("about-me.pdf.filename", clean.Length == 0 ? Loc.T("about-me.unnamed") : clean);
    }

    public static string Possessive(string firstName) =>
        firstName.EndsWith('s')
            ? Loc.T("about-me.possessive_s", firstName)
            : Loc.T("about-me.possessive", firstName);
}
