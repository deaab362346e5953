using System.Net.Http;
using System.Text.Json.Serialization;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;

namespace ZalvoVo.Desktop.Features.Staff.Absence;

// The data calls this staff screen uses — its own requests, the row it writes,
// and the "who is in HR" lookup used when notifying them.
internal static class AbsenceApi
{
    // This user's own absence requests, newest first.
    public static Task<ApiResult<List<AbsenceRequest>>> MineAsync(string userId)
        => Svc.Api.GetAsync<List<AbsenceRequest>>(
            "absence_requests?select=*&staff_id=eq." + Uri.EscapeDataString(userId)
            + "&order=start_date.desc&limit=200");

    // File a request.
    public static Task<ApiResult<List<AbsenceRequest>>> CreateAsync(AbsenceInsert row)
        => Svc.Api.WriteAsync<List<AbsenceRequest>>(HttpMethod.Post, "absence_requests", row, "return=representation");

    // Withdraw a request — but only one still pending, and only this user's own.
    public static Task<ApiResult<List<AbsenceRequest>>> CancelAsync(string id, string userId)
        => Svc.Api.WriteAsync<List<AbsenceRequest>>(HttpMethod.Delete,
            $"absence_requests?id=eq.{Uri.EscapeDataString(id)}&staff_id=eq.{Uri.EscapeDataString(userId)}&status=eq.pending", null,
            "return=representation");

    // Tell the HR/admin team a request was filed, over the "hr-notify-targets" and "send-push"
    // functions. Best-effort: a failure is logged, never thrown.
    public static async Task NotifyHrAsync(string title, string message)
    {
        try
        {
            // The lookup takes no arguments, so `new { }` goes out as an empty JSON object.
            var targets = await Svc.Api.InvokeAsync<HrTargets>("hr-notify-targets", new { });

            // A failed lookup or an absent list gives null here and ends at the check below. Blank
            // ids are dropped and duplicates collapsed, so each person gets at most one push.
            var userIds = targets.ValueOrDefault?.UserIds?
                .Where(i => !string.IsNullOrWhiteSpace(i)).Distinct().ToList();
            // With nobody to notify, send-push is skipped rather than called with an empty list.
            if (userIds is null || userIds.Count == 0) return;

            // The response body is never read; JsonElement accepts whatever shape comes back.
            var push = await Svc.Api.InvokeAsync<System.Text.Json.JsonElement>("send-push",
                new { title, message, userIds, type = "general" });
            // A reported push error is only a warning. An exception from either call lands in the
            // catch below as an error.
            if (push.ErrorMessage is { } error) Log.Warn("absence: send-push failed: " + error);
        }
        catch (Exception ex) { Log.Error("absence: notifying HR failed", ex); }
    }
}

// One request as the table sends it.
public sealed class AbsenceRequest
{
    /// <summary>
    /// Id defaults to empty, so a row without it still deserializes. Every other field may be null.
    /// </summary>
    [JsonPropertyName("id")]         public string Id { get; set; } = "";
    [JsonPropertyName("staff_id")] public string? StaffId { get; set; }
    [JsonPropertyName("start_date")] public string? StartDate { get; set; }
    [JsonPropertyName("end_date")]   public string? EndDate { get; set; }
    [JsonPropertyName("type")]       public string? Type { get; set; }
    [JsonPropertyName("status")]     public string? Status { get; set; }
    [JsonPropertyName("reason")]     public string? Reason { get; set; }
    // Sickness only — the recorded day count.
    [JsonPropertyName("sick_days")]  public int? SickDays { get; set; }
    [JsonPropertyName("created_at")] public DateTimeOffset? CreatedAt { get; set; }
    [JsonPropertyName("decided_at")] public DateTimeOffset? DecidedAt { get; set; }
    // An admin's note attached to an "approved with guidance" — the condition / advice for the
    // employee.
    [JsonPropertyName("guidance_note")] public string? GuidanceNote { get; set; }
}

// What this screen writes — the request, with the day count riding along for sickness.
public sealed class AbsenceInsert
{
    [JsonPropertyName("staff_id")] public string StaffId { get; set; } = "";
    /// <summary>
    /// Dates go out as `yyyy-MM-dd` strings, the only form AbsenceRow.Parse reads back.
    /// </summary>
    [JsonPropertyName("start_date")] public string StartDate { get; set; } = "";
    [JsonPropertyName("end_date")] public string EndDate { get; set; } = "";
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    [JsonPropertyName("sick_days")] public int? SickDays { get; set; }
}

public sealed class HrTargets
{
    /// <summary>
    /// The key is camelCase `userIds` from the function's reply, not a snake_case table column.
    /// </summary>
    [JsonPropertyName("userIds")] public List<string>? UserIds { get; set; }
}
