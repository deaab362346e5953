/*
 * Derives one child's attendance for a day by combining their weekly schedule with that day's
 * attendance marks and a closed flag. Of computes the state once, and the session label, arrival
 * text and pill are worked out from it on each read.
 */
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.Features.Staff.MyChildren;

namespace ZalvoVo.Desktop.Features.Home;

/// <summary>One child's attendance state today.</summary>
public sealed class ChildDay
{
    /// <summary>
    /// Private init means these are set only by Of, so each instance reflects a single evaluation.
    /// </summary>
    public DayState State { get; private init; }
    public bool Am { get; private init; }
    public bool Pm { get; private init; }
    public DateTimeOffset? ArrivedAt { get; private init; }

    /// <summary>True when the child is scheduled for today.</summary>
    public bool IsExpected => Am || Pm;

    /// <summary>True when the child is counted as present (in or late).</summary>
    public bool IsHere => State is DayState.In or DayState.Late;

    public static ChildDay Of(HubChild child, IEnumerable<MyChildMark> marks, DateOnly day, bool closed)
    {
        // Am and Pm say whether the child's schedule has them in each session on this weekday.
        var (am, pm) = HomeToday.Sessions(child.Schedule, HomeToday.WeekdayKey(day));
        var mine = marks.Where(m => m.ChildId == child.Id).ToList();
        // This is the earliest parsed arrival across the child's marks, and it is null when none
        // parse, because Min over nullable values ignores nulls.
        var arrived = mine.Select(m => HomeToday.ParseInstant(m.ArrivedAt)).Where(t => t is not null).Min();

        DayState state;
        // The checks run in priority order: any late mark wins over a present one, absent needs
        // every mark absent, and closed applies only when no mark decided. Marks with other
        // statuses still make an unscheduled child Expected.
        if (mine.Any(m => m.Status == "late")) state = DayState.Late;
        else if (mine.Any(m => m.Status == "present")) state = DayState.In;
        else if (mine.Count > 0 && mine.All(m => m.Status == "absent")) state = DayState.Absent;
        else if (closed) state = DayState.Closed;
        else if (am || pm || mine.Count > 0) state = DayState.Expected;
        else state = DayState.NotDue;

        return new ChildDay { State = state, Am = am, Pm = pm, ArrivedAt = arrived };
    }

    /// <summary>Which sessions this child has today, as localized text.</summary>
    public string SessionsLabel => Am switch
    {
        true when Pm => Loc.T("home.session.all_day"),
        true => Loc.T("home.session.morning"),
        _ when Pm => Loc.T("home.session.afternoon"),
        _ => Loc.T("home.session.none"),
    };

    public string ArrivedText => ArrivedAt is { } t ? HomeToday.Clock(t) : "";

    /// <summary>
    /// A child due only in the afternoon shows as due this afternoon while the hour is before 12,
    /// and as expected after that.
    /// </summary>
    public Pill Pill => State switch
    {
        DayState.In when ArrivedAt is { } t => new Pill(Loc.T("home.day.in_at", HomeToday.Clock(t)), Tone.Ok),
        DayState.In => new Pill(Loc.T("home.day.in"), Tone.Ok),
        DayState.Late when ArrivedAt is { } t => new Pill(Loc.T("home.day.late_at", HomeToday.Clock(t)), Tone.Warn),
        DayState.Late => new Pill(Loc.T("home.day.late"), Tone.Warn),
        DayState.Absent => new Pill(Loc.T("home.day.absent"), Tone.Err),
        DayState.Expected when (!Am && Pm) && HomeToday.Now.Hour < 12
            => new Pill(Loc.T("home.day.due_afternoon"), Tone.Teal),
        DayState.Expected => new Pill(Loc.T("home.day.expected"), Tone.Teal),
        DayState.Closed => new Pill(Loc.T("home.day.closed"), Tone.Neutral),
        _ => new Pill(Loc.T("home.day.not_due"), Tone.Neutral),
    };
}
