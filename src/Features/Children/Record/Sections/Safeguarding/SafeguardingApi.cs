/*
 * Gives the JSON shapes of three safeguarding tables and the calls that read them for one child
 * and mark an incident as seen. Each read asks for a fixed column list, filters on the escaped
 * child id, sorts newest first and caps the count at Limit. AcknowledgeIncidentAsync writes the
 * parent's stamp only on a row that has none and turns the returned rows into a yes or an error.
 * SafeguardingNames builds a map from user id to name from people.list for the tiles.
 * SafeguardingImages loads an incident photo through RemoteImages.
 */
using System.Text.Json.Serialization;
using Avalonia.Media.Imaging;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Platform;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Safeguarding;

/// <summary>A mark on the body map: fractions of the figure's width and height.</summary>
public sealed record BodyPoint(double X, double Y);

/// <summary>A <c>child_incidents</c> row: an accident or incident report.</summary>
public sealed class IncidentRow
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    /// <summary>
    /// Nullable, so a row with no reference number still deserializes.
    /// </summary>
    [JsonPropertyName("ref")] public int? Ref { get; set; }
    /// <summary><c>accident</c> or <c>incident</c>.</summary>
    [JsonPropertyName("kind")] public string? Kind { get; set; }
    [JsonPropertyName("child_id")] public string? ChildId { get; set; }
    /// <summary>
    /// Each point gives positions as fractions of the figure, so a mark lands in the same spot at
    /// any drawn size.
    /// </summary>
    [JsonPropertyName("body_points")] public List<BodyPoint>? BodyPoints { get; set; }
    [JsonPropertyName("injury_types")] public List<string>? InjuryTypes { get; set; }
    [JsonPropertyName("first_aid")] public List<string>? FirstAid { get; set; }
    [JsonPropertyName("description")] public string? Description { get; set; }
    /// <summary>
    /// The reads sort incidents by this value, newest first.
    /// </summary>
    [JsonPropertyName("happened_at")] public DateTimeOffset? HappenedAt { get; set; }
    [JsonPropertyName("parent_informed_method")] public string? ParentInformedMethod { get; set; }
    [JsonPropertyName("parent_informed_at")] public DateTimeOffset? ParentInformedAt { get; set; }
    /// <summary>
    /// Null means the parent has not acknowledged it yet; AcknowledgeIncidentAsync only updates
    /// rows where this is still null.
    /// </summary>
    [JsonPropertyName("parent_ack_at")] public DateTimeOffset? ParentAckAt { get; set; }
    [JsonPropertyName("parent_ack_by")] public string? ParentAckBy { get; set; }
    [JsonPropertyName("staff_id")] public string? StaffId { get; set; }
    [JsonPropertyName("witness_id")] public string? WitnessId { get; set; }
    [JsonPropertyName("photo_url")] public string? PhotoUrl { get; set; }
}

/// <summary>A <c>child_medication</c> row: one dose given.</summary>
public sealed class MedicationRow
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("child_id")] public string? ChildId { get; set; }
    [JsonPropertyName("medication")] public string? Medication { get; set; }
    [JsonPropertyName("dose")] public string? Dose { get; set; }
    [JsonPropertyName("route")] public string? Route { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    [JsonPropertyName("given_at")] public DateTimeOffset? GivenAt { get; set; }
    [JsonPropertyName("given_by")] public string? GivenBy { get; set; }
    [JsonPropertyName("witness_id")] public string? WitnessId { get; set; }
    [JsonPropertyName("notes")] public string? Notes { get; set; }
}

/// <summary>A <c>child_personal_care</c> row: a nappy change, a toilet visit, a sleep.</summary>
public sealed class PersonalCareRow
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("child_id")] public string? ChildId { get; set; }
    [JsonPropertyName("care_type")] public string? CareType { get; set; }
    [JsonPropertyName("at")] public DateTimeOffset? At { get; set; }
    [JsonPropertyName("concern")] public string? Concern { get; set; }
    [JsonPropertyName("notes")] public string? Notes { get; set; }
    [JsonPropertyName("staff_id")] public string? StaffId { get; set; }
}

/// <summary>The safeguarding reads of a child's record, newest first, 50 at most, and a parent's acknowledgement.</summary>
internal static class SafeguardingApi
{
    /// <summary>
    /// Each of the three reads returns at most this many rows, so older entries are never fetched.
    /// </summary>
    public const int Limit = 50;

    /// <summary>
    /// These names must match the JsonPropertyName values in IncidentRow; a column left out here
    /// leaves its property at the default after deserialization.
    /// </summary>
    private const string IncidentColumns = "id,ref,kind,child_id,body_points,injury_types,first_aid,description,happened_at,"
        + "parent_informed_method,parent_informed_at,parent_ack_at,parent_ack_by,staff_id,witness_id,photo_url";

    private const string MedicationColumns = "id,child_id,medication,dose,route,reason,given_at,given_by,witness_id,notes";

    private const string CareColumns = "id,child_id,care_type,at,concern,notes,staff_id";

