using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Admin.TermDates;

/// <summary>One term, as the calendar thinks about it.</summary>
/// <remarks>
/// <para>
/// HasHalfTerm says whether the term has a half term; HalfStart/HalfEnd are
/// only read when it does.
/// </para>
/// <para>
/// IsSelected is an observable flag on the item itself, so a view can bind
/// the selection state of each row.
/// </para>
/// <para>
/// Everything else is fixed once the item is built: dates, PD days, academic
/// year and teaching-day count are computed in the constructor.
/// </para>
/// </remarks>
public sealed partial class TermItem : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public TermItem(TermDateRow row)
    {
        Row = row;
        // A blank name falls back to the localized "unnamed" text. Other names are trimmed.
        Name = string.IsNullOrWhiteSpace(row.TermName)
            ? Loc.T("admin-term-dates.unnamed")
            : row.TermName.Trim();
        Start = TermMath.Parse(row.StartDate);
        End = TermMath.Parse(row.EndDate);
        HalfStart = TermMath.Parse(row.HalfTermStart);
        HalfEnd = TermMath.Parse(row.HalfTermEnd);
        // A null list counts as empty. Unparseable entries are dropped, and duplicates are
        // removed, so PdSummary counts each date once.
        PdDays = (row.PdDays ?? [])
            .Select(TermMath.Parse).Where(d => d is not null).Select(d => d!.Value)
            .Distinct().OrderBy(d => d).ToList();
        // Falls back to the year derived from Start, and to 0 when both are absent.
        AcademicYear = row.AcademicYear ?? (Start is DateOnly s ? TermMath.AcademicYearOf(s) : 0);
        // Must run last, because KindOf reads Start, End, the half-term dates and PdDays, which
        // must already be set.
        TeachingDays = CountTeachingDays();
    }

    public TermDateRow Row { get; }
    public string Id => Row.Id;
    public string Name { get; }
    public DateOnly? Start { get; }
    public DateOnly? End { get; }
    public DateOnly? HalfStart { get; }
    public DateOnly? HalfEnd { get; }
    public IReadOnlyList<DateOnly> PdDays { get; }
    public int AcademicYear { get; }
    public int TeachingDays { get; }
    public bool HasPdDays => PdDays.Count > 0;
    public bool HasHalfTerm => HalfStart is not null && HalfEnd is not null;

    /// <summary>Classifies a single day relative to this term.</summary>
    public DayKind KindOf(DateOnly d)
    {
        // Both bounds are inclusive. Missing dates make every day a Holiday.
        if (Start is not DateOnly start || End is not DateOnly end || d < start || d > end)
        {
            return DayKind.Holiday;
        }

        // Checked before half term and PD days, so a weekend inside half term reads as Weekend.
        if (TermMath.IsWeekend(d))
        {
            return DayKind.Weekend;
        }

        // Checked before PD so a PD day inside half term reads as half term.
        if (HasHalfTerm && d >= HalfStart!.Value && d <= HalfEnd!.Value)
        {
            return DayKind.HalfTerm;
        }

        return PdDays.Contains(d) ? DayKind.PdDay : DayKind.Teaching;
    }

    // Counted day by day through KindOf so PD days and half term are excluded.
    private int CountTeachingDays()
    {
        if (Start is not DateOnly start || End is not DateOnly end || end < start)
        {
            return 0;
        }

        var count = 0;
        for (var d = start; d <= end; d = d.AddDays(1))
        {
            if (KindOf(d) == DayKind.Teaching)
            {
                count++;
            }
        }
        return count;
    }

    public bool Contains(DateOnly d) =>
        Start is DateOnly s && End is DateOnly e && d >= s && d <= e;

    public string DatesText =>
        Start is DateOnly s && End is DateOnly e
            ? Loc.T("admin-term-dates.range", Formats.Date(s), Formats.Date(e))
            : Loc.T("admin-term-dates.dates_missing");

    /// <summary>The "no half term" text when the term has no half term.</summary>
    public string HalfTermText =>
        HasHalfTerm
            ? Loc.T("admin-term-dates.range", Formats.DayMonth(HalfStart!.Value), Formats.DayMonth(HalfEnd!.Value))
            : Loc.T("admin-term-dates.no_half_term");

    public string PdSummary => PdDays.Count switch
    {
        0 => Loc.T("admin-term-dates.pd.none"),
        1 => Loc.T("admin-term-dates.pd.one"),
        _ => Loc.T("admin-term-dates.pd.many", PdDays.Count),
    };

    /// <summary>
    /// The row's middle line, built here as one localized sentence rather than
    /// stitched together in a <c>StringFormat</c> binding.
    /// </summary>
    public string Detail =>
        HasHalfTerm
            ? Loc.T("admin-term-dates.detail", HalfTermText, PdSummary)
            : Loc.T("admin-term-dates.detail_no_half", PdSummary);

    public string TeachingDaysText => TeachingDays.ToString(System.Globalization.CultureInfo.CurrentCulture);

    public IEnumerable<string> PdDayTexts =>
        PdDays.Select(d => $"{Formats.Weekday(d, true)} {Formats.Date(d)}");

    /// <summary>
    /// Today is read on every access, and nothing raises a change notification when the date moves
    /// on.
    /// </summary>
    public bool IsNow => Contains(TermMath.TodayDate);
    public bool IsPast => End is DateOnly e && e < TermMath.TodayDate;
    public bool IsUpcoming => Start is DateOnly s && s > TermMath.TodayDate;
    /// <summary>
    /// Order matters: a current term never reads as finished. With no dates at all, the status is
    /// "incomplete".
    /// </summary>
    public string StatusText =>
        IsNow ? Loc.T("admin-term-dates.status.now") :
        IsUpcoming ? Loc.T("admin-term-dates.status.upcoming") :
        IsPast ? Loc.T("admin-term-dates.status.finished") :
        Loc.T("admin-term-dates.status.incomplete");

    public string WeeksText
    {
        get
        {
            // Returns an empty string, not a localized text, when dates are missing or reversed.
            if (Start is not DateOnly s || End is not DateOnly e || e < s)
            {
                return "";
            }
            // The +1 makes the range inclusive, and a part week counts as a whole one. For
            // example, 38 days gives 38 / 7 = 5.43, which rounds up to 6.
            var weeks = (int)Math.Ceiling((e.DayNumber - s.DayNumber + 1) / 7.0);
            return Loc.T("admin-term-dates.weeks", weeks);
        }
    }
}

/// <summary>One academic year in the year switcher.</summary>
public sealed class YearOption
{
    public YearOption(int year) => Year = year;
    public int Year { get; }
    public string Label => Loc.T("admin-term-dates.year_label", TermMath.YearLabel(Year));
    /// <summary>
    /// Lets a control that shows the object directly display the label.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// One PD day shown as a chip.
/// </summary>
public sealed class PdDayChip
{
    public PdDayChip(DateOnly date) => Date = date;
    public DateOnly Date { get; }
    /// <summary>
    /// Uses the same format as TermItem.PdDayTexts.
    /// </summary>
    public string Text => $"{Formats.Weekday(Date, true)} {Formats.Date(Date)}";
}
