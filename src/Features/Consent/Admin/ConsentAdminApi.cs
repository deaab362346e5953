/*
 * Wraps the consent console's remote calls and the shapes they return. The form calls (list,
 * detail, close, create) go through Svc.Manage with anonymous objects whose property names become
 * the request fields. The calls for recipients (people, children, brands) go through Svc.People.
 * ConsentForm and ConsentCounts map snake_case JSON with attributes, while ConsentRecipient and
 * the response wrappers have none, so their JSON names follow the client's serializer settings. A
 * recipient's state comes from which of its timestamps are filled in.
 */
using System.Text.Json.Serialization;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Brokers;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.Consent.Admin;

/// <summary>The consent console's calls: forms and their answers on hub-manage, the people,
/// children and brands to send to on hub-people.</summary>
public static class ConsentAdminApi
{
    public static Task<ApiResult<ConsentListResponse>> ListAsync()
        => Svc.Manage.CallAsync<ConsentListResponse>("consent.list");

    public static Task<ApiResult<ConsentDetailResponse>> DetailAsync(string formId)
        => Svc.Manage.CallAsync<ConsentDetailResponse>("consent.detail", new { formId });

    public static Task<ApiResult<OkResponse>> CloseAsync(string formId)
        => Svc.Manage.CallAsync<OkResponse>("consent.close", new { formId });

    /// <summary>
    /// Each (UserId, ChildId) pair is sent as { userId, childId }, with childId null when the form
    /// goes to a person without a child; deadline and brandId go as given, null included.
    /// </summary>
    public static Task<ApiResult<ConsentCreatedResponse>> CreateAsync(string title, string body,
        List<(string UserId, string? ChildId)> recipients, string? deadline, bool requiresSignature, bool notify, string? brandId)
        => Svc.Manage.CallAsync<ConsentCreatedResponse>("consent.create", new
        {
            title,
            body,
            recipients = recipients.Select(r => new { userId = r.UserId, childId = r.ChildId }).ToList(),
            deadline,
            requiresSignature,
            notify,
            brandId,
        });

    public static Task<ApiResult<ConsentPeopleResponse>> PeopleAsync()
        => Svc.People.CallAsync<ConsentPeopleResponse>("people.list");

    public static Task<ApiResult<ConsentChildrenResponse>> ChildrenAsync()
        => Svc.People.CallAsync<ConsentChildrenResponse>("children.list");

    public static Task<ApiResult<ConsentBrandsResponse>> BrandsAsync()
        => Svc.People.CallAsync<ConsentBrandsResponse>("brands.list");
}

/// <summary>A sent form as <c>consent.list</c> gives it (snake_case).</summary>
public sealed class ConsentForm
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("body")] public string? Body { get; set; }
    [JsonPropertyName("deadline")] public string? Deadline { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }
    [JsonPropertyName("requires_signature")] public bool RequiresSignature { get; set; }
    [JsonPropertyName("brand_id")] public string? BrandId { get; set; }
    [JsonPropertyName("counts")] public ConsentCounts? Counts { get; set; }
    /// <summary>
    /// The match ignores case, and any other status, null included, counts as open.
    /// </summary>
    [JsonIgnore] public bool IsClosed => string.Equals(Status, "closed", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// With Total 10, Signed 4 and Declined 3, Waiting is 3; when answers add up to more than the
/// total, Waiting is held at 0.
/// </summary>
public sealed class ConsentCounts
{
    [JsonPropertyName("total")] public int Total { get; set; }
    [JsonPropertyName("signed")] public int Signed { get; set; }
    [JsonPropertyName("declined")] public int Declined { get; set; }
    /// <summary>Everyone not yet answered.</summary>
    [JsonIgnore] public int Waiting => Math.Max(0, Total - Signed - Declined);
}

/// <summary>The order is the sort order of the recipient list.</summary>
public enum ConsentState { Waiting, Signed, Declined }

public enum ConsentListFilter { All, Open, Closed }

public enum RecipientFilter { All, Waiting, Signed, Declined }

/// <summary>One person (and child) a form went to, and their answer.</summary>
public sealed class ConsentRecipient
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    public string? ChildId { get; set; }
    /// <summary>
    /// State only checks whether these strings are non-blank and never parses them as dates.
    /// </summary>
    public string? SignedAt { get; set; }
    public string? DeclinedAt { get; set; }
    public string? SignatureName { get; set; }
    public string? DeclineReason { get; set; }

    /// <summary>A signing time wins over a decline.</summary>
    [JsonIgnore]
    public ConsentState State => !string.IsNullOrWhiteSpace(SignedAt) ? ConsentState.Signed
        : !string.IsNullOrWhiteSpace(DeclinedAt) ? ConsentState.Declined : ConsentState.Waiting;
}

/// <summary>
/// A "forms" field missing from the JSON leaves an empty list, not null; the other wrappers below
/// do the same.
/// </summary>
public sealed class ConsentListResponse
{
    public List<ConsentForm> Forms { get; set; } = new();
}

public sealed class ConsentDetailResponse
{
    public ConsentForm? Form { get; set; }
    public List<ConsentRecipient> Recipients { get; set; } = new();
}

public sealed class ConsentCreatedResponse
{
    /// <summary>
    /// The create result is read from this flag together with the counts below.
    /// </summary>
    public bool Ok { get; set; }
    public ConsentForm? Form { get; set; }
    public int RecipientCount { get; set; }
    public int SmsCount { get; set; }
    /// <summary>
    /// One text line for each SMS that failed to send.
    /// </summary>
    public List<string> SmsErrorLines { get; set; } = new();
}

public sealed class ConsentPeopleResponse
{
    public List<HubPerson> People { get; set; } = new();
}

public sealed class ConsentChildrenResponse
{
    public List<HubChild> Children { get; set; } = new();
}

public sealed class ConsentBrandsResponse
{
    public List<HubBrand> Brands { get; set; } = new();
}
