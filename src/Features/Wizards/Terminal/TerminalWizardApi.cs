using System.Text.Json.Serialization;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Features.Children.List;
using ZalvoVo.Desktop.Models;
using TerminalWire = ZalvoVo.Desktop.Features.Admin.Terminals.TerminalWire;

namespace ZalvoVo.Desktop.Features.Wizards.Terminal;

/// <summary>The add-terminal wizard's calls, all on the people broker.</summary>
internal static class TerminalWizardApi
{
    public static async Task<ApiResult<List<HubBrand>>> BrandsAsync() =>
        Map(await Svc.People.CallAsync<BrandsListResponse>("brands.list"), r => r.Brands ?? []);

    public static async Task<ApiResult<List<HubLocation>>> LocationsAsync(string brandId) =>
        Map(await Svc.People.CallAsync<LocationsListResponse>("locations.list", new { brandId }), r => r.Locations ?? []);

    /// <summary>locations.create: a site of the brand at the street (the number may be absent).</summary>
    public static Task<ApiResult<LocationCreateResponse>> CreateLocationAsync(string brandId, string? number, string street) =>
        Svc.People.CallAsync<LocationCreateResponse>("locations.create", new { brandId, street, number });

    /// <summary>terminals.create: the terminal record and the account its email signs in with.</summary>
    public static Task<ApiResult<TerminalCreateResponse>> CreateTerminalAsync(string name, string brandId, string? locationId, string email, string type) =>
        Svc.People.CallAsync<TerminalCreateResponse>("terminals.create", new { name, brandId, locationId, email, type });

    private static ApiResult<TOut> Map<TIn, TOut>(ApiResult<TIn> r, Func<TIn, TOut> f) => r switch
    {
        ApiResult<TIn>.Ok ok => new ApiResult<TOut>.Ok(f(ok.Value)),
        ApiResult<TIn>.Error e => new ApiResult<TOut>.Error(e.Message, e.Status, e.Offline),
        _ => throw new InvalidOperationException(),
    };
}

/// <summary>locations.create → <c>{ok, location}</c>.</summary>
internal sealed class LocationCreateResponse
{
    [JsonPropertyName("location")] public HubLocation? Location { get; set; }
}

/// <summary>terminals.create → <c>{ok, terminal}</c> or <c>{ok:false, error}</c>.</summary>
internal sealed class TerminalCreateResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("terminal")] public TerminalWire? Terminal { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
}
