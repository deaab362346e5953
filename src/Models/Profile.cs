/*
 * Maps the signed-in person's profile from the me reply. Only user_id has a non-null default, the
 * empty string, so any other key that is missing leaves its field null.
 */
using System.Text.Json.Serialization;

namespace ZalvoVo.Desktop.Models;

/// <summary>The signed-in person's profile row, as <c>me</c> returns it.</summary>
public sealed class Profile
{
    [JsonPropertyName("user_id")] public string UserId { get; set; } = "";
    [JsonPropertyName("email")] public string? Email { get; set; }
    /// <summary>
    /// Unlike HubPerson.Name, DisplayName has no fallback to FullName; code that shows a name has
    /// to pick between the two.
    /// </summary>
    [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
    [JsonPropertyName("full_name")] public string? FullName { get; set; }
    [JsonPropertyName("initials")] public string? Initials { get; set; }
    [JsonPropertyName("brand_id")] public string? BrandId { get; set; }
    [JsonPropertyName("location_id")] public string? LocationId { get; set; }
    [JsonPropertyName("job_title")] public string? JobTitle { get; set; }
    [JsonPropertyName("phone_number")] public string? PhoneNumber { get; set; }
    [JsonPropertyName("parent_2fa_method")] public string? Parent2faMethod { get; set; }
    /// <summary>
    /// Nullable, so a missing mfa_required stays distinct from an explicit false.
    /// </summary>
    [JsonPropertyName("mfa_required")] public bool? MfaRequired { get; set; }
    [JsonPropertyName("avatar_url")] public string? AvatarUrl { get; set; }
}
