/*
 * Holds one person row from the people broker's reply, mapped from snake_case JSON keys through
 * System.Text.Json attributes. Apart from UserId (empty string) and Roles (empty list), a key left
 * out of the reply leaves its property null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvoVo.Desktop.Models;

/// <summary>One person as the people broker lists them.</summary>
public sealed class HubPerson
{
    /// <summary>
    /// Reads as an empty string, not null, when the reply leaves out user_id.
    /// </summary>
    [JsonPropertyName("user_id")] public string UserId { get; set; } = "";
    [JsonPropertyName("roles")] public List<string> Roles { get; set; } = new();
    [JsonPropertyName("email")] public string? Email { get; set; }
    /// <summary>The name to show: the reply's <c>name</c>, else the full name.</summary>
    [JsonPropertyName("name")] public string? Name { get => _name ?? FullName; set => _name = value; }
    /// <summary>
    /// Holds only what the name key set. While it is null, Name reads FullName instead, and setting
    /// Name to null brings that fallback back. The serializer also writes Name through the getter,
    /// so a missing name goes out as the full name.
    /// </summary>
    private string? _name;
    [JsonPropertyName("full_name")] public string? FullName { get; set; }
    [JsonPropertyName("brand_id")] public string? BrandId { get; set; }
    [JsonPropertyName("location_id")] public string? LocationId { get; set; }
    [JsonPropertyName("job_title")] public string? JobTitle { get; set; }
    [JsonPropertyName("phone_number")] public string? PhoneNumber { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    /// <summary>
    /// The deserializer expects ISO 8601 text here; any other form makes it throw JsonException.
    /// </summary>
    [JsonPropertyName("created_at")] public DateTimeOffset? CreatedAt { get; set; }
    [JsonPropertyName("mfa_required")] public bool? MfaRequired { get; set; }
    [JsonPropertyName("has_completed_setup")] public bool? HasCompletedSetup { get; set; }
    [JsonPropertyName("parent_2fa_method")] public string? Parent2faMethod { get; set; }
    [JsonPropertyName("avatar_url")] public string? AvatarUrl { get; set; }
    /// <summary>
    /// Kept as a raw JsonElement, so its shape is not checked when the reply is read; the reader of
    /// the value has to interpret it.
    /// </summary>
    [JsonPropertyName("schedule")] public JsonElement? Schedule { get; set; }
    [JsonPropertyName("nfc_uid")] public string? NfcUid { get; set; }
    [JsonPropertyName("facial_enrolled")] public bool? FacialEnrolled { get; set; }
    [JsonPropertyName("badge_code")] public string? BadgeCode { get; set; }
}
