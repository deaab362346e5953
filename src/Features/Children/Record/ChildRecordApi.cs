/*
 * Loads and saves a child's record for the record screen, picking one of two read paths. Users
 * allowed "canManageAboutMe" read through the Manage "children.detail" call, with guardians filled
 * in afterwards when the reply lacks them. Everyone else queries the children table directly with
 * a fixed column list, and staff are then held to their own brand. Either path's failure is folded
 * into a ChildLoad with a LoadFailure kind. The place and guardian-candidate loaders each fire two
 * requests at once and merge the replies, while update and photo calls pass straight through to
 * Manage.
 */
using System.Collections.Concurrent;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.Children.Record;

internal static class ChildRecordApi
{
    /// <summary>
    /// Columns requested by the direct table query only; the Manage path returns whatever
    /// "children.detail" sends.
    /// </summary>
    private const string DirectColumns =
        "id,brand_id,location_id,name_mode,first_name,middle_name,last_name,first_initials,middle_initials,"
        + "last_initials,double_name,display_name,schedule,status,photo_url,consent_photos,created_at,"
        + "birth_day,birth_month,allergies,diagnosis,medication,likes,dislikes_triggers,"
        + "emergency_contact_name,emergency_contact_phone";

    /// <summary>
    /// Child is set only when Failure is None; Message carries server text for Forbidden and Other,
    /// and is null for NotFound.
    /// </summary>
    public sealed record ChildLoad(HubChild? Child, LoadFailure Failure, string? Message);

    public enum LoadFailure
    {
        None = 0,
        NotFound = 1,
        Forbidden = 2,
        Other = 3,
    }

    public static async Task<ChildLoad> LoadChildAsync(string childId)
    {
        // Users with this permission never reach the direct table query below.
        if (Core.Svc.Auth.Can("canManageAboutMe"))
        {
            ApiResult<ChildDetailResponse> detail
                = await Manage.CallAsync<ChildDetailResponse>(
                    "children.detail", new { childId }
                );
            // An Ok reply whose Child is null falls to Failed with a null error, which yields
            // Other with the localized "common.load_failed" text.
            if (detail is ApiResult<ChildDetailResponse>.Ok detailOk && detailOk.Value.Child is not null)
            {
                HubChild detailChild = detailOk.Value.Child;
                // Guardians are fetched separately only when the detail reply left them null.
                if (detailChild.Guardians is null)
                    await FillGuardiansAsync(detailChild);
                return new ChildLoad(detailChild, LoadFailure.None, null);
            }
            return Failed(detail as ApiResult<ChildDetailResponse>.Error);
        }
        // The id is escaped into an equality filter and limit=1, so at most one row comes back.
        ApiResult<List<HubChild>> result = await Api.GetAsync<List<HubChild>>(
            $"children?select={DirectColumns}&id=eq.{Uri.EscapeDataString(childId)}&limit=1"
        );
        if (result is not ApiResult<List<HubChild>>.Ok ok)
        {
            return Failed(result as ApiResult<List<HubChild>>.Error);
        }
        HubChild? child = ok.Value.FirstOrDefault();
        // Staff here means anyone who is not a parent, an external user or an admin; only they get
        // the brand check.
        bool staff = !Core.Svc.Auth.IsParent && !Core.Svc.Auth.IsExternal && !Core.Svc.Auth.IsAdmin;
        // A staff user with no brand, a child with no brand, or brands differing other than by
        // letter case ("ab" and "AB" match) put the child out of scope.
        bool outOfScope = staff
            && child is not null
            && (string.IsNullOrEmpty(Core.Svc.Auth.Profile?.BrandId)
                || string.IsNullOrEmpty(child.BrandId)
                || !string.Equals(Core.Svc.Auth.Profile?.BrandId, child.BrandId, StringComparison.OrdinalIgnoreCase));
        // An empty result and an out-of-scope child both come back as NotFound, so the caller
        // cannot tell them apart.
        return child is null || outOfScope
            ? new ChildLoad(null, LoadFailure.NotFound, null)
            : new ChildLoad(child, LoadFailure.None, null);
    }

    /// <summary>
    /// Maps HTTP status to a failure kind: 403 becomes Forbidden with the server message, 404
    /// becomes NotFound, and anything else, including a null error, becomes Other with the server
    /// message or the localized fallback.
    /// </summary>
    private static ChildLoad Failed<T>(ApiResult<T>.Error? error)
    {
        return error?.Status switch
        {
            403 => new ChildLoad(null, LoadFailure.Forbidden, error!.Message),
            404 => new ChildLoad(null, LoadFailure.NotFound, null),
            _ => new ChildLoad(null, LoadFailure.Other, error?.Message ?? Loc.T("common.load_failed")),
        };
    }

