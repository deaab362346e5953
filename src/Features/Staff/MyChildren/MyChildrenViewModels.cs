using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.Staff.MyChildren;

/// <summary>
/// One circle in the strip — a child in the staff member's brand, with today's
/// attendance state and any safeguarding flag on them attached, so the badge and
/// the red pills are a property of the circle itself and cannot drift from either.
/// </summary>
public sealed partial class MyChildCard : ObservableObject
{
    public MyChildCard(HubChild c, string? location, IRelayCommand<MyChildCard> open)
    {
        Id = c.Id;
        // A blank name becomes the localised placeholder, and the initials are then built from
        // that placeholder.
        Name = string.IsNullOrWhiteSpace(c.DisplayName)
            ? Loc.T("staff-my-children.unnamed")
            : c.DisplayName.Trim();
        Initials = MakeInitials(Name);
        Location = location;
        // Only an explicit true keeps the URL; false or null both drop it.
        PhotoUrl = c.ConsentPhotos == true ? c.PhotoUrl : null;
        Schedule = c.Schedule;
        Allergies = Clean(c.Allergies);
        Medication = Clean(c.Medication);
        Open = open;
    }

    public string Id { get; }
    public string Name { get; }
    public string Initials { get; }
    /// <summary>The centre the child is enrolled at; the pill on the profile shows
    /// exactly this string.</summary>
    public string? Location { get; }
    public bool HasLocation => !string.IsNullOrWhiteSpace(Location);
    /// <summary>Only ever copied out of the row once <c>consent_photos</c> is true, so
    /// the fetch can never resolve an unconsented photo even by accident, and the
    /// initials show from the first frame rather than flashing it once.</summary>
    public string? PhotoUrl { get; }
    /// <summary>The weekly timetable; <c>{day:{am,pm}}</c> when set at all.</summary>
    public JsonElement? Schedule { get; }
    /// <summary>Null when blank or a "none"-style answer such as "n/a", "no", "nil"
    /// or "-", which the red pill would mislabel.</summary>
    public string? Allergies { get; }
    public string? Medication { get; }
    public bool HasAllergies => Allergies is not null;
    public bool HasMedication => Medication is not null;
    /// <summary>Only allergies and medication are safeguarding. Dietary, likes,
    /// triggers and diagnosis show on the child's detail view and nowhere here.</summary>
    public bool HasAlerts => HasAllergies || HasMedication;
    public string AllergyTip => Loc.T("staff-my-children.pill.allergy.tip", Allergies ?? "");
    public string MedicationTip => Loc.T("staff-my-children.pill.medication.tip", Medication ?? "");

