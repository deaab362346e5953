using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.People.List;

/// <summary>
/// GET /api/people (plus the separately-loaded brand and location lists the People
/// browser joins client-side). Person and Brand come from the shared Models; Location is
/// defined below with the only fields the list renders. Deserialised by
/// <c>PeopleListState.RefreshPeopleAsync</c> via <c>HubApi.GetJsonAsync&lt;PeopleListResponse&gt;</c>.
/// </summary>
public sealed class PeopleListResponse
{
    // Not `?` - the server omits or null-ships the key on an empty site, and an
    // unmaterialised list then throws later instead of reading as "no people".
    private List<HubPerson> _people = new();
    [JsonPropertyName("people")] public List<HubPerson> People { get => _people; set => _people = value ?? new(); }
}

/// <summary>
/// GET /api/people/brands. <c>HubBrand</c> already carries the optional
/// <c>company_id</c> the company filter joins on, so no mapping wrapper is needed.
/// </summary>
public sealed class PeopleListBrandsResponse
{
    [JsonPropertyName("brands")] public List<HubBrand> Brands { get; set; } = new();
}

/// <summary>GET /api/people/locations.</summary>
public sealed class PeopleListLocationsResponse
{
    [JsonPropertyName("locations")] public List<PeopleListLocation> Locations { get; set; } = new();
}

/// <summary> One site under a brand. Only id, brand and a name are rendered. </summary>
public sealed class PeopleListLocation
{
    /// <summary>
    /// Defaults to "" so an id missing from the payload is never null.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("brand_id")] public string? BrandId { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }

    /// <summary>
    /// Raw Postgres value: a house number that is text, absent, or a bare integer, depending
    /// on the row. Read as a property so a numeric value does not fail the whole row.
    /// </summary>
    [JsonPropertyName("street_number")] public JsonElement? StreetNumberRaw { get; set; }

    /// <summary>
    /// A string comes back as is, and a number as its raw JSON text, so 12 reads "12". Null, a
    /// missing key or any other kind reads null. The serialiser ignores it because it is only
    /// derived from StreetNumberRaw.
    /// </summary>
    [JsonIgnore]
    public string? StreetNumber => StreetNumberRaw is { } v ? v.ValueKind switch
    {
        JsonValueKind.String => v.GetString(),
        JsonValueKind.Number => v.GetRawText(),
        _ => null,
    } : null;

    [JsonPropertyName("street_name")] public string? StreetName { get; set; }
    [JsonPropertyName("active")] public bool? Active { get; set; }

    /// <summary>
    /// A non-blank Name always wins. Otherwise number and street are joined and trimmed: number 12
    /// with no street gives "12", and neither gives "".
    /// </summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Name)
        ? $"{StreetNumber} {StreetName}".Trim()
        : Name.Trim();
}

/// <summary>One row of v_people_directory_all: the columns that drive the totals table.</summary>
public sealed class PeopleListPreviewRow
{
    [JsonPropertyName("user_id")] public string UserId { get; set; } = "";
}

/// <summary>
/// What the People browser genuinely needs before it can fill up - the people, and the brand
/// and location lists the brand and site dropdowns are built from.
/// </summary>
public sealed class PeopleListSnapshot
{
    [JsonPropertyName("people")] public List<HubPerson> People { get; set; } = new();
    [JsonPropertyName("brands")] public List<HubBrand> Brands { get; set; } = new();
    [JsonPropertyName("locations")] public List<PeopleListLocation> Locations { get; set; } = new();
}
