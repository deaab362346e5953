/*
 * JSON shapes for the parent home's reads, plus computed properties that turn raw rows into what
 * the tiles show. PChild derives a display name, a first name, initials and a weekly timetable
 * from its loosely shaped schedule. PDay maps the page's word for a day to an attendance status, a
 * title, a clock-time line and whether the child was expected. PAttendanceMark normalises a mark's
 * day key and slot. The other classes carry rows as sent.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvoVo.Desktop.Features.ParentHome;

/// <summary>One linked child, as the parent home reads the <c>children</c> row.</summary>
public sealed class PChild
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("brand_id")] public string? BrandId { get; set; }
    [JsonPropertyName("location_id")] public string? LocationId { get; set; }
    [JsonPropertyName("room_id")] public string? RoomId { get; set; }
    [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
    [JsonPropertyName("first_name")] public string? FirstName { get; set; }
    /// <summary>
    /// Kept as raw JSON because each day may be an object or a bare boolean. It is read only
    /// through Timetable.
    /// </summary>
    [JsonPropertyName("schedule")] public JsonElement? Schedule { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("photo_url")] public string? PhotoUrl { get; set; }

    /// <summary>
    /// DisplayName wins when it has visible text. Otherwise the trimmed FirstName is used, and with
    /// neither the result is "".
    /// </summary>
    [JsonIgnore] public string Name => !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName!.Trim() : FirstName?.Trim() ?? "";

    /// <summary>The first name, else the first word of the name.</summary>
    [JsonIgnore]
    public string FirstNameOnly => !string.IsNullOrWhiteSpace(FirstName) ? FirstName!.Trim()
        : Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";

    /// <summary>
    /// No words in the name gives "?", one word gives its first letter, and several give the first
    /// letters of the first and last words. RemoveEmptyEntries drops the empties that repeated
    /// spaces leave, so [..1] never meets an empty part.
    /// </summary>
    [JsonIgnore]
    public string Initials
    {
        get
        {
            var parts = Name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length switch
            {
                0 => "?",
                1 => parts[0][..1].ToUpperInvariant(),
                _ => (parts[0][..1] + parts[^1][..1]).ToUpperInvariant(),
            };
        }
    }

    /// <summary>The weekly booking <c>{mon:{am,pm}}</c>; null when the child has no timetable.</summary>
    public Dictionary<string, (bool AM, bool PM)>? Timetable()
    {
        // Anything other than a JSON object (missing, null or an array) returns null, which is
        // distinct from a timetable where every day is off.
        if (Schedule is not { ValueKind: JsonValueKind.Object } s) return null;
        // Only a literal JSON true counts as booked. A string "true" or the number 1 reads as not
        // booked.
        static bool On(JsonElement d, string k) => d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
        var tt = new Dictionary<string, (bool AM, bool PM)>();
        // Day keys are kept as written. {"mon":{"am":true},"tue":true,"wed":false} gives mon
        // (true,false), tue (true,true) and wed (false,false). Days missing from the object get no
        // entry.
        foreach (var day in s.EnumerateObject())
            tt[day.Name] = day.Value.ValueKind switch
            {
                JsonValueKind.Object => (On(day.Value, "am"), On(day.Value, "pm")),
                JsonValueKind.True => (true, true),
                _ => (false, false),
            };
        return tt;
    }
}

/// <summary>
/// One day of a child, as the tiles show it. <see cref="Kind"/> is the page's own word
/// (attended, late, absent, closed, notScheduled, notYet, noRecord, future); <see cref="Status"/>
/// is the attendance status it stands for (present, late, absent) or null.
/// </summary>
public sealed class PDay(string kind, string? arrived, string? departed, bool isToday, string? scheduled, string? closure)
{
    public string Kind { get; } = kind;
    public string? Arrived { get; } = arrived;
    public string? Departed { get; } = departed;
    public bool IsToday { get; } = isToday;
    /// <summary>none, am, pm or both; null when only the marks are known.</summary>
    public string? Scheduled { get; } = scheduled;
    /// <summary>
    /// The display name appended after "Closed · " in Title. ClosureLabel("pd_day") gives "PD day"
    /// and so the title "Closed · PD day".
    /// </summary>
    public string? Closure { get; } = closure;

    /// <summary>
    /// Only attended, late and absent stand for an attendance status. The other kinds give null.
    /// </summary>
    public string? Status => Kind switch
    {
        "attended" => "present",
        "late" => "late",
        "absent" => "absent",
        _ => null,
    };

    /// <summary>
    /// Attended splits three ways: a recorded departure gives "Gone home", otherwise today gives
    /// "In today", and any other day gives "Attended". Unknown kinds fall to "No record".
    /// </summary>
    public string Title => Kind switch
    {
        "attended" => Departed is not null ? "Gone home" : IsToday ? "In today" : "Attended",
        "late" => "Arrived late",
        "absent" => "Absent",
        "closed" => Closure is { } c ? "Closed · " + c : "Closed",
        "notScheduled" => IsToday ? "Not in today" : "Not booked",
        "notYet" => "Not arrived yet",
        "future" => "Coming up",
        _ => "No record",
    };

    /// <summary>"In 08:52 · Out 15:10"; null with no clock time.</summary>
    public string? Times => Arrived is null && Departed is null ? null
        : string.Join(" · ", new[] { Arrived is { } a ? "In " + a : null, Departed is { } d ? "Out " + d : null }.OfType<string>());

    /// <summary>The child was booked in that day.</summary>
    public bool WasExpected => Scheduled is { } s ? s is "am" or "pm" or "both"
        : Kind is "attended" or "late" or "absent" or "notYet" or "noRecord";

    /// <summary>
    /// "none", null and any other value give no label. The same Scheduled value decides WasExpected
    /// when it is present, and WasExpected falls back to Kind only when Scheduled is null.
    /// </summary>
    public string? ScheduledLabel => Scheduled switch
    {
        "both" => "All day",
        "am" => "Morning",
        "pm" => "Afternoon",
        _ => null,
    };

    /// <summary>The name of a closure from the overview's day type.</summary>
    public static string ClosureLabel(string? dayType) => dayType switch
    {
        "half_term" => "Half term",
        "pd_day" => "PD day",
        "weekend" => "Weekend",
        "bank_holiday" => "Bank holiday",
        _ => "Holiday",
    };
}

/// <summary><c>child_attendance_overview</c>: the child's days and the term tally.</summary>
public sealed class POverview
{
    [JsonPropertyName("hub_id")] public string? HubId { get; set; }
    /// <summary>
    /// Defaults to an empty list, so a response without days still iterates safely.
    /// </summary>
    [JsonPropertyName("days")] public List<PODay> Days { get; set; } = [];
    [JsonPropertyName("today_day_type")] public string? TodayDayType { get; set; }
    [JsonPropertyName("today_scheduled")] public string? TodayScheduled { get; set; }
    [JsonPropertyName("today_state")] public string? TodayState { get; set; }
    /// <summary>
    /// Null when the response carries no term_summary.
    /// </summary>
    [JsonPropertyName("term_summary")] public PTermSummary? TermSummary { get; set; }
}

public sealed class PODay
{
    [JsonPropertyName("date")] public string Date { get; set; } = "";
    [JsonPropertyName("day_type")] public string? DayType { get; set; }
    [JsonPropertyName("scheduled")] public string? Scheduled { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("arrived_at")] public string? ArrivedAt { get; set; }
    [JsonPropertyName("departed_at")] public string? DepartedAt { get; set; }
}

public sealed class PTermSummary
{
    [JsonPropertyName("term_name")] public string? TermName { get; set; }
    [JsonPropertyName("academic_year")] public int? AcademicYear { get; set; }
    [JsonPropertyName("term_start")] public string? TermStart { get; set; }
    [JsonPropertyName("term_end")] public string? TermEnd { get; set; }
    [JsonPropertyName("scheduled_days_so_far")] public int ScheduledDaysSoFar { get; set; }
    [JsonPropertyName("attended_days")] public int AttendedDays { get; set; }
    [JsonPropertyName("late_days")] public int LateDays { get; set; }
    [JsonPropertyName("absent_days")] public int AbsentDays { get; set; }
    [JsonPropertyName("total_scheduled_days_in_term")] public int TotalScheduledDaysInTerm { get; set; }
    /// <summary>
    /// Taken as the backend sends it and never recomputed from the day counts here.
    /// </summary>
    [JsonPropertyName("percent")] public double Percent { get; set; }
}

/// <summary><c>term_calendar</c>: the current segment, the next event and every segment.</summary>
public sealed class PTermCalendar
{
    [JsonPropertyName("current")] public PTermEvent? Current { get; set; }
    [JsonPropertyName("next_event")] public PTermEvent? NextEvent { get; set; }
    /// <summary>
    /// An empty list when the response has no segments. Current and NextEvent stay null when
    /// absent.
    /// </summary>
    [JsonPropertyName("segments")] public List<PTermEvent> Segments { get; set; } = [];
}

/// <summary>One stretch of the calendar: a term, half term, PD day or break.</summary>
public sealed class PTermEvent
{
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    [JsonPropertyName("start")] public string Start { get; set; } = "";
    [JsonPropertyName("end")] public string End { get; set; } = "";
    [JsonPropertyName("academic_year")] public int? AcademicYear { get; set; }
}

/// <summary>One <c>term_dates</c> row.</summary>
public sealed class PTermDate
{
    [JsonPropertyName("term_name")] public string? TermName { get; set; }
    [JsonPropertyName("academic_year")] public int? AcademicYear { get; set; }
    [JsonPropertyName("start_date")] public string? StartDate { get; set; }
    [JsonPropertyName("end_date")] public string? EndDate { get; set; }
    [JsonPropertyName("half_term_start")] public string? HalfTermStart { get; set; }
    [JsonPropertyName("half_term_end")] public string? HalfTermEnd { get; set; }
    /// <summary>
    /// Null when the row has no pd_days value.
    /// </summary>
    [JsonPropertyName("pd_days")] public List<string>? PdDays { get; set; }
}

/// <summary>One <c>attendance</c> row of the child.</summary>
public sealed class PAttendanceMark
{
    [JsonPropertyName("child_id")] public string? ChildId { get; set; }
    [JsonPropertyName("date")] public string? Date { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("time_slot")] public string? TimeSlot { get; set; }
    [JsonPropertyName("arrived_at")] public string? ArrivedAt { get; set; }
    [JsonPropertyName("departed_at")] public string? DepartedAt { get; set; }
    [JsonPropertyName("event_time")] public string? EventTime { get; set; }

    /// <summary>
    /// A value longer than ten characters is cut to its yyyy-MM-dd prefix, so marks with a time
    /// part group by day. Shorter values are kept as they are, and null gives "".
    /// </summary>
    [JsonIgnore] public string DayKey => Date is { Length: >= 10 } d ? d[..10] : Date ?? "";
    /// <summary>
    /// A mark with no time_slot counts as a morning mark.
    /// </summary>
    [JsonIgnore] public string Slot => TimeSlot ?? "am";
    [JsonIgnore] public string? ArrivedClock => PDates.Clock(ArrivedAt);
    [JsonIgnore] public string? DepartedClock => PDates.Clock(DepartedAt);
}

/// <summary>A row read for its name only (a location or a room).</summary>
public sealed class PNameRow
{
    /// <summary>
    /// Only name is selected, so one class serves both the location and room reads.
    /// </summary>
    [JsonPropertyName("name")] public string? Name { get; set; }
}
