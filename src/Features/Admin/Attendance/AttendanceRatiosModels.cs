using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalvoVo.Desktop.Features.Admin.Attendance;

// Attendance Ratios shapes: settings rows, the staff-ratios wire payload, time windows and the grid rows.

/// <summary>One `system_settings` row — a key and its JSON value.</summary>
public sealed class AttendanceSettingRow
{
    [JsonPropertyName("key")]   public string  Key   { get; set; } = "";
    [JsonPropertyName("value")] public JsonElement? Value { get; set; }
}

/// <summary>`GET api/hr/staff-ratios` (platform web route). `{ error: "Unauthorised" }` login-gates.</summary>
public sealed class StaffRatiosResponse
{
    [JsonPropertyName("ok")]     public bool?  Ok    { get; set; }
    [JsonPropertyName("error")]  public string? Error { get; set; }
    [JsonPropertyName("brands")] public List<BrandRatiosWire> Brands { get; set; } = [];
}

/// <summary>One brand's id, name and per-day slots.</summary>
public sealed class BrandRatiosWire
{
    [JsonPropertyName("id")]    public string Id   { get; set; } = "";
    [JsonPropertyName("name")]  public string Name { get; set; } = "";
    [JsonPropertyName("days")]  public Dictionary<string, DaySlotsWire> Days { get; set; } = [];
}

/// <summary>One date's AM/PM ratio, "staff:children". Values are "0:0", "S:0", "0:C" or "S:C".</summary>
public sealed class DaySlotsWire
{
    [JsonPropertyName("am")] public string? Am { get; set; }
    [JsonPropertyName("pm")] public string? Pm { get; set; }
}

/// <summary>One editable time window. Start/end are held as "HH:mm" text while editing — IsValid gates
/// the fields.</summary>
public sealed partial class WindowRow : ObservableObject
{
    /// <summary>
    /// Accepts only two-digit 24-hour "HH:mm": hours 00–23, minutes 00–59. "9:30", "24:00" and
    /// "08:60" all fail.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex HhMm =
        new(@"^([01]\d|2[0-3]):[0-5]\d$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Each setter also raises its *Invalid flag, so the field's error state refreshes as the user
    /// types.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StartInvalid))] private string _start;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EndInvalid))]   private string _end;

    public WindowRow(string key, string titleKey, string hintKey, string start, string end, bool isArrival)
    {
        Key = key;
        Title = Core.Localization.Loc.T(titleKey);        // e.g. "Parent drop-off window"
        Hint = Core.Localization.Loc.T(hintKey);
        IsArrival = isArrival;
        _start = start; _end = end;
    }

    public string Key { get; }
    public string Title { get; }
    public string Hint { get; }
    public bool IsArrival { get; }
    public bool IsDeparture => !IsArrival;
    public string KindText => Core.Localization.Loc.T(IsArrival ? "admin-attendance.windows.kind_arrival" : "admin-attendance.windows.kind_departure");

    public bool StartInvalid => !IsValid(Start);
    public bool EndInvalid => !IsValid(End);
    public static bool IsValid(string? value) => value is not null && HhMm.IsMatch(value.Trim());
    /// <summary>
    /// Both parts are read from the trimmed text, so " 08:45 " gives 8*60+45 = 525. Any text
    /// IsValid rejects gives -1, never an exception.
    /// </summary>
    public static int Minutes(string value) => IsValid(value) ? int.Parse(value.Trim()[..2]) * 60 + int.Parse(value.Trim()[3..]) : -1;
}

/// <summary>One staff:children cell, parsed from the "S:C" text and classified by state.</summary>
public sealed class RatioCell
{
    public RatioCell(string? raw)
    {
        // Null or blank input becomes "0:0". Text that doesn't split into two integers, such as
        // "abc" or "3:4:5", keeps Raw as given but leaves Staff and Children at 0, so it falls
        // into None.
        Raw = string.IsNullOrWhiteSpace(raw) ? "0:0" : raw.Trim();
        var parts = Raw.Split(':');
        if (parts.Length == 2 && int.TryParse(parts[0], out var s) && int.TryParse(parts[1], out var c))
        {
            Staff = s;
            Children = c;
        }
        // Order matters: 0:0 must be tested before Staff == 0, or an empty slot would count as
        // NoStaff and as a breach.
        State = Staff == 0 && Children == 0 ? RatioState.None     // nothing booked
              : Staff == 0 ? RatioState.NoStaff                   // children present, no staff
              : Children == 0 ? RatioState.NoChildren             // staff present, no children
              : RatioState.Normal;
    }

