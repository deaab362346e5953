/*
 * Shapes for the JSON the home dashboards load: broker answers for admin stats, support threads,
 * consent forms and absence requests, and table rows for staff attendance, term dates, named
 * places, guardian links and children. Most types are plain data. The few computed members are
 * marked JsonIgnore, so they are not read from JSON; they turn raw fields into counts, flags or a
 * display name. SupportRow is the one view row here, built once from a support thread together
 * with the command that opens it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.Home;

/// <summary>One child's state today, as <see cref="ChildDay.Of"/> decides it.</summary>
public enum DayState { NotDue, Expected, In, Late, Absent, Closed }

/// <summary><c>admin-stats</c>: every count the admin home shows.</summary>
public sealed class HomeAdminStats
{
    public HomeStatTotals Totals { get; set; } = new();
    public HomeStatTickets? Tickets { get; set; }
}

public sealed class HomeStatTotals
{
    public int Children { get; set; }
    public int People { get; set; }
    public int Pending { get; set; }
}

public sealed class HomeStatTickets
{
    public int Open { get; set; }
    public int Unread { get; set; }
}

/// <summary>One open support conversation (<c>support.list</c>).</summary>
public sealed class HomeSupportThread
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    public string? LastMessage { get; set; }
    public bool IsGuest { get; set; }
    public string? Status { get; set; }
    /// <summary>A count or a flag, as the broker sends it.</summary>
    public JsonElement? Unread { get; set; }
    public string? LastMessageAt { get; set; }

    /// <summary>
    /// Unread arrives as a number or a boolean. A number is read as an int, true counts as one
    /// unread message, and false, null or any other kind counts as zero.
    /// </summary>
    [JsonIgnore]
    public int UnreadCount => Unread switch
    {
        { ValueKind: JsonValueKind.Number } n => n.GetInt32(),
        { ValueKind: JsonValueKind.True } => 1,
        _ => 0,
    };
}

public sealed class HomeSupportList
{
    public List<HomeSupportThread> Conversations { get; set; } = [];
}

/// <summary>One consent form with its answer counts (<c>consent.list</c>).</summary>
public sealed class HomeConsentForm
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("deadline")] public string? Deadline { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("counts")] public HomeConsentCounts? Counts { get; set; }

    /// <summary>
    /// Only the status "closed", in any letter case, marks the form closed; a missing status leaves
    /// it open.
    /// </summary>
    [JsonIgnore] public bool IsClosed => string.Equals(Status, "closed", StringComparison.OrdinalIgnoreCase);
    /// <summary>Recipients who have neither signed nor declined.</summary>
    [JsonIgnore] public int Waiting => Counts is { } c ? Math.Max(0, c.Total - c.Signed - c.Declined) : 0;
}

/// <summary>
/// Waiting subtracts Signed and Declined from Total and floors the result at zero: 10, 6 and 1 give
/// 3, while 10, 7 and 4 give 0 rather than −1.
/// </summary>
public sealed class HomeConsentCounts
{
    [JsonPropertyName("total")] public int Total { get; set; }
    [JsonPropertyName("signed")] public int Signed { get; set; }
    [JsonPropertyName("declined")] public int Declined { get; set; }
}

public sealed class HomeConsentList
{
    public List<HomeConsentForm> Forms { get; set; } = [];
}

/// <summary>One staff absence request (<c>hr-actions list-absence</c>).</summary>
public sealed class HomeAbsenceRequest
{
    public string Id { get; set; } = "";
    public string? StaffId { get; set; }
    public string? StaffName { get; set; }
    public string? Type { get; set; }
    public string? Status { get; set; }
    public string? StartDate { get; set; }
    public string? EndDate { get; set; }
    public int? SickDays { get; set; }
    public string? CreatedAt { get; set; }
}

public sealed class HomeAbsenceList
{
    public List<HomeAbsenceRequest> Requests { get; set; } = [];
}

/// <summary>One <c>staff_attendance</c> row.</summary>
public sealed class HomeStaffMark
{
    [JsonPropertyName("staff_id")] public string StaffId { get; set; } = "";
    /// <summary>
    /// IsIn compares this text exactly, so only lower-case "present" and "late" count as in.
    /// </summary>
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("time_slot")] public string? TimeSlot { get; set; }
    [JsonPropertyName("arrived_at")] public string? ArrivedAt { get; set; }
    [JsonPropertyName("departed_at")] public string? DepartedAt { get; set; }

    /// <summary>Present or late: the person came in.</summary>
    [JsonIgnore] public bool IsIn => Status is "present" or "late";
}

/// <summary>One <c>term_dates</c> row.</summary>
public sealed class HomeTermDate
{
    /// <summary>
    /// HomeToday.ClosedReasonKey reads every date here by its first ten characters as yyyy-MM-dd
    /// and skips unparseable ones. A term with no usable EndDate counts as lasting only its
    /// StartDate.
    /// </summary>
    [JsonPropertyName("start_date")] public string? StartDate { get; set; }
    [JsonPropertyName("end_date")] public string? EndDate { get; set; }
    [JsonPropertyName("half_term_start")] public string? HalfTermStart { get; set; }
    [JsonPropertyName("half_term_end")] public string? HalfTermEnd { get; set; }
    /// <summary>
    /// A day listed here is reported as a PD day closure even when it falls inside term.
    /// </summary>
    [JsonPropertyName("pd_days")] public List<string>? PdDays { get; set; }
}

/// <summary>A location or brand name.</summary>
public sealed class HomeNamedRow
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("name")] public string? Name { get; set; }
    /// <summary>
    /// When Name is blank, DisplayName joins these two fields with a space, skipping blank ones:
    /// "12" and "High Street" give "12 High Street", and all three fields blank give an empty
    /// string.
    /// </summary>
    [JsonPropertyName("street_number")] public string? StreetNumber { get; set; }
    [JsonPropertyName("street_name")] public string? StreetName { get; set; }

    /// <summary>The name, else the street address.</summary>
    [JsonIgnore]
    public string DisplayName => !string.IsNullOrWhiteSpace(Name) ? Name!
        : string.Join(' ', new[] { StreetNumber, StreetName }.Where(s => !string.IsNullOrWhiteSpace(s)));
}

/// <summary>A <c>child_guardians</c> row with the child embedded.</summary>
public sealed class HomeGuardianLink
{
    [JsonPropertyName("child_id")] public string ChildId { get; set; } = "";
    [JsonPropertyName("child")] public HubChild? Child { get; set; }
}

/// <summary><c>hub-people children.list</c>.</summary>
public sealed class HomeChildrenList
{
    public List<HubChild> Children { get; set; } = [];
}

/// <summary>One open support thread on the admin home.</summary>
public sealed class SupportRow
{
    public SupportRow(HomeSupportThread t, IRelayCommand open)
    {
        // A blank name falls back to a localized placeholder, which also seeds the avatar.
        Name = string.IsNullOrWhiteSpace(t.Name) ? Loc.T("home.support.unnamed") : t.Name!;
        Avatar = new Avatar(Name);
        IsGuest = t.IsGuest;
        // Line breaks become spaces so a multi-line message previews on one line; a missing
        // message gives an empty string.
        Detail = t.LastMessage?.ReplaceLineEndings(" ") ?? "";
        // HomeToday.ParseInstant reads a timestamp without an offset as UTC; a missing or
        // unparseable time leaves the label empty.
        LastSeen = HomeToday.ParseInstant(t.LastMessageAt) is { } at ? HomeToday.Ago(at) : "";
        // The warning pill appears only when there is at least one unread message, and it shows
        // the count.
        StatusChip = t.UnreadCount > 0 ? new Pill(Loc.T("home.pill.new", t.UnreadCount), Tone.Warn) : null;
        Open = open;
    }

    public string Name { get; }
    public Avatar Avatar { get; }
    public bool IsGuest { get; }
    public string Detail { get; }
    public string LastSeen { get; }
    public Pill? StatusChip { get; }
    public bool HasStatusChip => StatusChip is not null;
    public IRelayCommand Open { get; }
}
