using System.Globalization;
using System.Text.Json;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Attendance;

/// <summary>London-time helpers for attendance.</summary>
public static class AttendanceClock
{
    /// <summary>Falls back to Local when no London zone is found.</summary>
    private static readonly TimeZoneInfo London = FindLondon();

    private static TimeZoneInfo FindLondon()
    {
        // IANA id first, then the Windows id; if neither resolves, dates follow the machine's own
        // zone.
        foreach (var id in new[] { "Europe/London", "GMT Standard Time" })
            if (TimeZoneInfo.TryFindSystemTimeZoneById(id, out var tz)) return tz;
        return TimeZoneInfo.Local;
    }

    /// <summary>When set, used instead of the current time.</summary>
    public static DateTimeOffset? FixedNow { get; set; }
    /// <summary>
    /// FixedNow may carry any offset; it is converted like the real clock. The result is London
    /// wall time with Unspecified kind.
    /// </summary>
    public static DateTime Now => TimeZoneInfo.ConvertTime(FixedNow ?? DateTimeOffset.UtcNow, London).DateTime;
    public static DateOnly Today => DateOnly.FromDateTime(Now);

    /// <summary>London wall time of t.</summary>
    public static TimeOnly LondonTime(DateTimeOffset t) =>
        TimeOnly.FromDateTime(TimeZoneInfo.ConvertTime(t, London).DateTime);

    public static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Accepts JSON date ("yyyy-MM-dd") or timestamp ("yyyy-MM-ddT...") strings.</summary>
    public static DateOnly? ParseDate(string? s)
    {
        // Only the first 10 characters are read, so a timestamp's time and offset are dropped: the
        // date is the one written, not shifted to London.
        if (s is null || s.Length < 10) return null;
        return DateOnly.TryParseExact(s[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : null;
    }

    /// <summary>Monday of the ISO week containing d.</summary>
    public static DateOnly Monday(DateOnly d) =>
        d.AddDays(-((7 + (int)d.DayOfWeek - (int)DayOfWeek.Monday) % 7));

    /// <summary>Schedule keys mon..fri (Sat/Sun null).</summary>
    public static string? WeekdayKey(DateOnly d) => d.DayOfWeek switch
    {
        DayOfWeek.Monday => "mon",
        DayOfWeek.Tuesday => "tue",
        DayOfWeek.Wednesday => "wed",
        DayOfWeek.Thursday => "thu",
        DayOfWeek.Friday => "fri",
        _ => null
    };

    /// <summary>Slots ticked in the schedule for a date.</summary>
    public static IReadOnlyList<string> Slots(JsonElement? schedule, DateOnly d)
    {
        var key = WeekdayKey(d);
        // Weekends, a missing schedule or a non-object schedule give an empty list.
        if (key is null || schedule is not { ValueKind: JsonValueKind.Object } s)
            return Array.Empty<string>();
        if (!s.TryGetProperty(key, out var day) || day.ValueKind != JsonValueKind.Object)
            return Array.Empty<string>();

        // Both `true` and `"true"` count as ticked.
        bool IsTrue(JsonElement o, string k) => o.TryGetProperty(k, out var v)
            && (v.ValueKind == JsonValueKind.True
                || (v.ValueKind == JsonValueKind.String && v.GetString() == "true"));

        // "am" is always listed before "pm".
        var slots = new List<string>(2);
        if (IsTrue(day, "am")) slots.Add("am");
        if (IsTrue(day, "pm")) slots.Add("pm");
        return slots;
    }
}
