using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalvoVo.Desktop.Features.ParentHome;

/// <summary>
/// Dates for the parent app. Everything a parent sees is bucketed on Europe/London.
/// </summary>
internal static class PDates
{
    /// <summary>Test seam. Null means the live clock.</summary>
    public static DateTime? FixedNow;

    private static readonly TimeZoneInfo London = Find();

    private static readonly CultureInfo Gb = CultureInfo.GetCultureInfo("en-GB");

    private static TimeZoneInfo Find()
    {
        // The IANA id is tried first, then the Windows id. If neither is found, local time is
        // used.
        foreach (var id in new[] { "Europe/London", "GMT Standard Time" })
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch { /* try the next */ }
        }

        return TimeZoneInfo.Local;
    }

    /// <summary>Now, in Europe/London.</summary>
    public static DateTime Now => FixedNow ?? TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, London).DateTime;

    /// <summary>
    /// FixedNow is taken as already being London time and is not converted.
    /// </summary>
    public static DateOnly Today => DateOnly.FromDateTime(Now);

    public static string TodayKey => Key(Today);

    public static string Key(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static DateOnly? Date(string? key)
    {
        // Only the first ten characters are read, so a full ISO timestamp also gives its date,
        // with no zone conversion.
        if (key is null || key.Length < 10) return null;
        return DateOnly.TryParseExact(key[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : null;
    }

    public static bool IsWeekend(DateOnly d) => d.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday;

    /// <summary>Parse a timestamp leniently; null when it cannot be read.</summary>
    public static DateTimeOffset? Timestamp(string? raw)
    {
        // A string without an offset is read as UTC.
        return string.IsNullOrWhiteSpace(raw)
            ? null
            : DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dt)
                ? dt
                : null;
    }

    public static DateTime ToLondon(DateTimeOffset t) => TimeZoneInfo.ConvertTime(t, London).DateTime;

    /// <summary>The London date of a reading, stable against both UTC and DST.</summary>
    public static string? DayKey(string? timestamp)
    {
        // The date is taken after conversion to London. For example, 23:30 UTC in summer falls on
        // the next London day.
        return Timestamp(timestamp) is { } t ? Key(DateOnly.FromDateTime(ToLondon(t))) : null;
    }

    public static string? DayKey(DateTimeOffset? t) => t is { } d ? Key(DateOnly.FromDateTime(ToLondon(d))) : null;

    /// <summary>HH:mm on the 24-hour clock, in London.</summary>
    public static string? Clock(string? raw) => Timestamp(raw) is { } t ? ToLondon(t).ToString("HH:mm", Gb) : null;

    public static string? Clock(DateTimeOffset? t) => t is { } d ? ToLondon(d).ToString("HH:mm", Gb) : null;

    /// <summary>"Monday 26 May".</summary>
    public static string LongDay(DateOnly d) => d.ToString("dddd d MMMM", Gb);

    /// <summary>"26 May".</summary>
    public static string ShortDay(DateOnly d) => d.ToString("d MMM", Gb);

    /// <summary>"Mon".</summary>
    public static string WeekdayShort(DateOnly d) => d.ToString("ddd", Gb);

    /// <summary>Friendly relative day: Today, Yesterday, else "Monday 26 May".</summary>
    public static string Friendly(DateOnly d)
    {
        if (d == Today) return "Today";
        if (d == Today.AddDays(-1)) return "Yesterday";
        return LongDay(d);
    }

    /// <summary>Monday of the week containing d.</summary>
    public static DateOnly Monday(DateOnly d) => d.AddDays(-(((int)d.DayOfWeek + 6) % 7));

    /// <summary>Weekdays of the week containing d, Mon through Fri.</summary>
    public static List<DateOnly> Weekdays(DateOnly d)
    {
        var start = Monday(d);
        return Enumerable.Range(0, 5).Select(start.AddDays).ToList();
    }

    /// <summary>The default day: today, or the Friday before when it is a weekend.</summary>
    public static DateOnly DefaultDay()
    {
        var t = Today;
        return t.DayOfWeek switch
        {
            DayOfWeek.Sunday => t.AddDays(-2),
            DayOfWeek.Saturday => t.AddDays(-1),
            _ => t
        };
    }

    /// <summary>How long ago a moment was, in the words a parent wants: "now", "12 min. ago".</summary>
    public static string? Relative(string? raw)
    {
        if (Timestamp(raw) is not { } t) return null;
        // Whole units are truncated. A future timestamp gives a negative span and shows as "now".
        var span = DateTimeOffset.UtcNow - t;
        if (span.TotalSeconds < 60) return "now";
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes} min. ago";
        if (span.TotalHours < 24) return $"{(int)span.TotalHours} hr. ago";
        if (span.TotalDays < 7) return $"{(int)span.TotalDays} day{((int)span.TotalDays == 1 ? "" : "s")} ago";
        // Seven days or more show as whole weeks. Example: 20 days gives "2 wk. ago".
        return $"{(int)(span.TotalDays / 7)} wk. ago";
    }
}
