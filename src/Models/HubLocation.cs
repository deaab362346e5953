using System.Text.Json.Serialization;

namespace ZalvoVo.Desktop.Models;

public sealed class HubLocation
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("brand_id")] public string? BrandId { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
    [JsonPropertyName("street_number")] public string? StreetNumber { get; set; }
    [JsonPropertyName("street_name")] public string? StreetName { get; set; }
    [JsonPropertyName("active")] public bool Active { get; set; } = true;
}
