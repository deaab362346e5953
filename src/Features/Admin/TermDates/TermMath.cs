using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using ZalvoVo.Desktop.Core;

namespace ZalvoVo.Desktop.Features.Admin.TermDates;

/// <summary>
/// Calendar math for the term-dates page, on DateOnly throughout: a term date
/// is a calendar date, not an instant.
/// </summary>
public static class TermMath
{
    /// <summary>Parses the leading yyyy-MM-dd of a wire date; null if it isn't one.</summary>
    public static DateOnly? Parse(string? s)
    {
        // The length check keeps the s[..10] slice from throwing. A full timestamp parses to its
        // date part.
        if (string.IsNullOrWhiteSpace(s) || s.Length < 10) return null;
        return DateOnly.TryParseExact(s[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                      DateTimeStyles.None, out var d)
            ? d
            : null;
    }

    public static string Wire(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    // Academic years start in August.
    public static int AcademicYearOf(DateOnly d) => d.Month < 8 ? d.Year - 1 : d.Year;

    /// <summary>
    /// 2024 gives "2024/25" and 2099 gives "2099/00".
    /// </summary>
    public static string YearLabel(int year) => $"{year}/{(year + 1) % 100:00}";

    public static bool IsWeekend(DateOnly d) =>
        d.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday;

    public static DateOnly TodayDate => DateOnly.FromDateTime(Formats.Today);
}
