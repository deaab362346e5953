using System;
using System.Globalization;
using Avalonia.Threading;
using ZalvoVo.Desktop.Setup.Steps.Device;

namespace ZalvoVo.Desktop.Core;

/// <summary>
/// Display-time date, time and calendar settings. One place every screen formats a date or time, so the user's
/// date format, 24-hour clock, week start and time zone apply everywhere instead of the machine's defaults.
/// </summary>
public static class Formats
{
    /// <summary>
    /// A missing, empty or not-yet-loaded format falls back to dd/MM/yyyy.
    /// </summary>
    private static string Pattern => Svc.Settings?.DateFormat is { Length: > 0 } format ? format : "dd/MM/yyyy";
    /// <summary>
    /// With no settings loaded, the 24-hour clock is used.
    /// </summary>
    private static bool Use24 => Svc.Settings?.Use24HourClock ?? true;

    /// <summary>Culture used for display formatting.</summary>
    public static CultureInfo Culture => ZalvoVo.Desktop.Setup.Steps.Device.DeviceFormats.DisplayCulture;

    public static DayOfWeek FirstDayOfWeek =>
        ZalvoVo.Desktop.Setup.Steps.Device.DeviceFormats.ParseDay(Svc.Settings?.FirstDayOfWeek);

    /// <summary>
    /// An unset or unrecognised zone id falls back to the machine's local zone.
    /// </summary>
    public static TimeZoneInfo Zone =>
        ZalvoVo.Desktop.Setup.Steps.Device.DeviceFormats.TryFindZone(Svc.Settings?.TimeZoneId) ?? TimeZoneInfo.Local;

    /// <summary>Convert a UTC instant into the display time zone. Use this BEFORE reading date or time parts.</summary>
    public static DateTime ToLocal(DateTimeOffset utc) => TimeZoneInfo.ConvertTime(utc, Zone).DateTime;

    /// <summary>Date in the user's format, e.g. 18/05/2026.</summary>
    public static string Date(DateTime value) => ZalvoVo.Desktop.Setup.Steps.Device.DeviceFormats.FormatDate(value, Pattern);

    /// <summary>
    /// DateTimeOffset overloads convert to the display zone first. DateTime overloads format the
    /// value as given, with no conversion.
    /// </summary>
    public static string Date(DateTimeOffset value) => Date(ToLocal(value));
    /// <summary>
    /// DateOnly is formatted at midnight, with no zone conversion.
    /// </summary>
    public static string Date(DateOnly value) => Date(value.ToDateTime(TimeOnly.MinValue));

    /// <summary>Time in the user's 24-hour (17:00) or 12-hour (5:00 PM) format.</summary>
    public static string Time(DateTime value) => ZalvoVo.Desktop.Setup.Steps.Device.DeviceFormats.FormatTime(value, Use24);

    public static string Time(DateTimeOffset value) => Time(ToLocal(value));

    /// <summary>Date and time, e.g. 18/05/2026 17:00.</summary>
    public static string DateAndTime(DateTime value) => $"{Date(value)} {Time(value)}";

    public static string DateAndTime(DateTimeOffset value) => DateAndTime(ToLocal(value));

    /// <summary>A long, spoken date such as "Monday, 18 May 2026".</summary>
    public static string LongDate(DateTime value) => ZalvoVo.Desktop.Setup.Steps.Device.DeviceFormats.FormatLongDate(value);

    public static string LongDate(DateTimeOffset value) => LongDate(ToLocal(value));

    /// <summary>A date without the year, e.g. "18 May", for compact chips and planning matrices.</summary>
    public static string DayMonth(DateTime value) => value.ToString("d MMM", Culture);

    public static string DayMonth(DateOnly value) => DayMonth(value.ToDateTime(TimeOnly.MinValue));

    public static string Weekday(DateTime value, bool shortName = true) => value.ToString(shortName ? "ddd" : "dddd", Culture);

    public static string Weekday(DateOnly value, bool shortName = true) =>
        Weekday(value.ToDateTime(TimeOnly.MinValue), shortName);

    /// <summary>Today in the display time zone.</summary>
    public static DateTime Today => ToLocal(DateTimeOffset.UtcNow).Date;
}
