using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvoVo.Desktop.Models;

/// <summary>One child row (the <c>children</c> table, or the children broker's reply).</summary>
public sealed class HubChild
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
    /// <summary>The broker's name, else the display name, else first and last name.</summary>
    [JsonPropertyName("name")]
    public string? Name
    {
        get => _name ?? (!string.IsNullOrWhiteSpace(DisplayName) ? DisplayName
            : string.Join(' ', new[] { FirstName, LastName }.Where(n => !string.IsNullOrWhiteSpace(n))));
        set => _name = value;
    }
    private string? _name;
    [JsonPropertyName("first_name")] public string? FirstName { get; set; }
    [JsonPropertyName("middle_name")] public string? MiddleName { get; set; }
    [JsonPropertyName("last_name")] public string? LastName { get; set; }
    [JsonPropertyName("name_mode")] public string? NameMode { get; set; }
    [JsonPropertyName("double_name")] public string? DoubleName { get; set; }
    /// <summary>The stored initials, else the first letters of the first and last word of the name.</summary>
    [JsonPropertyName("initials")]
    public string? Initials
    {
        get => _initials ?? (Name!.Split(' ', StringSplitOptions.RemoveEmptyEntries) is { Length: > 0 } w
            ? (w[0][..1] + (w.Length > 1 ? w[^1][..1] : "")).ToUpperInvariant() : null);
        set => _initials = value;
    }
    private string? _initials;
    [JsonPropertyName("first_initials")] public string? FirstInitials { get; set; }
    [JsonPropertyName("middle_initials")] public string? MiddleInitials { get; set; }
    [JsonPropertyName("last_initials")] public string? LastInitials { get; set; }
    [JsonPropertyName("brand_id")] public string? BrandId { get; set; }
    [JsonPropertyName("location_id")] public string? LocationId { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonIgnore] public bool IsActive => Status is null or "active";
    [JsonPropertyName("schedule")] public JsonElement? Schedule { get; set; }
    [JsonPropertyName("guardians")] public List<HubGuardian>? Guardians { get; set; }
    [JsonPropertyName("consent_photos")] public bool? ConsentPhotos { get; set; }
    [JsonPropertyName("photo_url")] public string? PhotoUrl { get; set; }
    [JsonPropertyName("medication")] public string? Medication { get; set; }
    [JsonPropertyName("allergies")] public string? Allergies { get; set; }
    [JsonPropertyName("birth_day")] public int? BirthDay { get; set; }
    [JsonPropertyName("birth_month")] public int? BirthMonth { get; set; }
    [JsonPropertyName("likes")] public string? Likes { get; set; }
    [JsonPropertyName("dislikes_triggers")] public string? DislikesTriggers { get; set; }
    [JsonPropertyName("diagnosis")] public string? Diagnosis { get; set; }
    [JsonPropertyName("emergency_contact_name")] public string? EmergencyContactName { get; set; }
    [JsonPropertyName("emergency_contact_phone")] public string? EmergencyContactPhone { get; set; }
    [JsonIgnore]
    public bool HasCareDetails =>
        !string.IsNullOrWhiteSpace(Allergies) || !string.IsNullOrWhiteSpace(Medication)
        || !string.IsNullOrWhiteSpace(Diagnosis) || !string.IsNullOrWhiteSpace(Likes)
        || !string.IsNullOrWhiteSpace(DislikesTriggers);
}

public sealed class HubGuardian
{
    [JsonPropertyName("user_id")] public string UserId { get; set; } = "";
    [JsonPropertyName("relation")] public string? Relation { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
}
