using System.Globalization;
using System.Text.Json;


namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Attendance;
/// <summary>Time from which pick-up opens for the morning and afternoon slots.</summary>
public sealed record AttendanceWindows(
    TimeOnly MorningDepartureStart, TimeOnly AfternoonDepartureStart)
{
    /// <summary>11:30 / 15:30 unless the schedule settings say otherwise.</summary>
    public static readonly AttendanceWindows Default = new(
        new TimeOnly(11, 30), new TimeOnly(15, 30));

    /// <summary>
    /// Keys match those returned by AttendanceClock.Slots; anything else has no window.
    /// </summary>
    public TimeOnly? DepartureStartFor(string slot) => slot switch
    {
        "am" => MorningDepartureStart,
        "pm" => AfternoonDepartureStart,
        _ => null
    };

    /// <summary>Reads the windows from a schedule object: either flat windows
    /// ({morning_departure:{start}, afternoon_departure:{start}}) or session
    /// ends ({morning:{end}, afternoon:{end}}), where pick-up opens 30 minutes
    /// before each end. Anything absent or unparseable falls back to
    /// <see cref="Default"/>.</summary>
    public static AttendanceWindows Parse(JsonElement? value)
    {
        if (value is not { ValueKind: JsonValueKind.Object } schedule) return Default;

        // Flat windows win over session ends, but only when both halves parse; a lone
        // morning_departure is ignored.
        if (Start(schedule, "morning_departure") is { } flatAm
            && Start(schedule, "afternoon_departure") is { } flatPm)
            return new AttendanceWindows(flatAm, flatPm);

        // Pick-up opens 30 minutes before each end, e.g. a morning end of 12:00 gives 11:30.
        // TimeOnly wraps, so an end of 00:10 gives 23:40.
        if (End(schedule, "morning") is { } endAm && End(schedule, "afternoon") is { } endPm)
            return new AttendanceWindows(
                endAm.AddMinutes(-30), endPm.AddMinutes(-30));

        return Default;
    }

    private static TimeOnly? Start(JsonElement o, string key) => Part(o, key, "start");
    private static TimeOnly? End(JsonElement o, string key) => Part(o, key, "end");

    private static TimeOnly? Part(JsonElement o, string key, string part)
    {
        if (!o.TryGetProperty(key, out var slot) || slot.ValueKind != JsonValueKind.Object) return null;
        if (!slot.TryGetProperty(part, out var v) || v.ValueKind != JsonValueKind.String) return null;
        // Accepts "9:05", "09:05" and "09:05:00"; any other form makes the whole pair fall
        // through.
        return TimeOnly.TryParseExact(v.GetString(), ["HH:mm", "H:mm", "HH:mm:ss"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : null;
    }
}