    /// <summary>
    /// The value is URL-escaped after the "eq." prefix, so an id holding '&amp;' or '=' cannot
    /// break the query; "a b" becomes "eq.a%20b".
    /// </summary>
    private static string Eq(string v) => "eq." + Uri.EscapeDataString(v);

    public static Task<ApiResult<List<IncidentRow>>> IncidentsAsync(string childId)
        => Svc.Api.GetAsync<List<IncidentRow>>(
            $"child_incidents?select={IncidentColumns}&child_id={Eq(childId)}&order=happened_at.desc&limit={Limit}");

    public static Task<ApiResult<List<MedicationRow>>> MedicationAsync(string childId)
        => Svc.Api.GetAsync<List<MedicationRow>>(
            $"child_medication?select={MedicationColumns}&child_id={Eq(childId)}&order=given_at.desc&limit={Limit}");

    /// <summary>
    /// Sorting by at desc gives the newest-first order that the personal-care section relies on for
    /// its day groups.
    /// </summary>
    public static Task<ApiResult<List<PersonalCareRow>>> PersonalCareAsync(string childId)
        => Svc.Api.GetAsync<List<PersonalCareRow>>(
            $"child_personal_care?select={CareColumns}&child_id={Eq(childId)}&order=at.desc&limit={Limit}");

    /// <summary>Stamps the incident as seen by the signed-in parent. Only one that is still unseen is
    /// stamped; nothing coming back means it was not.</summary>
    public static async Task<ApiResult<bool>> AcknowledgeIncidentAsync(string incidentId)
    {
        // The filter matches only this id while parent_ack_at is still null, so a second
        // acknowledgement updates nothing. The return=representation preference with select=id
        // asks for the updated rows back. The time comes from this machine's clock in UTC.
        var r = await Svc.Api.WriteAsync<List<IncidentRow>>(HttpMethod.Patch,
            $"child_incidents?id={Eq(incidentId)}&parent_ack_at=is.null&select=id",
            new Dictionary<string, object?> { ["parent_ack_at"] = DateTimeOffset.UtcNow, ["parent_ack_by"] = Svc.Auth.UserId },
            "return=representation");
        // One or more rows back means success. An error keeps its message, status and offline
        // flag. An empty or null list becomes a localized failure.
        return r switch
        {
            ApiResult<List<IncidentRow>>.Ok { Value.Count: > 0 } => new ApiResult<bool>.Ok(true),
            ApiResult<List<IncidentRow>>.Error e => new ApiResult<bool>.Error(e.Message, e.Status, e.Offline),
            _ => new ApiResult<bool>.Error(Loc.T("child-sec-safeguarding.incidents.ack.failed")),
        };
    }
}

/// <summary>Staff names for the safeguarding tiles, from <c>people.list</c>.</summary>
internal static class SafeguardingNames
{
    /// <summary>Sample names for the design run.</summary>
    public static IReadOnlyDictionary<string, string>? DesignNames { get; set; }

    /// <summary><c>people.list</c> answers only those who manage people.</summary>
    public static bool CanResolve => Svc.Auth.Can("canManagePeople");

    /// <summary>Names by user id; empty when the list cannot be read.</summary>
    public static async Task<IReadOnlyDictionary<string, string>> LoadAsync()
    {
        // Rows without a user id are dropped. When two rows share an id, the first name wins, and
        // a null name becomes "".
        var r = await Svc.People.CallAsync<PeopleList>("people.list", null);
        if (r is ApiResult<PeopleList>.Ok { Value: { } list })
            return list.People.Where(p => !string.IsNullOrEmpty(p.UserId))
                .GroupBy(p => p.UserId!).ToDictionary(g => g.Key, g => g.First().Name ?? "");
        // On failure this logs a warning and returns an empty map, so tiles show no names and the
        // section load goes on.
        Log.Warn("child-sec-safeguarding: staff names unavailable (" + r.ErrorMessage + ")");
        return new Dictionary<string, string>();
    }

    /// <summary>The name of a person, or null when there is none to show.</summary>
    public static string? NameFor(string? userId, IReadOnlyDictionary<string, string> names)
        => userId is not null && names.TryGetValue(userId, out var name) && !string.IsNullOrWhiteSpace(name) ? name : null;

    /// <summary>
    /// Matches a response of the form { "people": [...] }.
    /// </summary>
    private sealed class PeopleList
    {
        [JsonPropertyName("people")] public List<HubPerson> People { get; set; } = new();
    }
}

/// <summary>An incident's photo, through the app's remote-image loader.</summary>
internal static class SafeguardingImages
{
    /// <summary>
    /// A blank url gives an already finished null result and makes no request; any other url goes
    /// to RemoteImages.LoadAsync with 840 passed through.
    /// </summary>
    public static Task<Bitmap?> LoadAsync(string? url)
        => string.IsNullOrWhiteSpace(url) ? Task.FromResult<Bitmap?>(null) : RemoteImages.LoadAsync(url, 840);
}
