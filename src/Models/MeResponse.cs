/*
 * Maps the me reply into typed objects. Profile, brand and location are nested objects that stay
 * null when absent, roles falls back to an empty list, and a missing totp_enrolled reads as false.
 * Capabilities carries no JSON names, so it binds by its property names.
 */
using System.Text.Json.Serialization;

namespace ZalvoVo.Desktop.Models;

/// <summary>The people broker's <c>me</c> reply.</summary>
public sealed class MeResponse
{
    [JsonPropertyName("profile")] public Profile? Profile { get; set; }
    [JsonPropertyName("brand")] public HubBrand? Brand { get; set; }
    [JsonPropertyName("location")] public HubLocation? Location { get; set; }
    [JsonPropertyName("roles")] public List<string> Roles { get; set; } = new();
    [JsonPropertyName("totp_enrolled")] public bool TotpEnrolled { get; set; }
}

/// <summary>Server-computed capability flags (<c>me.capabilities</c>).</summary>
public sealed class Capabilities
{
    /// <summary>
    /// A single shared instance with every flag false and no permissions. Its setters are public,
    /// so a change made through one holder shows through all of them.
    /// </summary>
    public static Capabilities None { get; } = new();

    public bool IsAdmin { get; set; }
    public bool CanManageChildren { get; set; }
    public bool CanManagePeople { get; set; }
    public bool CanManageAboutMe { get; set; }
    public List<string> Permissions { get; set; } = new();
}
