using System.Globalization;
using System.Text.Json;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Home;

/// <summary>
/// The home screens' clock and calendar: today's business date on Europe/London, the weekday
/// keys of a child's schedule, and the closure reason of a day from the term dates.
/// </summary>
public static class HomeToday
{
    /// <summary>Design seam: a pinned clock. Null means the live clock.</summary>
    public static DateTimeOffset? FixedNow { get; set; }

    private static readonly TimeZoneInfo London = Find();

    private static TimeZoneInfo Find()
    {
        foreach (var id in new[] { "Europe/London", "GMT Standard Time" })
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch { /* try the next */ }
        }
        return TimeZoneInfo.Local;
    }

    /// <summary>Now, in Europe/London.</summary>
    public static DateTimeOffset Now => TimeZoneInfo.ConvertTime(FixedNow ?? DateTimeOffset.UtcNow, London);

    public static DateOnly Date => DateOnly.FromDateTime(Now.DateTime);

    /// <summary>Today as <c>yyyy-MM-dd</c>.</summary>
    public static string Iso => Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Monday to Friday, as the schedule keys them.</summary>
    public static IReadOnlyList<string> SchoolWeek { get; } = ["mon", "tue", "wed", "thu", "fri"];

    /// <summary>The first ten characters as a date; null when missing or malformed.</summary>
    public static DateOnly? ParseDate(string? s)
        => s is { Length: >= 10 } && DateOnly.TryParseExact(s[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : null;

    /// <summary>A timestamp; one without an offset is read as UTC.</summary>
    public static DateTimeOffset? ParseInstant(string? s)
        => !string.IsNullOrWhiteSpace(s) && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    /// <summary>"Mon 14 Dec".</summary>
    public static string ShortDate(DateOnly d) => d.ToString("ddd d MMM", CultureInfo.CurrentCulture);

    /// <summary>"14 Dec".</summary>
    public static string DayMonth(DateOnly d) => d.ToString("d MMM", CultureInfo.CurrentCulture);

    /// <summary>HH:mm in London.</summary>
    public static string Clock(DateTimeOffset t) => TimeZoneInfo.ConvertTime(t, London).ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>How long ago: "just now", "12 min ago", "3 h ago", "2 days ago".</summary>
    public static string Ago(DateTimeOffset t)
    {
        var span = (FixedNow ?? DateTimeOffset.UtcNow) - t;
        if (span.TotalMinutes < 1) return Loc.T("home.ago.now");
        if (span.TotalHours < 1) return Loc.T("home.ago.minutes", (int)span.TotalMinutes);
        if (span.TotalDays < 1) return Loc.T("home.ago.hours", (int)span.TotalHours);
        var days = (int)span.TotalDays;
        return Loc.T(days == 1 ? "home.ago.day" : "home.ago.days", days);
    }

    /// <summary>The schedule key of a weekday; null on Saturday and Sunday.</summary>
    public static string? WeekdayKey(DateOnly d) => d.DayOfWeek switch
    {
        DayOfWeek.Monday => "mon",
        DayOfWeek.Tuesday => "tue",
        DayOfWeek.Wednesday => "wed",
        DayOfWeek.Thursday => "thu",
        DayOfWeek.Friday => "fri",
        _ => null,
    };

    /// <summary>The morning and afternoon sessions a schedule <c>{mon:{am,pm}}</c> books on a day.</summary>
    public static (bool Am, bool Pm) Sessions(JsonElement? schedule, string? dayKey)
    {
        if (dayKey is null || schedule is not { ValueKind: JsonValueKind.Object } s
            || !s.TryGetProperty(dayKey, out var day)) return (false, false);
        if (day.ValueKind == JsonValueKind.True) return (true, true);
        if (day.ValueKind != JsonValueKind.Object) return (false, false);
        static bool On(JsonElement o, string k) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
        return (On(day, "am"), On(day, "pm"));
    }

    /// <summary>
    /// The string key of why the setting is shut on a day (weekend, half term, PD day, holiday);
    /// null on an open day. Without term dates only weekends are closures.
    /// </summary>
    public static string? ClosedReasonKey(DateOnly day, IReadOnlyList<HomeTermDate>? terms)
    {
        if (WeekdayKey(day) is null) return "home.closed.weekend";
        if (terms is not { Count: > 0 }) return null;
        foreach (var t in terms)
        {
            if (ParseDate(t.HalfTermStart) is { } hs && ParseDate(t.HalfTermEnd) is { } he && hs <= day && day <= he)
                return "home.closed.half_term";
            if (t.PdDays?.Any(p => ParseDate(p) == day) == true) return "home.closed.pd_day";
        }
        return terms.Any(t => ParseDate(t.StartDate) is { } a && a <= day && (ParseDate(t.EndDate) ?? a) >= day)
            ? null : "home.closed.holiday";
    }
}
