using System;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Setup.Steps.Device;

/// <summary>
/// A timezone the user can pick, searchable by display name, id or standard name.
/// </summary>
public sealed class ZoneOption
{
    public ZoneOption(TimeZoneInfo zone)
    {
        Zone = zone;
        Display = zone.DisplayName;
    }

    public TimeZoneInfo Zone { get; }
    public string Display { get; }
    public string Id => Zone.Id;

    /// <summary>
    /// An empty query matches every zone, because Contains with an empty string is always true.
    /// </summary>
    public bool Matches(string q) =>
        Display.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
        Zone.Id.Replace('_', ' ').Contains(q, StringComparison.OrdinalIgnoreCase) ||
        Zone.StandardName?.Contains(q, StringComparison.CurrentCultureIgnoreCase) == true;
}

/// <summary>
/// A date pattern with its meaning spelled out.
/// </summary>
public sealed partial class DateFormatOption : ObservableObject
{
    public DateFormatOption(string pattern, string sample)
    {
        Pattern = pattern;
        _sample = sample;
    }

    public string Pattern { get; }
    /// <summary>
    /// Any pattern not listed here, including MM/dd/yyyy, falls back to the "us" stem, so unknown
    /// patterns share the US label and hint.
    /// </summary>
    private string KeyStem => Pattern switch
    {
        "dd/MM/yyyy" => "uk",
        "d MMM yyyy" => "words",
        "yyyy-MM-dd" => "iso",
        _            => "us",
    };
    public string Label => Loc.T("setup-device.region.date_" + KeyStem);
    public string Hint  => Loc.T("setup-device.region.date_" + KeyStem + "_hint");
    public bool IsRecommended => Pattern == "dd/MM/yyyy";
    public bool IsRisky => Pattern == "MM/dd/yyyy";

    /// <summary>
    /// Sample can change after construction, and bound views are notified.
    /// </summary>
    [ObservableProperty]
    private string _sample;
}

/// <summary>
/// A labelled choice for the number / currency / start-of-week rows.
/// </summary>
public sealed class ChoiceOption
{
    public ChoiceOption(string key, string label, string? sample)
    {
        Key = key;
        Label = label;
        Sample = sample;
    }

    public string Key { get; }
    public string Label { get; }
    public string? Sample { get; }
    /// <summary>
    /// Only null hides the sample; an empty string still counts.
    /// </summary>
    public bool HasSample => Sample is not null;
}

/// <summary>
/// One cell of the calendar row.
/// </summary>
public sealed class WeekDayCell
{
    public WeekDayCell(string label, bool isToday, bool isWeekend)
    {
        Label = label;
        IsToday = isToday;
        IsWeekend = isWeekend;
    }

    public string Label { get; }
    public bool IsToday { get; }
    public bool IsWeekend { get; }
}
