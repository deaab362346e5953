using System.Linq;
using System.Text.Json.Serialization;
using ZalvoVo.Desktop.Core.Http;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.Features.Children.List;

namespace ZalvoVo.Desktop.Features.Wizards.Parent;

/// <summary>
/// The admin Send a Setup Link wizard's endpoints. <c>parents.create</c>
/// creates the account and returns its setup code and SMS status.
/// </summary>
public static class ParentWizardApi
{
    /// <summary>Search result cap.</summary>
    public const int SearchLimit = 25;

    /// <summary>Nurseries for the source picker, sorted by name.</summary>
    public static async Task<ApiResult<List<HubBrand>>> Brands(CancellationToken ct = default)
    {
        // brands.list takes no arguments, and a missing Brands list becomes an empty list rather
        // than null.
        var result = await Core.Svc.People.CallAsync<BrandsListResponse>("brands.list", null, ct);
        // Only Ok and Error are expected; any other result throws. Names are sorted ignoring case
        // under the current culture.
        return result switch
        {
            ApiResult<BrandsListResponse>.Ok ok => new ApiResult<List<HubBrand>>.Ok(
                (ok.Value.Brands ?? new List<HubBrand>())
                    .OrderBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList()),
            ApiResult<BrandsListResponse>.Error error => new ApiResult<List<HubBrand>>.Error(error.Message, error.Status, error.Offline),
            _ => throw new InvalidOperationException(),
        };
    }

    /// <summary>
    /// Cross-nursery child search by name. A blank query is sent as null;
    /// any other query is trimmed before it is sent.
    /// </summary>
    public static async Task<ApiResult<List<HubChild>>> SearchChildren(string? query, CancellationToken ct = default)
    {
        // A query of only whitespace, such as "  ", counts as blank and is sent as null.
        var q = string.IsNullOrWhiteSpace(query) ? null : query.Trim();
        var result = await Core.Svc.People.CallAsync<ChildrenListResponse>("children.search", new { query = q }, ct);
        // A missing Children list becomes an empty list; errors keep their message, status and
        // offline flag.
        return result switch
        {
            ApiResult<ChildrenListResponse>.Ok ok => new ApiResult<List<HubChild>>.Ok(ok.Value.Children ?? new List<HubChild>()),
            ApiResult<ChildrenListResponse>.Error error => new ApiResult<List<HubChild>>.Error(error.Message, error.Status, error.Offline),
            _ => throw new InvalidOperationException(),
        };
    }

    /// <summary>
    /// Creates the parent. The child ids go across only when some are linked.
    /// </summary>
    public static Task<ApiResult<ParentCreated>> CreateParent(string name, string email, string? phone, string? brandId, IReadOnlyList<string> childIds)
        => Core.Svc.People.CallAsync<ParentCreated>("parents.create", new
        {
            name,
            email,
            phone,
            brandId,
            childIds = childIds.Count > 0 ? childIds : null,
        });
}

/// <summary>
/// parents.create response: the created account, the one-time setup
/// code, and whether the SMS went out.
/// </summary>
public sealed class ParentCreated
{
    /// <summary>
    /// Ok reads false when the response omits it.
    /// </summary>
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    /// <summary>
    /// UserId and SetupCode are empty strings when the response omits those fields.
    /// </summary>
    [JsonPropertyName("userId")]
    public string UserId { get; set; } = "";

    [JsonPropertyName("smsSent")]
    public bool SmsSent { get; set; }

    [JsonPropertyName("setupCode")]
    public string SetupCode { get; set; } = "";

    [JsonPropertyName("smsError")]
    public string? SmsError { get; set; }
}