    public IRelayCommand<MyChildCard> Open { get; }
    public string OpenTip => Loc.T("staff-my-children.card.open_tip", Name);

    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasPhoto))] private Bitmap? _photo;

    public bool HasPhoto => Photo is not null;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasStatus))] private string? _statusText;
    /// <summary><see cref="MyChildTone.Ok"/> only for a present mark — a timetabled
    /// child nobody has marked in is <b>not</b> present, so the green badge is earned
    /// by an attendance record and by nothing else.</summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsOk), nameof(IsWarn), nameof(IsErr), nameof(IsTeal), nameof(IsNeutral))]
    private MyChildTone _statusTone;
    [ObservableProperty] private string? _statusTip;

    public bool HasStatus => StatusText is not null;
    public bool IsIn { get; private set; }

    public bool IsOk => StatusTone == MyChildTone.Ok;
    public bool IsWarn => StatusTone == MyChildTone.Warn;
    public bool IsErr => StatusTone == MyChildTone.Err;
    public bool IsTeal => StatusTone == MyChildTone.Teal;
    public bool IsNeutral => StatusTone == MyChildTone.Neutral;

    /// <summary>
    /// Resolves today's state for this child from the day's attendance: present or
    /// late is "in" — a late mark still means the child came, and the colour carries
    /// it; absent is a red icon badge; otherwise timetable truth is shown honestly as
    /// expected or not-due rather than being dressed up as attendance.
    /// </summary>
    public void SetToday(IReadOnlyList<MyChildMark>? marks, DateTime today)
    {
        // IsIn has no change notification of its own. It is reset here, and each resolved branch
        // below raises the change by hand.
        IsIn = false;
        // Null marks clear the badge entirely. An empty list instead falls through to the
        // timetable states.
        if (marks is null)
        {
            StatusText = null;
            StatusTip = null;
            return;
        }
        List<MyChildMark> mine = marks.Where(m => m.ChildId == Id).ToList();
        // With several slot rows, a present row wins over a late one. So a morning "late" plus an
        // afternoon "present" shows green.
        MyChildMark? mark = mine.FirstOrDefault(m => m.Status == "present")
                            ?? mine.FirstOrDefault(m => m.Status == "late");
        if (mark is not null)
        {
            IsIn = true;
            bool isLate = mine.Any(m => m.Status == "late") && mine.All(m => m.Status != "present");
            // The arrival time comes from the chosen row only. A missing or unparseable time falls
            // back to the status text without a time.
            string? arrived = DateTimeOffset.TryParse(mark.ArrivedAt, out DateTimeOffset when) ? Formats.Time(when) : null;
            StatusText = arrived is null
                ? Loc.T(isLate ? "staff-my-children.status.late" : "staff-my-children.status.in")
                : Loc.T(isLate ? "staff-my-children.status.late_at" : "staff-my-children.status.in_at", arrived);
            StatusTone = isLate ? MyChildTone.Warn : MyChildTone.Ok;
            StatusTip = Loc.T("staff-my-children.status.in.tip");
            OnPropertyChanged(nameof(IsIn));
            return;
        }
        // Absent is only considered when no row marks the child in.
        if (mine.Any(m => m.Status == "absent"))
        {
            StatusText = Loc.T("staff-my-children.status.absent");
            StatusTone = MyChildTone.Err;
            StatusTip = Loc.T("staff-my-children.status.absent.tip");
        }
        else if (IsTimetabled(today))
        {
            // Expected, never present: the timetable is a forecast.
            StatusText = Loc.T("staff-my-children.status.expected");
            StatusTone = MyChildTone.Teal;
            StatusTip = Loc.T("staff-my-children.status.expected.tip");
        }
        else
        {
            StatusText = Loc.T("staff-my-children.status.not_due");
            StatusTone = MyChildTone.Neutral;
            StatusTip = Loc.T("staff-my-children.status.not_due.tip");
        }
        OnPropertyChanged(nameof(IsIn));
    }

    /// <summary>The child has a morning or afternoon booked on that weekday.</summary>
    private bool IsTimetabled(DateTime day)
    {
        // Anything other than a JSON object, including null, means not timetabled.
        if (Schedule is not { ValueKind: JsonValueKind.Object } s) return false;
        string key = day.DayOfWeek switch
        {
            DayOfWeek.Monday => "mon",
            DayOfWeek.Tuesday => "tue",
            DayOfWeek.Wednesday => "wed",
            DayOfWeek.Thursday => "thu",
            DayOfWeek.Friday => "fri",
            DayOfWeek.Saturday => "sat",
            _ => "sun",
        };
        if (!s.TryGetProperty(key, out JsonElement d)) return false;
        // Either an {am, pm} object with a literal true in one slot, or a bare true for the whole
        // day. A string "true" does not count.
        return d.ValueKind switch
        {
            JsonValueKind.Object => IsTrue(d, "am") || IsTrue(d, "pm"),
            JsonValueKind.True => true,
            _ => false,
        };
    }

    /// <summary>
    /// Fetches the avatar once, and only where photo consent was given — a child
    /// without consent gets the coloured initials and not one byte of their photo.
    /// </summary>
    public async void LoadPhoto()
    {
        // The guard skips the fetch if a photo is already loaded, if there is no URL (no consent),
        // or if the shared loader disallows the URL.
        if (Photo is not null || PhotoUrl is null || !MyChildrenPhotos.IsAllowed(PhotoUrl)) return;
        try { Photo = await MyChildrenPhotos.LoadAsync(PhotoUrl); }
        catch
        {
            // The initials under the hole stand in.
        }
    }

    /// <summary>
    /// An empty or blank query matches every card. Name and location are compared
    /// case-insensitively in the current culture.
    /// </summary>
    public bool Matches(string query) =>
        string.IsNullOrWhiteSpace(query) ||
        Name.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
        (Location?.Contains(query, StringComparison.CurrentCultureIgnoreCase) ?? false);

    /// <summary>Blank and "none"-style answers read as nothing to flag.</summary>
    private static string? Clean(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        string text = s.Trim();
        // Only a whole answer matches. "None known" is kept and flagged.
        return text.ToLowerInvariant() is "none" or "n/a" or "na" or "no" or "nil" or "-" ? null : text;
    }

    private static string MakeInitials(string name)
    {
        // Removing empty entries guarantees each part has a first character for [..1]. Only spaces
        // split, and a three-word name uses its first and last words.
        string[] parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch
        {
            0 => "?",
            1 => parts[0][..1].ToUpperInvariant(),
            _ => (parts[0][..1] + parts[^1][..1]).ToUpperInvariant(),
        };
    }

    /// <summary>The property is present and literally <c>true</c>.</summary>
    internal static bool IsTrue(JsonElement o, string property) =>
        o.TryGetProperty(property, out JsonElement v) && v.ValueKind == JsonValueKind.True;
}

