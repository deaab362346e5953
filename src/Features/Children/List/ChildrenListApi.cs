using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ZalvoVo.Desktop.Core.Brokers;
using ZalvoVo.Desktop.Core.Http;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.Children.List
{
    /// <summary>
    /// The backend calls the children list page makes: three list reads and
    /// one delete. Every method returns a discriminated <see cref="ApiResult{T}"/>.
    /// </summary>
    public static class ChildrenListApi
    {
        // ── cache keys ──
        public const string ChildrenCacheKey = "children-list.children";
        public const string BrandsCacheKey = "children-list.brands";
        public const string LocationsCacheKey = "children-list.locations";

        /// <summary>Read all children (<c>children.list</c>). The
        /// <see cref="ChildrenListResponse"/> envelope is unwrapped to the bare
        /// <c>List&lt;HubChild&gt;</c>; a missing list becomes an empty one.</summary>
        public static async Task<ApiResult<List<HubChild>>> Children()
        {
            var r = await Core.Svc.People.CallAsync<ChildrenListResponse>("children.list");
            // A response without the "children" key leaves the property null. Callers therefore
            // get an empty list, never null, on success.
            return r.Map(w => w.Children ?? new List<HubChild>());
        }

        /// <summary>Brands lookup list (<c>brands.list</c>), unwrapped to the bare list.</summary>
        public static async Task<ApiResult<List<HubBrand>>> Brands()
        {
            var r = await Core.Svc.People.CallAsync<BrandsListResponse>("brands.list");
            return r.Map(w => w.Brands ?? new List<HubBrand>());
        }

        /// <summary>Locations lookup list (<c>locations.list</c>), unwrapped to the bare list.</summary>
        public static async Task<ApiResult<List<HubLocation>>> Locations()
        {
            var r = await Core.Svc.People.CallAsync<LocationsListResponse>("locations.list");
            // Error results pass through Map unchanged, so the fallback to an empty list only
            // applies to a successful call.
            return r.Map(w => w.Locations ?? new List<HubLocation>());
        }

        /// <summary>Delete a child (<c>children.delete</c>). Returns the standard
        /// { ok } envelope.</summary>
        public static Task<ApiResult<OkResponse>> Delete(string childId)
            => Core.Svc.People.CallAsync<OkResponse>("children.delete", new { childId });
    }

    /// <summary>
    /// <c>children.list</c> response envelope (wire key <c>children</c>).
    /// </summary>
    public sealed class ChildrenListResponse
    {
        /// <summary>
        /// The explicit wire name makes the lowercase key match regardless of the serializer's
        /// naming policy. The same applies to the other envelopes.
        /// </summary>
        [JsonPropertyName("children")]
        public List<HubChild>? Children { get; set; }
    }

    /// <summary><c>brands.list</c> response envelope (wire key <c>brands</c>).</summary>
    public sealed class BrandsListResponse
    {
        [JsonPropertyName("brands")]
        public List<HubBrand>? Brands { get; set; }
    }

    /// <summary><c>locations.list</c> response envelope (wire key <c>locations</c>).</summary>
    public sealed class LocationsListResponse
    {
        [JsonPropertyName("locations")]
        public List<HubLocation>? Locations { get; set; }
    }

    /// <summary>Pure <see cref="ApiResult{TIn}"/> → <see cref="ApiResult{TOut}"/>
    /// transform. It maps the value of an Ok result and passes an Error result
    /// through unchanged.</summary>
    public static class ChildrenListResult
    {
        /// <summary>
        /// Error is rebuilt field by field because ApiResult&lt;TIn&gt;.Error and
        /// ApiResult&lt;TOut&gt;.Error are distinct types. Any other subtype throws, so Ok and
        /// Error must stay the only cases.
        /// </summary>
        public static ApiResult<TOut> Map<TIn, TOut>(this ApiResult<TIn> r, System.Func<TIn, TOut> f) => r switch
        {
            ApiResult<TIn>.Ok o => new ApiResult<TOut>.Ok(f(o.Value)),
            ApiResult<TIn>.Error e => new ApiResult<TOut>.Error(e.Message, e.Status, e.Offline),
            _ => throw new System.InvalidOperationException(),
        };
    }
}
