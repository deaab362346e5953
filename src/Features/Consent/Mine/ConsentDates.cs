using System.Globalization;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Consent.Mine;

/// <summary>
/// Turns the consent form's date strings into human dates. Kept apart from
/// the page and the service so the parsing can be tested on its own.
/// </summary>
public static class ConsentDates
{
    /// <summary>Injected by tests; the real clock everywhere else.</summary>
    public static Func<DateTime> Now { get; set; } = () => DateTime.Now;

    /// <summary>
    /// The local date from the swappable clock, read at each use.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(Now());

    /// <summary>Current culture, read at each call.</summary>
    private static CultureInfo Culture => CultureInfo.CurrentCulture;

    /// <summary>Parses either an ISO instant or a plain yyyy-MM-dd.</summary>
    public static DateTime? ParseInstant(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var t = raw.Trim();

        // Checked before the instant parse. Read as an instant, a bare date would be UTC midnight
        // and could show as the day before on a machine west of UTC. Here it stays local midnight.
        if (DateOnly.TryParseExact(t, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var date))
            return date.ToDateTime(TimeOnly.MinValue);

        // A server that omits the zone is still UTC; the result is shown in
        // this machine's local time.
        if (DateTimeOffset.TryParse(t, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var instant))
            return instant.LocalDateTime;

        return null;
    }

    /// <summary>
    /// The deadline as a calendar date, so "due today" holds for the whole day.
    /// </summary>
    public static DateOnly? ParseDeadline(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var t = raw.Trim();

        if (DateOnly.TryParseExact(t, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var date))
            return date;

        // An instant deadline counts on the local calendar day it falls on.
        if (ParseInstant(t) is { } d) return DateOnly.FromDateTime(d);
        return null;
    }

    public static bool IsOverdue(string? deadline)
    {
        var d = ParseDeadline(deadline);
        // Due today is not overdue, and a missing or unreadable deadline never is.
        return d is { } day && day < Today;
    }

    /// <summary>"3 Jun", or "3 Jun 2025" from another year.</summary>
    public static string ShortDate(string? raw) =>
        ParseInstant(raw) is not { } d ? ""
        : d.Year == Today.Year
            ? d.ToString("d MMM", Culture)
            : d.ToString("d MMM yyyy", Culture);

    /// <summary>"Today at 14:32", "Yesterday at 09:15", "2 Jun at 08:00".</summary>
    public static string DateTimeLabel(string? raw)
    {
        if (ParseInstant(raw) is not { } d) return "";
        var day = DateOnly.FromDateTime(d);
        var time = d.ToString("HH:mm", Culture);

        if (day == Today) return Loc.T("consent-mine.date.today_at", time);
        if (day == Today.AddDays(-1)) return Loc.T("consent-mine.date.yesterday_at", time);

        var date = day.Year == Today.Year
            ? d.ToString("d MMM", Culture)
            : d.ToString("d MMM yyyy", Culture);
        return Loc.T("consent-mine.date.day_at", date, time);
    }

    /// <summary>"Due today", "Due tomorrow", "Overdue — 1 Jun", "Due 8 Jun".</summary>
    public static string? DeadlineLabel(string? raw)
    {
        if (ParseDeadline(raw) is not { } day) return null;
        var today = Today;
        var dt = day.ToDateTime(TimeOnly.MinValue);

        if (day == today) return Loc.T("consent-mine.due.today");
        // Two or more days ahead falls through to the dated label.
        if (day == today.AddDays(1)) return Loc.T("consent-mine.due.tomorrow");
        if (day < today)
            return Loc.T("consent-mine.due.overdue",
                dt.ToString(day.Year == today.Year ? "d MMM" : "d MMM yyyy", Culture));

        return day.Year == today.Year
            ? Loc.T("consent-mine.due.on", dt.ToString("ddd d MMM", Culture))
            : Loc.T("consent-mine.due.on", dt.ToString("d MMM yyyy", Culture));
    }
}
