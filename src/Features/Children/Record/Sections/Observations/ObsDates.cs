using System.Globalization;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;

/// <summary>The section's date parsing, formatting and "today".</summary>
public static class ObsDates
{
    /// <summary>The stored <c>date</c> (`yyyy-MM-dd`) as a day, else null.</summary>
    public static DateOnly? ParseDay(string? raw)
        => raw is not null && raw.Length >= 10 && DateOnly.TryParseExact(raw[..10], "yyyy-MM-dd",
               CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : null;

    /// <summary>Invariant <c>yyyy-MM-dd</c>, for the API query strings.</summary>
    public static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>The local calendar day a UTC instant falls on.</summary>
    public static DateOnly LocalDay(DateTimeOffset utc) => DateOnly.FromDateTime(Formats.ToLocal(utc));

    /// <summary>
    /// In design mode the fixed ObservationsDesign.Today is used instead of the clock.
    /// </summary>
    public static DateOnly Today => PageViewModel.DesignMode
        ? ObservationsDesign.Today
        : DateOnly.FromDateTime(Formats.Today);

    /// <summary>
    /// The abbreviation follows Formats.Culture, unlike Iso, which is invariant.
    /// </summary>
    public static string ShortWeekday(DateOnly d) => d.ToString("ddd", Formats.Culture);
    public static string DayMonth(DateOnly d) => d.ToString("d MMM", Formats.Culture);
    public static string Date(DateOnly d) => Formats.Date(d);
    /// <summary>
    /// The day is turned into midnight with an unspecified kind before formatting; no time-zone
    /// shift applies.
    /// </summary>
    public static string LongDate(DateOnly d) => Formats.LongDate(d.ToDateTime(TimeOnly.MinValue));
}