    public string Raw { get; }
    public int Staff { get; }
    public int Children { get; }
    public RatioState State { get; }

    public bool IsNone => State == RatioState.None;
    public bool IsNormal => State == RatioState.Normal;
    public bool IsBreach => State == RatioState.NoStaff;   // the breach state IS NoStaff
    public bool IsNoChildren => State == RatioState.NoChildren;

    // ShowRatio pins "15:8" — 0:0 is nothing booked, N:0 is "no children" (never "15:0"), 0:C is "no staff".
    public bool ShowRatio => State == RatioState.Normal;
    /// <summary>
    /// Only Normal shows the raw text, e.g. "15:8". Every other state shows a localised label, so
    /// malformed Raw is never displayed.
    /// </summary>
    public string Display => State switch
    {
        RatioState.None       => Core.Localization.Loc.T("admin-attendance.ratios.closed"),
        RatioState.NoStaff    => Core.Localization.Loc.T("admin-attendance.ratios.no_staff"),
        RatioState.NoChildren => Core.Localization.Loc.T("admin-attendance.ratios.no_children"),
        _                     => Raw,
    };
    public string Tooltip => State switch
    {
        RatioState.None       => Core.Localization.Loc.T("admin-attendance.ratios.tip_closed"),
        RatioState.NoStaff    => Core.Localization.Loc.T("admin-attendance.ratios.tip_no_staff"),
        RatioState.NoChildren => Core.Localization.Loc.T("admin-attendance.ratios.tip_no_children"),
        _                     => Core.Localization.Loc.T("admin-attendance.ratios.tip_ratio", Staff, Children),
    };
}

/// <summary>One date (mon..fri) holding this brand's AM and PM cells.</summary>
public sealed class RatioDay
{
    public RatioDay(string key, DaySlotsWire? slots, bool isToday)
    {
        Key = key;
        Am = new RatioCell(slots?.Am);
        Pm = new RatioCell(slots?.Pm);
        IsToday = isToday;
    }

    public string Key { get; }
    public RatioCell Am { get; }
    public RatioCell Pm { get; }
    public bool IsToday { get; }
}

/// <summary>A brand row: identity + the week's five days.</summary>
public sealed class BrandRatioRow
{
    /// <summary>
    /// This order fixes the order of Days and the Mon..Fri indexes. Days are matched against the
    /// wire keys and todayKey by these exact lowercase keys.
    /// </summary>
    public static readonly string[] DayKeys = ["mon", "tue", "wed", "thu", "fri"];

    public BrandRatioRow(BrandRatiosWire wire, string todayKey)
    {
        Id = wire.Id;
        Name = wire.Name;
        // A weekday missing from the wire gets null slots and so "0:0" cells. Any key outside
        // mon..fri, such as "sat", is dropped. At most one day is flagged as today.
        Days = DayKeys.Select(k => new RatioDay(k, wire.Days.GetValueOrDefault(k), k == todayKey)).ToList();
        // Counts NoStaff cells over both halves of five days, so 0–10. Example: Mon AM "0:4" and
        // Wed PM "0:2" give 2.
        BreachCount = Days.Sum(d => (d.Am.IsBreach ? 1 : 0) + (d.Pm.IsBreach ? 1 : 0));
    }

    public string Id { get; }
    public string Name { get; }
    public IReadOnlyList<RatioDay> Days { get; }
    /// <summary>
    /// Days always has five entries in DayKeys order, so indexes 0–4 always exist.
    /// </summary>
    public RatioDay Mon => Days[0];
    public RatioDay Tue => Days[1];
    public RatioDay Wed => Days[2];
    public RatioDay Thu => Days[3];
    public RatioDay Fri => Days[4];

    public int BreachCount { get; }
    public bool HasBreach => BreachCount > 0;
    public bool IsClear => BreachCount == 0;
    /// <summary>
    /// Only a count of exactly 1 uses the singular key. 0 and 2+ use the "other" form.
    /// </summary>
    public string BreachText => Core.Localization.Loc.T(BreachCount == 1
        ? "admin-attendance.ratios.breach_count_one"
        : "admin-attendance.ratios.breach_count_other", BreachCount);
}

public sealed class DayHeader
{
    public DayHeader(string label, string date, bool isToday) { Label = label; Date = date; IsToday = isToday; }
    public string Label { get; }
    public string Date { get; }
    public bool IsToday { get; }
}
