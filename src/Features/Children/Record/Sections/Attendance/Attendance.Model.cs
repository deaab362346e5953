/*
 * Holds the attendance section's data: JSON rows for term dates, marks, upserts and settings, plus
 * display rows that turn them into localized strings and flags for binding. DayCell derives
 * everything it shows from its fixed Kind and Tone. StatusText feeds Line, Line feeds ShortLine
 * and the tooltip, so a change to one wording can show up in all of them. Term dates stay as
 * strings and are parsed through AttendanceClock.ParseDate on every read. TermOption expects a
 * term whose start and end both parse.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Attendance;

/// <summary>One session line (AM or PM) of a selected day.</summary>
public sealed class SlotLine
{
    public required string Session { get; init; }
    public required string Status { get; init; }
    public required string Arrived { get; init; }
    public required string Departed { get; init; }
    public string? Note { get; init; }
    public bool LeftEarly { get; init; }
    public bool IsPresent { get; init; }
    public bool IsLate { get; init; }
    public bool IsAbsent { get; init; }

    /// <summary>
    /// Neutral means none of the three status flags is set, for a slot that has no recognised
    /// status.
    /// </summary>
    public bool IsNeutral => !IsPresent && !IsLate && !IsAbsent;
    public bool HasNote => !string.IsNullOrWhiteSpace(Note);
    /// <summary>
    /// Arrived and Departed are required non-null strings, and an empty string means no time, so
    /// these check length rather than null.
    /// </summary>
    public bool HasArrived => Arrived.Length > 0;
    public bool HasDeparted => Departed.Length > 0;
}

/// <summary>One calendar cell of a term grid.</summary>
public sealed partial class DayCell : ObservableObject
{
    /// <summary>
    /// The generated IsSelected property raises change notifications. It is the only state of the
    /// cell that can change after construction.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public IReadOnlyList<string> ScheduledSlots { get; init; } = Array.Empty<string>();
    public IReadOnlyList<AttendanceMarkRow> Marks { get; init; } = Array.Empty<AttendanceMarkRow>();

    public DayCell(DateOnly date, DayKind kind, Action<DayCell> select)
    {
        Date = date;
        Kind = kind;
        // The callback gets the cell itself. CanExecute reads IsSelectable, which depends only on
        // the get-only Kind, so the answer never changes and only Session cells can be selected.
        SelectCommand = new RelayCommand(() => select(this), () => IsSelectable);
    }

    public DateOnly Date { get; }
    public DayKind Kind { get; }
    public DayTone Tone { get; init; }
    public bool IsToday { get; init; }
    public bool LeftEarly { get; init; }
    public bool PartDay { get; init; }
    public bool StillHere { get; init; }
    public DateTimeOffset? FirstIn { get; init; }
    public DateTimeOffset? LastOut { get; init; }
    public IRelayCommand SelectCommand { get; }

    public bool IsBlank => Kind == DayKind.Blank;
    public bool IsSession => Kind == DayKind.Session;
    public bool IsPd => Kind == DayKind.PdDay;
    public bool IsHalfTerm => Kind == DayKind.HalfTerm;
    public bool IsClosed => Kind is DayKind.PdDay or DayKind.HalfTerm;
    public bool IsFuture => Kind == DayKind.Future;
    public bool IsSelectable => Kind == DayKind.Session;

    /// <summary>
    /// Every tone flag requires a Session cell, so future, closed or blank cells report no tone
    /// even if Tone was set on them.
    /// </summary>
    public bool IsPresent => IsSession && Tone == DayTone.Present;
    public bool IsLate => IsSession && Tone == DayTone.Late;
    public bool IsAbsent => IsSession && Tone == DayTone.Absent;
    public bool IsExpected => IsSession && Tone == DayTone.Expected;
    public bool IsNoRecord => IsSession && Tone == DayTone.NoRecord;
    public bool IsOff => IsSession && Tone == DayTone.NotTimetabled;

    /// <summary>
    /// Scans Marks on every read. A note of only whitespace does not count.
    /// </summary>
    public bool HasNote => Marks.Any(m => !string.IsNullOrWhiteSpace(m.Notes));
    public bool IsTimetabled => ScheduledSlots.Count > 0;

    public string DayNumber => Date.Day.ToString(CultureInfo.CurrentCulture);
    public string DayName => Date.ToString("ddd", Formats.Culture);

    /// <summary>
    /// NoRecord, NotTimetabled and any other tone fall back to the Minus icon.
    /// </summary>
    public MaterialIconKind Glyph => Tone switch
    {
        DayTone.Present => MaterialIconKind.CheckCircle,
        DayTone.Late => MaterialIconKind.ClockAlert,
        DayTone.Absent => MaterialIconKind.CloseCircle,
        DayTone.Expected => MaterialIconKind.ProgressClock,
        _ => MaterialIconKind.Minus,
    };

    public bool ShowGlyph => IsSession && Tone != DayTone.NotTimetabled;

    /// <summary>
    /// The order of the cases decides the wording. Both times come first, then "in since" when
    /// StillHere is set, then arrival only, then StatusText. For example, FirstIn 08:47 with no
    /// LastOut and StillHere true gives the in_since text.
    /// </summary>
    public string Line => Kind switch
    {
        DayKind.PdDay => Loc.T("child-sec-attendance.day.pd"),
        DayKind.HalfTerm => Loc.T("child-sec-attendance.day.half_term"),
        DayKind.Future => IsTimetabled ? Loc.T("child-sec-attendance.day.upcoming") : "",
        DayKind.Blank => "",
        _ when FirstIn is { } inAt && LastOut is { } outAt
            => Loc.T("child-sec-attendance.cell.in_out", Formats.Time(inAt), Formats.Time(outAt)),
        _ when FirstIn is { } since && StillHere
            => Loc.T("child-sec-attendance.cell.in_since", Formats.Time(since)),
        _ when FirstIn is { } only
            => Loc.T("child-sec-attendance.cell.in_only", Formats.Time(only)),
        _ => StatusText,
    };

    /// <summary>
    /// A session with an arrival but no departure gets the in_only text here even when StillHere is
    /// set. PartDay is checked only after that. HalfTerm, Blank and the remaining session cases
    /// fall through to Line.
    /// </summary>
    public string ShortLine => Kind switch
    {
        DayKind.PdDay => Loc.T("child-sec-attendance.day.pd_short"),
        DayKind.Future => IsTimetabled ? Loc.T("child-sec-attendance.day.upcoming_short") : "",
        DayKind.Session when LastOut is null && FirstIn is { } inAt
            => Loc.T("child-sec-attendance.cell.in_only", Formats.Time(inAt)),
        DayKind.Session when PartDay => Loc.T("child-sec-attendance.status.part_day_short"),
        _ => Line,
    };

    /// <summary>
    /// PartDay changes only the Present and Late wordings. NoRecord and any unlisted tone read as
    /// no record.
    /// </summary>
    public string StatusText => Tone switch
    {
        DayTone.Present => PartDay
            ? Loc.T("child-sec-attendance.status.part_day")
            : Loc.T("child-sec-attendance.status.present"),
        DayTone.Late => PartDay
            ? Loc.T("child-sec-attendance.status.part_day_late")
            : Loc.T("child-sec-attendance.status.late"),
        DayTone.Absent => Loc.T("child-sec-attendance.status.absent"),
        DayTone.Expected => Loc.T("child-sec-attendance.status.expected"),
        DayTone.NotTimetabled => Loc.T("child-sec-attendance.status.not_timetabled"),
        _ => Loc.T("child-sec-attendance.status.no_record"),
    };

    public string Tooltip
    {
        get
        {
            // The date is widened to midnight so it can go through the DateTime-based long-date
            // formatter.
            var date = Formats.LongDate(Date.ToDateTime(TimeOnly.MinValue));
            // For session days, the tooltip joins the date, the status, Line (only when it differs
            // from the status, so text is not repeated), a left-early flag and a note flag with "
            // · ". Empty parts are dropped.
            return Kind switch
            {
                DayKind.PdDay => Loc.T("child-sec-attendance.tip.pd", date),
                DayKind.HalfTerm => Loc.T("child-sec-attendance.tip.half_term", date),
                DayKind.Future => Loc.T("child-sec-attendance.tip.future", date),
                DayKind.Blank => "",
                _ => string.Join(" · ", new string?[]
                {
                    date,
                    StatusText,
                    Line != StatusText ? Line : null,
                    LeftEarly ? Loc.T("child-sec-attendance.status.left_early") : null,
                    HasNote ? Loc.T("child-sec-attendance.tip.has_note") : null,
                }.Where(s => !string.IsNullOrEmpty(s))),
            };
        }
    }
}

/// <summary>One week of a term grid.</summary>
public sealed class WeekRow
{
    public required string Label { get; init; }
    public required string ShortLabel { get; init; }
    public required string WeekNumber { get; init; }
    public required IReadOnlyList<DayCell> Days { get; init; }
    public bool IsCurrent { get; init; }
}

public sealed class BandRow
{
    public required string Title { get; init; }
    public required string Range { get; init; }
}

public sealed class FooterRow
{
    public required string Text { get; init; }
}

/// <summary>A term as offered in the term picker.</summary>
public sealed class TermOption
{
    /// <summary>
    /// Builds the picker text from the term's name, academic year and dates.
    /// </summary>
    public TermOption(AttendanceTermDate term, DateOnly today)
    {
        Term = term;
        var name = string.IsNullOrWhiteSpace(term.TermName)
            ? Loc.T("child-sec-attendance.term.unnamed")
            : term.TermName.Trim();
        // A name that already contains "term", in any case, selects the "_named" label keys
        // instead of the plain ones.
        var named = name.Contains("term", StringComparison.OrdinalIgnoreCase);
        // The year is passed along with the two-digit following year. For example, 2026 passes
        // 2026 and 27, since (2026 + 1) % 100 = 27.
        Label = term.AcademicYear is { } year
            ? Loc.T(named ? "child-sec-attendance.term.label_year_named" : "child-sec-attendance.term.label_year",
                name, year, (year + 1) % 100)
            : named ? name : Loc.T("child-sec-attendance.term.label", name);
        // Reading Start!.Value or End!.Value throws when a date is missing or does not parse, so
        // only terms that pass IsUsable should be wrapped.
        Range = Loc.T("child-sec-attendance.term.range", Short(term.Start!.Value), ShortYear(term.End!.Value));
        // Both ends are inclusive, so the first and last day of a term count as current.
        IsCurrent = term.Start <= today && today <= term.End;
    }

    public AttendanceTermDate Term { get; }
    public string Label { get; }
    public string Range { get; }
    public bool IsCurrent { get; }
    public DateOnly Start => Term.Start!.Value;
    public DateOnly End => Term.End!.Value;

    /// <summary>
    /// The range shows the year only on the end date, as in "5 Jan – 27 Mar 2026" shapes.
    /// </summary>
    public static string Short(DateOnly d) => d.ToString("d MMM", Formats.Culture);
    public static string ShortYear(DateOnly d) => d.ToString("d MMM yyyy", Formats.Culture);

    public override string ToString() => Label;
}

public sealed class StatChip
{
    public required string Label { get; init; }
    public required string Value { get; init; }
    public string? Tooltip { get; init; }
    public bool IsOk { get; init; }
    public bool IsWarn { get; init; }
    public bool IsErr { get; init; }
    /// <summary>
    /// A chip with no ok, warn or error flag is shown as neutral.
    /// </summary>
    public bool IsNeutral => !IsOk && !IsWarn && !IsErr;
}

public sealed class WeekDot
{
    public required string Label { get; init; }
    public required string Tooltip { get; init; }
    public bool IsPresent { get; init; }
    public bool IsLate { get; init; }
    public bool IsAbsent { get; init; }
    public bool IsNoRecord { get; init; }
    public bool IsQuiet { get; init; }
    public bool IsToday { get; init; }
}

public sealed class AttendanceTermDate
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("academic_year")]
    public int? AcademicYear { get; set; }

    [JsonPropertyName("term_name")]
    public string? TermName { get; set; }

    [JsonPropertyName("start_date")]
    public string? StartDate { get; set; }

    [JsonPropertyName("end_date")]
    public string? EndDate { get; set; }

    [JsonPropertyName("half_term_start")]
    public string? HalfTermStartDate { get; set; }

    [JsonPropertyName("half_term_end")]
    public string? HalfTermEndDate { get; set; }

    [JsonPropertyName("pd_days")]
    public List<string>? PdDays { get; set; }

    /// <summary>
    /// The date is re-parsed on every access and never cached, so editing StartDate takes effect at
    /// once.
    /// </summary>
    [JsonIgnore]
    public DateOnly? Start => AttendanceClock.ParseDate(StartDate);

    [JsonIgnore]
    public DateOnly? End => AttendanceClock.ParseDate(EndDate);

    [JsonIgnore]
    public DateOnly? HalfTermStart => AttendanceClock.ParseDate(HalfTermStartDate);

    [JsonIgnore]
    public DateOnly? HalfTermEnd => AttendanceClock.ParseDate(HalfTermEndDate);

    /// <summary>
    /// A term is usable only when both dates parse and the start does not fall after the end. A
    /// one-day term with equal dates still qualifies.
    /// </summary>
    [JsonIgnore]
    public bool IsUsable => Start is { } start && End is { } end && start <= end;

    /// <summary>
    /// Both ends are inclusive. If either half-term date is missing, no day counts as half term.
    /// </summary>
    public bool IsHalfTerm(DateOnly d) =>
        HalfTermStart is { } start && HalfTermEnd is { } end && start <= d && d <= end;

    /// <summary>
    /// Each PD entry is parsed on every call, and a day matches only when an entry parses to
    /// exactly that date.
    /// </summary>
    public bool IsPdDay(DateOnly d) =>
        PdDays is { } days && days.Any(p => AttendanceClock.ParseDate(p) == d);
}

public sealed class AttendanceMarkRow
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("date")]
    public string? Date { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("time_slot")]
    public string? TimeSlot { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("arrived_at")]
    public DateTimeOffset? ArrivedAt { get; set; }

    [JsonPropertyName("departed_at")]
    public DateTimeOffset? DepartedAt { get; set; }

    [JsonIgnore]
    public DateOnly? Day => AttendanceClock.ParseDate(Date);

    [JsonIgnore]
    public bool IsPresent => Status == "present";

    [JsonIgnore]
    public bool IsLate => Status == "late";

    [JsonIgnore]
    public bool IsAbsent => Status == "absent";

    /// <summary>
    /// A mark counts as attended when it is present or late, or when it has any other status but an
    /// arrival time and is not absent. For example, an unrecognised status with ArrivedAt set
    /// counts, while absent with ArrivedAt set does not.
    /// </summary>
    [JsonIgnore]
    public bool Attended => IsPresent || IsLate || (ArrivedAt.HasValue && !IsAbsent);
}

public sealed class AttendanceUpsertRow
{
    [JsonPropertyName("child_id")]
    public string ChildId { get; set; } = "";

    [JsonPropertyName("date")]
    public string Date { get; set; } = "";

    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    /// <summary>
    /// A new upsert targets the "am" slot unless TimeSlot is set.
    /// </summary>
    [JsonPropertyName("time_slot")]
    public string TimeSlot { get; set; } = "am";

    [JsonPropertyName("staff_id")]
    public string? StaffId { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }
}

public sealed class AttendanceSettingRow
{
    [JsonPropertyName("key")]
    public string? Key { get; set; }

    /// <summary>
    /// The setting value stays as a raw JsonElement, so each reader decides how to interpret its
    /// JSON kind.
    /// </summary>
    [JsonPropertyName("value")]
    public JsonElement? Value { get; set; }
}
