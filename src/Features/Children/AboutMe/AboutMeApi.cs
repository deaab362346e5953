using System.Text.Json.Serialization;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using static ZalvoVo.Desktop.Core.Svc;

namespace ZalvoVo.Desktop.Features.Children.AboutMe;

/// The reads the Children screen's About-Me view needs: one child, the reachable
/// children, and location labels.
internal static class AboutMeApi
{
    internal const string Columns = "id,brand_id,location_id,display_name,first_name,last_name,photo_url,consent_photos,schedule,status,birth_day,birth_month,allergies,medication,diagnosis,likes,dislikes_triggers,emergency_contact_name,emergency_contact_phone";

    /// <summary>
    /// Together these cap a full read at 500 × 200 = 100,000 rows.
    /// </summary>
    private const int PageSize = 500;
    private const int MaxPages = 200;

    /// Non-admins holding the About-Me manager capability read a child through the
    /// brokered children.detail action.
    private static bool UseBroker
        => !Core.Svc.Auth.IsAdmin && Core.Svc.Auth.Can("canManageAboutMe");

    // Non-admin staff narrow the plain REST reads to their own brand.
    private static bool NarrowToOwnBrand
        => !Core.Svc.Auth.IsAdmin && Core.Svc.Auth.IsStaffish;

    /// The user's brand: the profile's brand id first, else the signed-in brand's id.
    private static string? OwnBrand
        => Core.Svc.Auth.Profile?.BrandId
            ?? Core.Svc.Auth.Brand?.Id;

    /// One child's card row. A blank id, a miss, or a child outside the user's
    /// brand is the shared "not found" error; a staffer without a resolvable brand
    /// gets the "no brand" error.
    public static async Task<ApiResult<AboutMeChildRow>> Child(string childId,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(childId))
            return new ApiResult<AboutMeChildRow>.Error(Loc.T("about-me.not_found"), 404);
        // This path adds no brand filter of its own. An Ok envelope with no child is reported as
        // not found, like a REST miss.
        if (UseBroker)
        {
            var r = await Manage.CallAsync<AboutMeDetailEnvelope>("children.detail", new { childId }, ct);
            return r switch
            {
                ApiResult<AboutMeDetailEnvelope>.Ok { Value: { Child: { } row } } =>
                    new ApiResult<AboutMeChildRow>.Ok(row),
                ApiResult<AboutMeDetailEnvelope>.Ok =>
                    new ApiResult<AboutMeChildRow>.Error(Loc.T("about-me.not_found"), 404),
                ApiResult<AboutMeDetailEnvelope>.Error e => new ApiResult<AboutMeChildRow>.Error(e.Message, e.Status, e.Offline),
                _ => throw new InvalidOperationException(),
            };
        }

