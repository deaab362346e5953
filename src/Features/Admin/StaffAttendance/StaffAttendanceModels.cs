using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Serialization;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Admin.StaffAttendance
{
    /// <summary>
    /// A staff attendance mark, snake case on the wire. The week grid pivots
    /// on these.
    /// </summary>
    public sealed class StaffAttendanceMark
    {
        [JsonPropertyName("staff_id")] public string StaffId { get; set; } = "";
        [JsonPropertyName("date")] public string Date { get; set; } = "";
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("time_slot")] public string? TimeSlot { get; set; }
        [JsonPropertyName("arrived_at")] public string? ArrivedAt { get; set; }
        [JsonPropertyName("departed_at")] public string? DepartedAt { get; set; }

        /// <summary>
        /// Compared case-sensitively.
        /// </summary>
        [JsonIgnore] public bool IsLate => Status == "late";
        [JsonIgnore] public DateTimeOffset? Arrived => StaffAttendanceTime.Parse(ArrivedAt);
        [JsonIgnore] public DateTimeOffset? Departed => StaffAttendanceTime.Parse(DepartedAt);
        /// <summary>
        /// Null unless the value is exactly yyyy-MM-dd, the same format Iso writes.
        /// </summary>
        [JsonIgnore] public DateOnly? Day => DateOnly.TryParseExact(Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

        [JsonIgnore]
        public TimeSpan? Worked
        {
            get
            {
                // Null if either time is missing or unparseable, or if departure is not after
                // arrival. For example, 08:10 to 16:40 gives 8h 30m.
                if (Arrived is not DateTimeOffset a || Departed is not DateTimeOffset d || d <= a) return null;
                return d - a;
            }
        }
    }

    /// <summary>
    /// The staff list, unwrapped. The daily and the weekly grid both read
    /// this.
    /// </summary>
    public sealed class StaffAttendanceStaffList
    {
        [JsonPropertyName("staff")] public List<StaffAttendanceStaffMember> Staff { get; set; } = new();
    }

    /// <summary><c>people.list</c>: the names an admin can see (wire key <c>people</c>).</summary>
    internal sealed class PeopleListResponse
    {
        [JsonPropertyName("people")] public List<ZalvoVo.Desktop.Models.HubPerson> People { get; set; } = new();
    }

    public sealed class StaffAttendanceStaffMember
    {
        [JsonPropertyName("userId")] public string UserId { get; set; } = "";
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("brandId")] public string? BrandId { get; set; }
    }

    internal static class StaffAttendanceTime
    {
        // Timestamps without an offset are read as UTC.
        public static DateTimeOffset? Parse(string? s)
            => !string.IsNullOrWhiteSpace(s) && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d : null;

        public static string Time(DateTimeOffset? v) => v is DateTimeOffset d ? Formats.Time(d) : "";

        /// <summary>
        /// Empty for null, zero or negative spans. Hours come from TotalHours, so 26h 5m stays "26"
        /// and "5" rather than wrapping at a day. Under an hour, for example 45 minutes, the
        /// minutes-only text is used.
        /// </summary>
        public static string Duration(TimeSpan? span)
        {
            if (span is not TimeSpan s || s <= TimeSpan.Zero) return "";
            var h = (int)s.TotalHours;
            if (h <= 0) return Loc.T("admin-staff-attendance.duration.m", s.Minutes);
            return Loc.T("admin-staff-attendance.duration.hm", h, s.Minutes);
        }

        /// <summary>
        /// Invariant culture, so the wire date never follows the UI calendar or digits.
        /// </summary>
        public static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// One staffer, one day (roster tables view)
    /// </summary>
    public sealed partial class StaffDayRow
    {
        public string StaffId { get; init; } = "";
        public string Name { get; init; } = "";
        /// <summary>
        /// Lowercased invariantly so that sorting ignores case.
        /// </summary>
        public string SortName => Name.ToLowerInvariant();
        public DateTimeOffset? FirstIn { get; init; }
        public DateTimeOffset? LastOut { get; init; }
        public bool IsLate { get; init; }
        public bool OnSite { get; init; }
        public TimeSpan? Worked { get; init; }
        public string Slots { get; init; } = "";
        /// <summary>Signed in at some time of the day.</summary>
        public bool SignedIn => FirstIn is not null;

        public string ArrivedText => SignedIn ? StaffAttendanceTime.Time(FirstIn) : "—";
        public string DepartedText => OnSite ? Loc.T("admin-staff-attendance.still_here") : LastOut is DateTimeOffset d ? StaffAttendanceTime.Time(d) : "—";

        /// <summary>
        /// <c>"—"</c>, not <c>""</c>: the same placeholder for a missing value
        /// that the week grid uses.
        /// </summary>
        public string WorkedText => StaffAttendanceTime.Duration(Worked) is { Length: > 0 } d ? d : "—";

        /// <summary>
        /// Clock order for arrival; not yet in sorts last.
        /// </summary>
        public long SortArrived => FirstIn?.UtcTicks ?? long.MaxValue;
        /// <summary>
        /// A missing departure sorts last in ascending order, like a missing arrival.
        /// </summary>
        public long SortDeparted => LastOut?.UtcTicks ?? long.MaxValue;
        /// <summary>
        /// No worked time sorts below any real duration, including zero.
        /// </summary>
        public double SortWorked => Worked?.TotalMinutes ?? -1;

        /// <summary>On site, then left, then not yet in</summary>
        public int SortStatus => OnSite ? 0 : SignedIn ? 1 : 2;

        /// <summary>
        /// On site, left or not in; the tone flags below colour the same three
        /// states.
        /// </summary>
        public string StatusText => OnSite ? Loc.T("admin-staff-attendance.status.on_site")
            : SignedIn ? Loc.T("admin-staff-attendance.status.left")
            : Loc.T("admin-staff-attendance.status.not_in");
        public bool ToneOk => OnSite;
        public bool ToneTeal => SignedIn && !OnSite;
        public bool ToneFaint => !SignedIn;

        /// <summary>Badge text for a late arrival.</summary>
        public string LateText => Loc.T("admin-staff-attendance.late");
    }

    /// <summary>
    /// A staffer across the work week: a cell per weekday, days in, late
    /// count and time worked.
    /// </summary>
    public sealed class StaffWeekRow
    {
        public string StaffId { get; init; } = "";
        public string Name { get; init; } = "";
        public string SortName => Name.ToLowerInvariant();

        /// <summary>
        /// Must hold five cells, Monday to Friday. The default array holds five nulls, so Mon to
        /// Fri return null until Days is set.
        /// </summary>
        public StaffWeekCell[] Days { get; init; } = new StaffWeekCell[5];
        public StaffWeekCell Mon => Days[0];
        public StaffWeekCell Tue => Days[1];
        public StaffWeekCell Wed => Days[2];
        public StaffWeekCell Thu => Days[3];
        public StaffWeekCell Fri => Days[4];
        public int DaysIn { get; init; }
        public int Late { get; init; }
        public TimeSpan Worked { get; init; }

        /// <summary>"—", not "": the empty-cell convention the grid uses</summary>
        public string WorkedText => StaffAttendanceTime.Duration(Worked) is { Length: > 0 } d ? d : "—";
        /// <summary>
        /// Zero shows the dash used for other empty cells.
        /// </summary>
        public string LateText => Late > 0 ? Late.ToString(CultureInfo.CurrentCulture) : "—";

        /// <summary>Sort key for the numeric column</summary>
        public double SortWorked => Worked.TotalMinutes;
    }

    public sealed class StaffWeekCell
    {
        /// <summary>"—" until a sign-in is set</summary>
        public string In { get; init; } = "—";
        /// <summary>
        /// Empty, not a dash, means no departure. HasOut tests length, so a dash here would count
        /// as a departure.
        /// </summary>
        public string Out { get; init; } = "";
        public bool IsLate { get; init; }
        public bool HasOut => Out.Length > 0;

        /// <summary>Tooltip naming why the cell is marked</summary>
        public string? Tip => IsLate ? Loc.T("admin-staff-attendance.late") : null;
    }
}
