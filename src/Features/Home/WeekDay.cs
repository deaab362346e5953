/*
 * Builds a Monday-first view of a child's planned school week, marking today and giving each day a
 * localized tooltip.
 */
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.Home;

/// <summary>One day of the child's planned week.</summary>
public sealed class WeekDay
{
    public required string Label { get; init; }
    public bool Am { get; init; }
    public bool Pm { get; init; }
    public bool IsToday { get; init; }
    public string Tooltip { get; init; } = "";

    /// <summary>The child's planned week, one entry per school day, starting on Monday.</summary>
    public static IReadOnlyList<WeekDay> For(HubChild child, DateOnly today)
    {
        // This steps back to Monday: Wednesday gives -(3+6)%7 = -2 days, Sunday gives -6 and
        // Monday 0.
        var monday = today.AddDays(-((int)today.DayOfWeek + 6) % 7);

        // The i-th SchoolWeek key is paired with Monday plus i days, so the keys must follow
        // weekday order from Monday.
        return HomeToday.SchoolWeek.Select((key, i) =>
        {
            var (am, pm) = HomeToday.Sessions(child.Schedule, key);
            var day = monday.AddDays(i);
            return new WeekDay
            {
                Label = day.ToString("ddd"),
                Am = am,
                Pm = pm,
                IsToday = day == today,
                Tooltip = Loc.T(am switch { true when pm => "home.week.all_day", true => "home.week.morning",
                    _ when pm => "home.week.afternoon", _ => "home.week.none" }, day.ToString("dddd")),
            };
        }).ToList();
    }
}
