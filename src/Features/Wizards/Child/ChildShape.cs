/*
 * Two stateless helper classes for the child wizard. ChildNameRules builds and checks the child's
 * name for the full, initials or double-barrelled mode. WeekPlan turns a set of timetable days
 * into a wire dictionary, a summary text and a half-day session count.
 */
using System.Linq;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Wizards.Child;

/// <summary>
/// How the child's name is written: full, initials or double-barrelled.
/// </summary>
internal static class ChildNameRules
{
    public const string Full = "full";
    public const string Initials = "initials";
    public const string DoubleBarrel = "double_barrel";

    /// <summary>
    /// Any unknown mode falls back to the full form. In double-barrel mode the middle name is
    /// ignored, so "Ann", "Smith", "Jones" gives "Ann Smith-Jones".
    /// </summary>
    public static string Compose(string mode, string first, string middle, string last, string dbl, string firstInitials, string middleInitials, string lastInitials)
        => mode switch
        {
            Initials => Join(" ", firstInitials, middleInitials, lastInitials),
            DoubleBarrel => Join(" ", first, Join("-", dbl, last)),
            _ => Join(" ", first, middle, last),
        };

    public static bool IsComplete(string mode, string first, string last, string dbl, string firstInitials, string lastInitials)
        => mode switch
        {
            Initials => Has(firstInitials) && Has(lastInitials),
            DoubleBarrel => Has(first) && Has(dbl) && Has(last),
            _ => Has(first) && Has(last),
        };

    /// <summary>
    /// Drops all whitespace and keeps at most four characters, so " a b c d e" becomes "abcd". Null
    /// gives an empty string.
    /// </summary>
    public static string ClampInitials(string? raw)
        => new string((raw ?? "").Where(c => !char.IsWhiteSpace(c)).Take(4).ToArray());

    public static string ModeLabel(string mode) => Loc.T($"wizard-child.name_mode.{mode}");
    public static string? OrNull(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    private static bool Has(string? s) => !string.IsNullOrWhiteSpace(s);
    /// <summary>
    /// Blank parts are trimmed away, so no separator is doubled: " ", "Ann", "", "Jones" gives "Ann
    /// Jones".
    /// </summary>
    private static string Join(string sep, params string[] parts)
        => string.Join(sep, parts.Select(p => (p ?? "").Trim()).Where(p => p.Length > 0));
}

/// <summary>The week's shape (mon..fri).</summary>
internal static class WeekPlan
{
    public static readonly string[] Days = ["mon", "tue", "wed", "thu", "fri"];

    /// <summary>
    /// Keys come from each day's Key, and ToDictionary throws if two days share a key.
    /// </summary>
    public static Dictionary<string, Dictionary<string, bool>> ToWire(IEnumerable<TimetableDay> days)
        => days.ToDictionary(d => d.Key, d => new Dictionary<string, bool> { ["am"] = d.Am, ["pm"] = d.Pm });

    /// <summary>The summary pill's text (null = nothing chosen yet).</summary>
    public static string? Summary(IEnumerable<TimetableDay> days)
    {
        // Days with neither half chosen map to null and are filtered out.
        var parts = days.Select(d => d.Am && d.Pm ? Loc.T("wizard-child.timetable.both", d.Short)
            : d.Am ? Loc.T("wizard-child.timetable.am_only", d.Short)
            : d.Pm ? Loc.T("wizard-child.timetable.pm_only", d.Short)
            : null).Where(p => p is not null).ToList();
        return parts.Count == 0 ? null : string.Join(" · ", parts!);
    }

    /// <summary>
    /// Each chosen half-day counts as one, so mornings and afternoons on all five days give 10.
    /// </summary>
    public static int SessionCount(IEnumerable<TimetableDay> days) => days.Sum(d => (d.Am ? 1 : 0) + (d.Pm ? 1 : 0));
}
