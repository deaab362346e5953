using System.Text.Json.Serialization;

namespace ZalvoVo.Desktop.Models;

public sealed class HubLocation
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("brand_id")] public string? BrandId { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    /// <summary>The stored display name; a row read without it shows its name, else its street.</summary>
    [JsonPropertyName("display_name")]
    public string? DisplayName
    {
        // With no name, number "12" and street "Mill Road" this gives "12 Mill Road"; with neither
        // street part it gives an empty string.
        get => _displayName ?? (string.IsNullOrWhiteSpace(Name) ? $"{StreetNumber} {StreetName}".Trim() : Name.Trim());
        set => _displayName = value;
    }
    private string? _displayName;
    [JsonPropertyName("street_number")] public string? StreetNumber { get; set; }
    [JsonPropertyName("street_name")] public string? StreetName { get; set; }
    [JsonPropertyName("active")] public bool Active { get; set; } = true;
}
