/*
 * Data shapes for the About Me sheet. AboutMeChildRow mirrors the hub's child detail row, and
 * arrives either inside AboutMeDetailEnvelope or copied from a HubChild. AboutMeSheet.From reduces
 * that row to a sheet: blank text becomes null, birthday parts are range-checked, the schedule is
 * parsed into per-day sessions, and the photo is kept only when ConsentPhotos is exactly true. The
 * sheet's JsonIgnore members derive display values through AboutMeFormat on each read. They also
 * group the free-text fields into AboutMeItem sections, each with its own label, icon and tone
 * flag.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;
using Material.Icons;

namespace ZalvoVo.Desktop.Features.Children.AboutMe;

// What the hub sends back.
public sealed class AboutMeDetailEnvelope
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("child")] public AboutMeChildRow? Child { get; set; }
}

// The detail endpoint's row.
public sealed class AboutMeChildRow
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("brand_id")] public string? BrandId { get; set; }
    [JsonPropertyName("location_id")] public string? LocationId { get; set; }

    [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
    [JsonPropertyName("first_name")] public string? FirstName { get; set; }
    [JsonPropertyName("last_name")] public string? LastName { get; set; }

    [JsonPropertyName("photo_url")] public string? PhotoUrl { get; set; }
    [JsonPropertyName("consent_photos")] public bool? ConsentPhotos { get; set; }

    /// <summary>
    /// Kept as raw JSON; AboutMeFormat.ReadSchedule interprets its shape.
    /// </summary>
    [JsonPropertyName("schedule")] public JsonElement? Schedule { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }

    [JsonPropertyName("birth_day")] public int? BirthDay { get; set; }
    [JsonPropertyName("birth_month")] public int? BirthMonth { get; set; }

    [JsonPropertyName("allergies")] public string? Allergies { get; set; }
    [JsonPropertyName("medication")] public string? Medication { get; set; }
    [JsonPropertyName("diagnosis")] public string? Diagnosis { get; set; }
    [JsonPropertyName("likes")] public string? Likes { get; set; }
    [JsonPropertyName("dislikes_triggers")] public string? DislikesTriggers { get; set; }

    [JsonPropertyName("emergency_contact_name")] public string? EmergencyContactName { get; set; }
    [JsonPropertyName("emergency_contact_phone")] public string? EmergencyContactPhone { get; set; }

    /// <summary>
    /// Copies every field one for one, so the sheet can be built from a HubChild already held
    /// without asking for the detail row.
    /// </summary>
    public static AboutMeChildRow FromHubChild(HubChild c) => new()
    {
        Id = c.Id,
        BrandId = c.BrandId,
        LocationId = c.LocationId,
        DisplayName = c.DisplayName,
        FirstName = c.FirstName,
        LastName = c.LastName,
        PhotoUrl = c.PhotoUrl,
        ConsentPhotos = c.ConsentPhotos,
        Schedule = c.Schedule,
        Status = c.Status,
        BirthDay = c.BirthDay,
        BirthMonth = c.BirthMonth,
        Allergies = c.Allergies,
        Medication = c.Medication,
        Diagnosis = c.Diagnosis,
        Likes = c.Likes,
        DislikesTriggers = c.DislikesTriggers,
        EmergencyContactName = c.EmergencyContactName,
        EmergencyContactPhone = c.EmergencyContactPhone,
    };
}

// One section of the sheet, with its own label and glyph.
public sealed record AboutMeItem(AboutMeItemKind Kind, string Detail)
{
    /// <summary>
    /// Any kind not listed, FindsHard included, falls through to the finds_hard key.
    /// </summary>
    public string Label => Loc.T(Kind switch
    {
        AboutMeItemKind.Allergies => "about-me.item.allergies",
        AboutMeItemKind.Medication => "about-me.item.medication",
        AboutMeItemKind.MedicalNeeds => "about-me.item.medical_needs",
        AboutMeItemKind.Loves => "about-me.item.loves",
        _ => "about-me.item.finds_hard",
    });

    /// <summary>
    /// Shares keys with Label for the three medical kinds; only Loves and FindsHard switch to the
    /// shorter card keys.
    /// </summary>
    public string ShortLabel => Loc.T(Kind switch
    {
        AboutMeItemKind.Allergies => "about-me.item.allergies",
        AboutMeItemKind.Medication => "about-me.item.medication",
        AboutMeItemKind.MedicalNeeds => "about-me.item.medical_needs",
        AboutMeItemKind.Loves => "about-me.card.loves",
        _ => "about-me.card.finds_hard",
    });

    /// <summary>
    /// Upper-cases with the current culture, so casing follows the user's locale rules rather than
    /// invariant ones.
    /// </summary>
    public string LabelUpper => Label.ToUpper(System.Globalization.CultureInfo.CurrentCulture);

    public MaterialIconKind Icon => Kind switch
    {
        AboutMeItemKind.Allergies => MaterialIconKind.Allergen,
        AboutMeItemKind.Medication => MaterialIconKind.MedicationOutline,
        AboutMeItemKind.MedicalNeeds => MaterialIconKind.MedicalBag,
        AboutMeItemKind.Loves => MaterialIconKind.Heart,
        _ => MaterialIconKind.Flash,           // dislikes_triggers
    };

    /// <summary>
    /// Each of the five named kinds sets exactly one of these four tone flags; allergies and
    /// medication share the error tone.
    /// </summary>
    public bool IsErr => Kind is AboutMeItemKind.Allergies or AboutMeItemKind.Medication;
    public bool IsWarn => Kind == AboutMeItemKind.MedicalNeeds;
    public bool IsOk => Kind == AboutMeItemKind.Loves;
    public bool IsTeal => Kind == AboutMeItemKind.FindsHard;
}

public sealed class AboutMeSheet
{
    /// <summary>
    /// The JsonPropertyName attributes fix the sheet's JSON shape. Members marked JsonIgnore are
    /// not written and are recomputed from the stored fields after reading.
    /// </summary>
    [JsonPropertyName("child_id")] public string ChildId { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("photo_url")] public string? PhotoUrl { get; set; }
    [JsonPropertyName("place_name")] public string? PlaceName { get; set; }

    /// <summary>
    /// From keeps each part only inside its own range. A pair like day 31 and month 4 still gets
    /// through, and then BirthdayLabel is null.
    /// </summary>
    [JsonPropertyName("birth_day")] public int? BirthDay { get; set; }
    [JsonPropertyName("birth_month")] public int? BirthMonth { get; set; }

    [JsonPropertyName("allergies")] public string? Allergies { get; set; }
    [JsonPropertyName("medication")] public string? Medication { get; set; }
    [JsonPropertyName("diagnosis")] public string? Diagnosis { get; set; }
    [JsonPropertyName("likes")] public string? Likes { get; set; }
    [JsonPropertyName("dislikes_triggers")] public string? DislikesTriggers { get; set; }

    [JsonPropertyName("sessions")] public Dictionary<string, AboutMeDay>? Sessions { get; set; }

    [JsonPropertyName("emergency_name")] public string? EmergencyName { get; set; }
    [JsonPropertyName("emergency_phone")] public string? EmergencyPhone { get; set; }

    [JsonPropertyName("captured_at")] public DateTimeOffset CapturedAt { get; set; }

    /// <summary>
    /// The first space-separated word of Name. When Name is blank there is no word, so Name itself
    /// is returned.
    /// </summary>
    [JsonIgnore] public string FirstName => Name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? Name;
    /// <summary>
    /// Splits on spaces only. No words gives "?", one word gives its first letter, and more words
    /// give the first letters of the first and last words: "Ana Maria Lopez" gives "AL".
    /// </summary>
    [JsonIgnore] public string Initials => Name.Split(' ', StringSplitOptions.RemoveEmptyEntries) switch
    {
        [] => "?",
        [var one] => one[..1].ToUpperInvariant(),
        var parts => (parts[0][..1] + parts[^1][..1]).ToUpperInvariant(),
    };

    [JsonIgnore] public string? BirthdayLabel => AboutMeFormat.Birthday(BirthDay, BirthMonth);
    [JsonIgnore] public string? SessionsLabel => AboutMeFormat.Sessions(Sessions);
    /// <summary>
    /// Either a name or a phone alone is enough to show a contact.
    /// </summary>
    [JsonIgnore] public bool HasEmergencyContact => EmergencyPhone is not null || EmergencyName is not null;

    [JsonIgnore]
    public IReadOnlyList<AboutMeItem> CareItems
    {
        get
        {
            // The order is fixed: allergies, then medication, then medical needs. Only non-null
            // fields are added, and From has already trimmed them and turned blank ones into null.
            var list = new List<AboutMeItem>(3);
            if (Allergies is { } a) list.Add(new AboutMeItem(AboutMeItemKind.Allergies, a));
            if (Medication is { } m) list.Add(new AboutMeItem(AboutMeItemKind.Medication, m));
            if (Diagnosis is { } d) list.Add(new AboutMeItem(AboutMeItemKind.MedicalNeeds, d));
            return list;
        }
    }

    [JsonIgnore]
    public IReadOnlyList<AboutMeItem> PersonItems
    {
        get
        {
            var list = new List<AboutMeItem>(2);
            // Same pattern as CareItems: likes come before dislikes and triggers, and absent
            // fields are skipped.
            if (Likes is { } l) list.Add(new AboutMeItem(AboutMeItemKind.Loves, l));
            if (DislikesTriggers is { } t) list.Add(new AboutMeItem(AboutMeItemKind.FindsHard, t));
            return list;
        }
    }

    [JsonIgnore]
    public bool IsBare => CareItems.Count == 0 && PersonItems.Count == 0
        && BirthdayLabel is null && !HasEmergencyContact;

    internal AboutMeSheet WithoutPhoto()
    {
        // MemberwiseClone makes a shallow copy, so the Sessions dictionary and its AboutMeDay
        // objects stay shared with the original; only the copy's PhotoUrl is cleared.
        var copy = (AboutMeSheet)MemberwiseClone();
        copy.PhotoUrl = null;
        return copy;
    }

    // Turns the hub's detail row into a sheet, with photo_url gated on consent.
    public static AboutMeSheet From(AboutMeChildRow row, string? placeName, DateTimeOffset capturedAt) => new()
    {
        ChildId = row.Id,
        Name = AboutMeFormat.NameOf(row),
        PhotoUrl = row.ConsentPhotos == true ? Clean(row.PhotoUrl) : null,
        PlaceName = Clean(placeName),
        BirthDay = row.BirthDay is >= 1 and <= 31 ? row.BirthDay : null,
        BirthMonth = row.BirthMonth is >= 1 and <= 12 ? row.BirthMonth : null,
        Allergies = Clean(row.Allergies),
        Medication = Clean(row.Medication),
        Diagnosis = Clean(row.Diagnosis),
        Likes = Clean(row.Likes),
        DislikesTriggers = Clean(row.DislikesTriggers),
        Sessions = AboutMeFormat.ReadSchedule(row.Schedule),
        EmergencyName = Clean(row.EmergencyContactName),
        EmergencyPhone = Clean(row.EmergencyContactPhone),
        CapturedAt = capturedAt,
    };

    /// <summary>
    /// Null, empty and whitespace-only text become null, and anything else is trimmed. From
    /// therefore leaves every text field either null or non-blank.
    /// </summary>
    internal static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}

public sealed class AboutMeDay
{
    /// <summary>
    /// ReadSchedule builds these only when at least one flag is true.
    /// </summary>
    [JsonPropertyName("am")] public bool Am { get; set; }
    [JsonPropertyName("pm")] public bool Pm { get; set; }
}

public sealed class AboutMePlace
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("street_number")] public string? StreetNumber { get; set; }
    [JsonPropertyName("street_name")] public string? StreetName { get; set; }

    /// <summary>
    /// Uses the trimmed Name when it is not blank. Otherwise it joins street number and street
    /// name, so Name null, "12" and "High St" give "12 High St". If those are blank too, the result
    /// is null.
    /// </summary>
    [JsonIgnore] public string? Label => string.IsNullOrWhiteSpace(Name) ? (StreetNumber + " " + StreetName).Trim() is var a && a.Length > 0 ? a : null : Name.Trim();
}

public sealed class AboutMePhotoEntry
{
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("jpeg")] public string Jpeg { get; set; } = "";
}
