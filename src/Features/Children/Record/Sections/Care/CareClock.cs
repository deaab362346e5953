using System;
using System.Globalization;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Care;

/// <summary>
/// THE CARE CLOCK, in ONE place: Care is judged in SETTING time (Europe/London, DST-aware), never the
/// viewer's machine time. Everything in Care reads its days from here.
/// </summary>
internal static class CareClock
{
    // ----- the calendar days -----

    private static readonly System.Lazy<TimeZoneInfo> London = new(() =>
    {
        // Tries the IANA id, then the Windows id, so either naming of the zone resolves; Lazy
        // looks it up once.
        foreach (string id in new[] { "Europe/London", "GMT Standard Time" })
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); } catch (TimeZoneNotFoundException) { } catch (InvalidTimeZoneException) { }

        // Neither time zone id is known on this machine: fall back to UTC.
        return TimeZoneInfo.Utc;
    });

    /// <summary>Today in SETTING time — the date the morning note is keyed on (Europe/London).</summary>
    public static DateOnly SettingToday => PageViewModel.DesignMode
        ? DesignToday // never read the real clock in the gallery (it would file notes under today's date)
        : DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, London.Value).DateTime);

    /// <summary>Today in the VIEWER's own clock — the journal reads "yesterday" the way the viewer lives it.</summary>
    public static DateOnly ViewerToday => PageViewModel.DesignMode ? DesignToday : DateOnly.FromDateTime(Formats.Today);

    /// <summary>The design moment: a WEDNESDAY (30 September 2026), pinned rather than derived, so a gallery still never
    /// depends on when it was taken.</summary>
    public static readonly DateOnly DesignToday = new(2026, 9, 30);

    /// <summary>A day's key as the server keys it — ISO yyyy-MM-dd, invariant.</summary>
    public static string Key(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null for null, blank, shorter than ten characters, or a leading part that is not an exact
    /// date.
    /// </summary>
    public static DateOnly? ParseDay(string? raw)
    {
        // Only the leading "yyyy-MM-dd" — the API also returns timestamps ("2026-05-02T23:00:00Z").
        if (string.IsNullOrWhiteSpace(raw) || raw.Length < 10) return null;
        // The date is taken as written, with no zone conversion; "2026-5-2" fails the exact
        // format.
        return DateOnly.TryParseExact(raw[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly d) ? d : null;
    }

    // ----- the words -----

    /// <summary>A day's weekday and date. A day from another year gets the long date, with its year.</summary>
    public static string DayName(DateOnly day)
    {
        // Midnight is only used for formatting; the time is never shown.
        var dt = day.ToDateTime(TimeOnly.MinValue);
        // The year is compared with the viewer's year, not the setting's.
        return day.Year != ViewerToday.Year
            ? Formats.LongDate(dt)
            : dt.ToString("dddd d MMMM", Formats.Culture);
    }

    /// <summary>The short form: "3 May", and "3 May 2024" when the year differs.</summary>
    public static string ShortDay(DateOnly day)
    {
        var dt = day.ToDateTime(TimeOnly.MinValue);
        return day.Year != ViewerToday.Year
            ? dt.ToString("d MMMM yyyy", Formats.Culture)
            : dt.ToString("d MMMM", Formats.Culture);
    }

    /// <summary>A day's heading: today, yesterday, else its name. A missing day reads as "earlier".</summary>
    public static string Heading(DateOnly? day)
    {
        if (day is not { } d) return Loc.T("child-sec-care.day.earlier");
        var today = ViewerToday;
        if (d == today) return Loc.T("child-sec-care.day.today");
        // Yesterday is counted from the viewer's today; in design mode that is 29 September 2026.
        if (d == today.AddDays(-1)) return Loc.T("child-sec-care.day.yesterday");
        return DayName(d);
    }
}
