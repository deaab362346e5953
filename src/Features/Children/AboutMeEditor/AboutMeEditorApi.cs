using System.Text.Json.Serialization;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.Children.AboutMeEditor;

/// <summary>
/// The About-me editor's server surface: (1) child details, (2) placement:
/// list children/locations/brands, and (3) cross-brand care-flag READS.
/// </summary>
public static class AboutMeEditorApi
{
    /// <summary>Every live (active + inactive) child across all brands.</summary>
    public static async Task<ApiResult<List<HubChild>>> Children(CancellationToken ct = default) =>
        Map(await Core.Svc.People.CallAsync<AboutMeChildrenResponse>("children.list", null, ct),
            r => r.Children ?? []);

    /// <summary>Every location in the caller's scope (HQ: all). No re-sort here.</summary>
    public static async Task<ApiResult<List<HubLocation>>> Locations(CancellationToken ct = default) =>
        Map(await Core.Svc.People.CallAsync<AboutMeLocationsResponse>("locations.list", null, ct),
            r => r.Locations ?? []);

    /// <summary>Every brand in the caller's scope (HQ: all) — the directory's BRAND half.</summary>
    public static async Task<ApiResult<List<HubBrand>>> Brands(CancellationToken ct = default) =>
        Map(await Core.Svc.People.CallAsync<AboutMeBrandsResponse>("brands.list", null, ct),
            r => r.Brands ?? []);

    /// <summary>One child's details.</summary>
    public static async Task<ApiResult<HubChild>> Detail(string childId, CancellationToken ct = default)
    {
        switch (await Core.Svc.Manage.CallAsync<AboutMeChildResponse>("children.detail", new { childId }, ct))
        {
            // A successful reply with no child becomes a localized error rather than a null
            // success.
            case ApiResult<AboutMeChildResponse>.Ok { Value.Child: { } c }: return new ApiResult<HubChild>.Ok(c);
            case ApiResult<AboutMeChildResponse>.Ok: return new ApiResult<HubChild>.Error(Loc.T("about-me-editor.error.no_child"));
            case ApiResult<AboutMeChildResponse>.Error e: return new ApiResult<HubChild>.Error(e.Message, e.Status, e.Offline);
        }
        // Reached only if the result is neither Ok nor Error.
        throw new InvalidOperationException();
    }

    /// <summary>
    /// Sends only the changed fields; the reply is the saved row.
    /// </summary>
    public static async Task<ApiResult<HubChild>> Save(AboutMeUpdate update, CancellationToken ct = default) =>
        Map(await Core.Svc.Manage.CallAsync<AboutMeChildResponse>("children.update", update, ct), r => r.Child);

    /// <summary>
    /// The cross-brand index read for the given children, chunked. Returns
    /// child→has-anything-recorded. A FAILED read returns NULL — the index
    /// simply shows nothing for those rows, never a false "Needs details".
    /// </summary>
    public static async Task<Dictionary<string, bool>?> CareFlags(
        IReadOnlyCollection<string> childIds, CancellationToken ct = default)
    {
        // Only ids the server returned get an entry. Ids dropped by IsSafeId or not sent back are
        // absent from the map, not false.
        var flags = new Dictionary<string, bool>();
        try
        {
            // Bad ids are dropped and duplicates removed before chunking, so each query string
            // stays bounded. For example, 130 ids give three requests of 60, 60 and 10.
            foreach (var chunk in childIds.Where(IsSafeId).Distinct().Chunk(60))
            {
                // The id list is joined straight into the query string, which is why only
                // IsSafeId-approved ids reach it.
                var r = await Core.Svc.Api.GetAsync<List<AboutMeCareRow>>(
                    "children?select=id,allergies,diagnosis,medication,likes,dislikes_triggers" +
                    "&id=in.(" + string.Join(',', chunk) + ")", ct);
                // One failed chunk discards the flags already gathered from earlier chunks. The
                // whole read is all-or-nothing.
                if (r is not ApiResult<List<AboutMeCareRow>>.Ok o)
                {
                    Core.Log.Warn("about-me-editor: care flags read failed: " + r.ErrorMessage);
                    return null;
                }
                foreach (var row in o.Value) flags[row.Id] = row.HasAnything;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Core.Log.Warn("about-me-editor: care flags read failed: " + ex.Message);
            return null;
        }
        return flags;
    }

    /// <summary>UUID-shaped only — kept here so the chunk → <c>in.(…)</c> interpolation
    /// above stays injection-safe.</summary>
    private static bool IsSafeId(string id) =>
        id.Length is > 0 and <= 64 && id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');

    /// <summary>
    /// Status and the offline flag carry through, so callers can still tell an offline failure from
    /// a server error. Any other result type throws.
    /// </summary>
    private static ApiResult<TOut> Map<TIn, TOut>(ApiResult<TIn> r, Func<TIn, TOut> f) => r switch
    {
        ApiResult<TIn>.Ok ok => new ApiResult<TOut>.Ok(f(ok.Value)),
        ApiResult<TIn>.Error e => new ApiResult<TOut>.Error(e.Message, e.Status, e.Offline),
        _ => throw new InvalidOperationException(),
    };
}

/// <summary>The reply shapes.</summary>
public sealed record AboutMeChildrenResponse(
    [property: JsonPropertyName("children")] List<HubChild>? Children);

public sealed record AboutMeLocationsResponse(
    [property: JsonPropertyName("locations")] List<HubLocation>? Locations);

public sealed record AboutMeBrandsResponse([property: JsonPropertyName("brands")] List<HubBrand>? Brands);

/// <summary>
/// Child is nullable. Detail turns a missing child into an error, while Save passes it through Map
/// as it is.
/// </summary>
public sealed record AboutMeChildResponse([property: JsonPropertyName("child")] HubChild? Child);

/// <summary>The cross-brand care-flag read's row shape.</summary>
public sealed record AboutMeCareRow(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("allergies")] string? Allergies,
    [property: JsonPropertyName("diagnosis")] string? Diagnosis,
    [property: JsonPropertyName("medication")] string? Medication,
    [property: JsonPropertyName("likes")] string? Likes,
    [property: JsonPropertyName("dislikes_triggers")] string? DislikesTriggers)
{
    /// <summary>Any of the three (allergies OR diagnosis OR medication) is filled in.</summary>
    public bool HasAnything =>
        !string.IsNullOrWhiteSpace(Allergies) || !string.IsNullOrWhiteSpace(Diagnosis) ||
        !string.IsNullOrWhiteSpace(Medication);
}