    /// <summary>
    /// Looks the child up by Id in the full "children.list" reply and copies its guardians. A
    /// failed call leaves Guardians null, and a missing entry sets an empty list.
    /// </summary>
    private static async Task FillGuardiansAsync(HubChild child)
    {
        var list = await Core.Svc.People.CallAsync<ChildrenListResponse>("children.list", null);
        if (list is ApiResult<ChildrenListResponse>.Ok listed)
            child.Guardians = listed.Value.Children.FirstOrDefault(c => c.Id == child.Id)?.Guardians ?? new List<HubGuardian>();
    }

    /// <summary>Brands and their locations, fetched side by side.</summary>
    public static async Task<(List<HubBrand> Brands, List<HubLocation> Locations)> LoadPlacesAsync()
    {
        // Both requests are started before awaiting, so they run together. A side whose
        // ValueOrDefault is null becomes an empty list instead of failing the pair.
        var b = Api.GetAsync<List<HubBrand>>(
            "brands?select=id,name,slug,background_colour,logo_url&order=name"
        );
        var l = Api.GetAsync<List<HubLocation>>(
            "locations?select=id,brand_id,name,street_number,street_name,active&order=name"
        );
        await Task.WhenAll(b, l);
        return (b.Result.ValueOrDefault ?? new List<HubBrand>(), l.Result.ValueOrDefault ?? new List<HubLocation>());
    }

    /// <summary>Every adult eligible to be named a guardian: parents and external professionals.</summary>
    public static async Task<ApiResult<List<HubPerson>>> LoadGuardianCandidatesAsync()
    {
        var parents = Core.Svc.People.CallAsync<PeopleListResponse>("people.list", new { scope = "parent" });
        var external = Core.Svc.People.CallAsync<PeopleListResponse>("people.list", new { scope = "external" });
        await Task.WhenAll(parents, external);

        // Keyed by UserId, so a person returned by both scopes appears once, with the external
        // entry overwriting the parent one.
        var merged = new Dictionary<string, HubPerson>();
        string? firstError = null;
        int? firstStatus = null;
        foreach (ApiResult<PeopleListResponse> r in new[] { parents.Result, external.Result })
        {
            if (r is ApiResult<PeopleListResponse>.Ok ok)
            {
                foreach (HubPerson p in ok.Value.People)
                    merged[p.UserId] = p;
            }
            else if (r is ApiResult<PeopleListResponse>.Error err)
            {
                firstError = err.Message;
                firstStatus = err.Status;
            }
        }
        // An error is returned only when no person was merged from either scope. One failing scope
        // next to a successful one is dropped.
        if (merged.Count == 0 && firstError is not null)
            return new ApiResult<List<HubPerson>>.Error(firstError, firstStatus);
        // Sorted by Name, ignoring case under the current culture.
        return new ApiResult<List<HubPerson>>.Ok(merged.Values.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList());
    }

    /// <summary>
    /// The fields object is passed to "children.update" as given.
    /// </summary>
    public static Task<ApiResult<ChildUpdateResponse>> UpdateAsync(object fields)
        => Manage.CallAsync<ChildUpdateResponse>("children.update", fields);

    /// <summary>
    /// The image goes as base64 with its MIME type under "mime". Removal uses the same endpoint
    /// with a remove flag.
    /// </summary>
    public static Task<ApiResult<ChildPhotoResponse>> SetPhotoAsync(string childId, string base64, string mime)
        => Manage.CallAsync<ChildPhotoResponse>("children.photo", new { childId, base64, mime });

    /// <summary>
    /// Uses the same endpoint as SetPhotoAsync, with remove set instead of image data.
    /// </summary>
    public static Task<ApiResult<ChildPhotoResponse>> RemovePhotoAsync(string childId)
        => Manage.CallAsync<ChildPhotoResponse>("children.photo", new { childId, remove = true });
}

/// <summary>
/// LoadChildAsync reads only Child from this reply, not Ok.
/// </summary>
internal sealed class ChildDetailResponse
{
    public bool Ok { get; set; }
    public HubChild? Child { get; set; }
}

internal sealed class ChildUpdateResponse
{
    public bool Ok { get; set; }
    public HubChild? Child { get; set; }
}

internal sealed class ChildPhotoResponse
{
    public bool Ok { get; set; }
    public string? PhotoUrl { get; set; }
}

internal sealed class ChildrenListResponse
{
    public List<HubChild> Children { get; set; } = new();
}

internal sealed class PeopleListResponse
{
    public List<HubPerson> People { get; set; } = new();
}
