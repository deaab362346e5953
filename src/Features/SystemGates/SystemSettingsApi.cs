using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;

namespace ZalvoVo.Desktop.Features.SystemGates;

/// `{ key, value, ... }` — `value` is kept raw, since each gate's shape differs.
public sealed class SystemSettingRow
{
    [JsonPropertyName("key")] public string Key { get; set; } = "";
    [JsonPropertyName("value")] public JsonElement Value { get; set; }
}

/// The `system_settings` reads behind the gates.
public static class SystemSettingsApi
{
    public const string MaintenanceMode = "maintenance_mode";
    public const string LaunchLock = "launch_lock";
    public const string Announcement = "system_announcement";
    public const string AppVersion = "app_version";
    public const string AppLinks = "app_links";

    /// Both gates in one request. One settings read gates first paint, so the
    /// gate costs the boot no extra round trip.
    public static async Task<ApiResult<Dictionary<string, JsonElement>>> ReadAsync(
        IEnumerable<string> keys, CancellationToken ct = default)
    {
        // Distinct keeps a key from being listed twice in the in-filter.
        var filter = string.Join(",", keys.Distinct());
        var rows = await Svc.Api.GetAsync<List<SystemSettingRow>>(
            $"system_settings?select=key,value&key=in.({filter})", ct);
        // If the server returns more than one row for a key, the first one is kept. ToDictionary
        // alone would throw on a repeated key.
        return rows switch
        {
            ApiResult<List<SystemSettingRow>>.Ok ok => new ApiResult<Dictionary<string, JsonElement>>.Ok(
                ok.Value.GroupBy(r => r.Key).ToDictionary(g => g.Key, g => g.First().Value)),
            ApiResult<List<SystemSettingRow>>.Error err =>
                new ApiResult<Dictionary<string, JsonElement>>.Error(err.Message, err.Status, err.Offline),
        };
    }

    /// A value read leniently: a number or a word where a string was promised.
    public static string? Str(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var v)) return null;
        var s = v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null,
        };
        // Whitespace-only counts as absent, and the rest is trimmed. Numbers keep their raw text,
        // so 1.50 stays "1.50".
        return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }

    /// A value read leniently: JSON true, the word "true", or non-zero.
    public static bool Bool(JsonElement obj, string name)
    {
        JsonElement v = default;
        var found = obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out v);
        // String matching is case-insensitive through bool.TryParse, so "True" counts but the
        // string "1" does not. A number counts only when it fits an int and is non-zero, so 0.5
        // reads false.
        return found && v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.String => bool.TryParse(v.GetString(), out var b) && b,
            JsonValueKind.Number => v.TryGetInt32(out var n) && n != 0,
            _ => false,
        };
    }

    public static DateTimeOffset? Time(JsonElement obj, string name)
    {
        var s = Str(obj, name);
        // A timestamp without an offset is taken as UTC, so "09:00" means 09:00 UTC and not local
        // time.
        return s is null || !DateTimeOffset.TryParse(
            s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var t)
            ? null : t;
    }
}
