using System.Text.Json.Serialization;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;

namespace ZalvoVo.Desktop.Features.Panic;

/// <summary>The panic alarms' backend calls: the open alarms, the history and resolving one.</summary>
public static class PanicApi
{
    /// <summary>The alarms still open, newest first.</summary>
    public static Task<ApiResult<List<PanicAlertRow>>> OpenAsync()
        => Svc.Api.RpcAsync<List<PanicAlertRow>>("admin_open_panics", null);

    /// <summary>Every alarm, open and resolved, newest first.</summary>
    public static Task<ApiResult<List<PanicHistoryRow>>> HistoryAsync()
        => Svc.Api.GetAsync<List<PanicHistoryRow>>("panic_alerts?select=id,staff_name,note,location_lat,location_lng,created_at," +
            "resolved,resolved_at,resolved_by_name&order=created_at.desc");

    /// <summary>Marks an alarm resolved; the backend records when and by whom.</summary>
    public static Task<ApiResult<bool>> ResolveAsync(string id)
        => Svc.Api.RpcAsync<bool>("resolve_panic", new Dictionary<string, object?> { ["_id"] = id });
}

/// <summary>One open panic alarm (<c>admin_open_panics</c>).</summary>
public sealed class PanicAlertRow
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("staff_name")] public string? StaffName { get; set; }
    [JsonPropertyName("note")] public string? Note { get; set; }
    [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }
    [JsonPropertyName("location_lat")] public double? LocationLat { get; set; }
    [JsonPropertyName("location_lng")] public double? LocationLng { get; set; }
}

/// <summary>One <c>panic_alerts</c> row of the history.</summary>
public sealed class PanicHistoryRow
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("staff_name")] public string? StaffName { get; set; }
    [JsonPropertyName("note")] public string? Note { get; set; }
    [JsonPropertyName("location_lat")] public double? LocationLat { get; set; }
    [JsonPropertyName("location_lng")] public double? LocationLng { get; set; }
    [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }
    [JsonPropertyName("resolved")] public bool Resolved { get; set; }
    [JsonPropertyName("resolved_at")] public string? ResolvedAt { get; set; }
    [JsonPropertyName("resolved_by_name")] public string? ResolvedByName { get; set; }
}