        // The id is escaped so characters such as '&' can't add query parameters.
        var q = $"children?select={Columns}&id=eq.{Esc(childId)}";
        if (NarrowToOwnBrand)
        {
            var brand = OwnBrand;
            if (brand is not { Length: > 0 })
                return new ApiResult<AboutMeChildRow>.Error(Loc.T("about-me.no_brand"), 404);
            q += $"&brand_id=eq.{Esc(brand)}";
        }
        var rows = await Api.GetAsync<List<AboutMeChildRow>>(q, ct);
        return rows switch
        {
            ApiResult<List<AboutMeChildRow>>.Ok { Value: { Count: > 0 } list } =>
                new ApiResult<AboutMeChildRow>.Ok(list[0]),
            ApiResult<List<AboutMeChildRow>>.Ok =>
                new ApiResult<AboutMeChildRow>.Error(Loc.T("about-me.not_found"), 404),
            ApiResult<List<AboutMeChildRow>>.Error e => new ApiResult<AboutMeChildRow>.Error(e.Message, e.Status, e.Offline),
            _ => throw new InvalidOperationException(),
        };
    }

    /// Every active child this account can open, ordered by display name then id.
    /// Empty when the user must be narrowed to a brand that doesn't resolve.
    public static Task<ApiResult<List<AboutMeChildRow>>> Reachable(CancellationToken ct = default)
    {
        var filter = ReachableFilter();
        // An unresolved brand yields an empty list, not an error.
        if (filter is null)
            return Task.FromResult<ApiResult<List<AboutMeChildRow>>>(new ApiResult<List<AboutMeChildRow>>.Ok([]));
        // Ties on display name are broken by id, so offset paging sees a stable order and doesn't
        // repeat or skip rows.
        return AllPages<AboutMeChildRow>($"children?select={Columns}&status=eq.active{filter}&order=display_name.asc,id.asc", ct);
    }

    // The brand filter for the reachable reads: "" when unnarrowed, the own-brand
    // filter when narrowed, null when the own brand doesn't resolve.
    private static string? ReachableFilter()
    {
        // "" appends no brand filter at all.
        if (!NarrowToOwnBrand) return "";
        var brand = OwnBrand;
        return brand is { Length: > 0 } b ? $"&brand_id=eq.{Esc(b)}" : null;
    }

    /// Just the ids (and photo consent) of the same active reachable set.
    public static Task<ApiResult<List<AboutMeIdRow>>> ReachableIds(CancellationToken ct = default)
    {
        var filter = ReachableFilter();
        if (filter is null)
            return Task.FromResult<ApiResult<List<AboutMeIdRow>>>(new ApiResult<List<AboutMeIdRow>>.Ok([]));
        return AllPages<AboutMeIdRow>("children?select=id,consent_photos&status=eq.active" + filter + "&order=id.asc", ct);
    }

    /// <summary>
    /// The loop stops at the first empty page, not at a short one, and the offset moves by the rows
    /// actually received. So a server that caps pages below PageSize is still read in full.
    /// Example: 1,200 rows arrive as pages of 500, 500 and 200, then one empty request.
    /// </summary>
    private static async Task<ApiResult<List<T>>> AllPages<T>(string query, CancellationToken ct)
    {
        var all = new List<T>();
        var offset = 0;
        for (var pages = 0; pages < MaxPages; pages++)
        {
            var page = await Api.GetAsync<List<T>>($"{query}&limit={PageSize}&offset={offset}", ct);
            // An error on any page discards the rows already gathered.
            if (page is ApiResult<List<T>>.Error) return page;
            var chunk = page.ValueOrDefault ?? [];
            if (chunk.Count == 0) return new ApiResult<List<T>>.Ok(all);
            all.AddRange(chunk);
            offset += chunk.Count;
        }
        // Running out of pages is reported as a load failure rather than returning a cut-off list.
        return new ApiResult<List<T>>.Error(Loc.T("common.load_failed"), null, false);
    }

    /// The display label of one location, or null when it has none or can't be read.
    public static async Task<string?> PlaceName(string? locationId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(locationId)) return null;
        var rows = await Api.GetAsync<List<AboutMePlace>>(
            $"locations?select=id,name,street_number,street_name&id=eq.{Esc(locationId)}", ct);
        // A failed read and a missing row both yield null.
        return rows.ValueOrDefault?.FirstOrDefault()?.Label;
    }

    /// Batch form: ONE round-trip for a whole set of locations, keyed by id.
    public static async Task<Dictionary<string, string>> PlaceNames(
        IEnumerable<string> ids, CancellationToken ct = default)
    {
        // Blank and repeated ids are dropped, and an empty set makes no request.
        var wanted = ids.Where(i => !string.IsNullOrWhiteSpace(i)).Distinct().ToList();
        if (wanted.Count == 0) return new Dictionary<string, string>();
        var rows = await Api.GetAsync<List<AboutMePlace>>(
            $"locations?select=id,name,street_number,street_name&id=in.({string.Join(',', wanted.Select(Esc))})", ct);
        // Unlabelled locations are left out, and a failed read gives an empty map, so callers must
        // handle missing keys.
        return (rows.ValueOrDefault ?? []).Where(p => p.Label is not null)
            .ToDictionary(p => p.Id, p => p.Label!);
    }

    /// <summary>
    /// Uri.EscapeDataString leaves only letters, digits and -_.~ unescaped, so a comma inside an id
    /// can't split the in.(...) list.
    /// </summary>
    private static string Esc(string s) => Uri.EscapeDataString(s);
}

/// The reachable-ids page's decode shape.
internal sealed class AboutMeIdRow
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("consent_photos")] public bool? ConsentPhotos { get; set; }
}
