using System.Globalization;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Panic;

/// <summary>How an alarm's name, times, spans and location read, on the overlay and in the history.</summary>
public static class PanicFormat
{
    /// <summary>The name of who raised it; a placeholder when the row has none.</summary>
    public static string Name(string? staffName)
        => string.IsNullOrWhiteSpace(staffName) ? Loc.T("panic.name.unknown") : staffName.Trim();

    /// <summary>A backend timestamp; null when missing or unreadable. Without an offset it is UTC.</summary>
    public static DateTimeOffset? Parse(string? text)
        => DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at) ? at : null;

    /// <summary>How long ago, e.g. "4 min ago".</summary>
    public static string Ago(DateTimeOffset at, DateTimeOffset now)
    {
        var span = now - at;
        if (span.TotalMinutes < 1) return Loc.T("panic.ago.now");
        if (span.TotalHours < 1) return Loc.T("panic.ago.minutes", (int)span.TotalMinutes);
        if (span.TotalDays < 1) return Loc.T("panic.ago.hours", (int)span.TotalHours);
        return Loc.T("panic.ago.days", (int)span.TotalDays);
    }

    /// <summary>A duration, e.g. "50 s", "6 min", "1 h 5 min", "2 d 3 h".</summary>
    public static string Span(TimeSpan t)
    {
        if (t.TotalMinutes < 1) return Loc.T("panic.span.seconds", Math.Max(0, (int)t.TotalSeconds));
        if (t.TotalHours < 1) return Loc.T("panic.span.minutes", (int)t.TotalMinutes);
        if (t.TotalDays < 1) return Loc.T("panic.span.hours", (int)t.TotalHours, t.Minutes);
        return Loc.T("panic.span.days", (int)t.TotalDays, t.Hours);
    }

    /// <summary>Both coordinates present and on the globe.</summary>
    public static bool HasLocation(double? lat, double? lng)
        => lat is >= -90 and <= 90 && lng is >= -180 and <= 180;

    public static string Coordinates(double lat, double lng)
        => lat.ToString("0.00000", CultureInfo.InvariantCulture) + ", " + lng.ToString("0.00000", CultureInfo.InvariantCulture);

    /// <summary>The place on a web map.</summary>
    public static string MapUrl(double lat, double lng)
        => "https://www.google.com/maps/search/?api=1&query="
           + lat.ToString("0.#####", CultureInfo.InvariantCulture) + "," + lng.ToString("0.#####", CultureInfo.InvariantCulture);
}