/// <summary>
/// Static request helpers — every column named explicitly, and the photo and the
/// emergency contact ride along on the same children read, so opening a child never
/// fans out into per-child requests.
/// </summary>
public static class MyChildrenApi
{
    public const string ChildColumns =
        "id,brand_id,location_id,name_mode,first_name,middle_name,last_name,first_initials,middle_initials,last_initials,double_name,display_name,schedule,status,photo_url,created_at,birth_day,birth_month,allergies,diagnosis,medication,likes,dislikes_triggers,emergency_contact_name,emergency_contact_phone,consent_photos";

    public const string CacheKey = "staff-my-children.children";

    public static Task<ApiResult<List<HubChild>>> Children(string? brandId)
    {
        // With no brand no request is sent; the result is an empty success.
        if (string.IsNullOrWhiteSpace(brandId))
            return Task.FromResult<ApiResult<List<HubChild>>>(new ApiResult<List<HubChild>>.Ok([]));
        // The brand id is escaped, and only active children come back, sorted by display name.
        return Svc.Api.GetAsync<List<HubChild>>(
            $"children?select={ChildColumns}&status=eq.active&brand_id=eq.{Uri.EscapeDataString(brandId)}&order=display_name.asc");
    }

    public static Task<ApiResult<List<HubLocation>>> Locations() =>
        Svc.Api.GetAsync<List<HubLocation>>("locations?select=id,name,brand_id");

    /// <summary>
    /// The date is formatted invariantly. Rows for every child on that day come back, and each card
    /// filters its own in SetToday.
    /// </summary>
    public static Task<ApiResult<List<MyChildMark>>> Marks(DateTime day) =>
        Svc.Api.GetAsync<List<MyChildMark>>(
            "attendance?select=child_id,status,time_slot,arrived_at" +
            "&date=eq." + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
}

/// <summary>One <c>attendance</c> row — today's state for one child, per time slot.</summary>
public sealed class MyChildMark
{
    [JsonPropertyName("child_id")] public string ChildId { get; set; } = "";
    /// <summary>present / late / absent / legacy cancelled / excused. Only present
    /// and late count as "in".</summary>
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("time_slot")] public string? TimeSlot { get; set; }
    [JsonPropertyName("arrived_at")] public string? ArrivedAt { get; set; }
    /// <summary>
    /// Mirrors the "in" rule SetToday applies.
    /// </summary>
    [JsonIgnore] public bool IsIn => Status is "present" or "late";
}

/// <summary>
/// Everything the strip needs, fetched together.
/// </summary>
public sealed class MyChildrenSnapshot
{
    public List<HubChild> Children { get; set; } = [];
    /// <summary>Loaded beside the children, so the pill can name the child's
    /// location.</summary>
    public List<HubLocation> Locations { get; set; } = [];
}
