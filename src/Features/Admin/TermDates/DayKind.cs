namespace ZalvoVo.Desktop.Features.Admin.TermDates;

/// <summary>What a calendar day is, for the planner and the teaching-day count.</summary>
public enum DayKind
{
    Teaching,
    HalfTerm,
    PdDay,
    Weekend,
    Holiday,
}
