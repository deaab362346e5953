using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using static ZalvoVo.Desktop.Core.Formats;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Platform;
using static ZalvoVo.Desktop.Core.Svc;
using Avalonia.Media.Imaging;

namespace ZalvoVo.Desktop.Features.Admin.Visitors;

/// <summary>The visitor-facing wire rows read under the admin JWT. Column names are
/// snake_case in Postgres, so each carries its mapping explicitly.</summary>
public sealed class VisitorWire
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("full_name")]
    public string? FullName { get; set; }

    [JsonPropertyName("company")]
    public string? Company { get; set; }

    [JsonPropertyName("visiting")]
    public string? Visiting { get; set; }

    [JsonPropertyName("license_plate")]
    public string? LicensePlate { get; set; }

    [JsonPropertyName("sign_in_photo_url")]
    public string? PhotoUrl { get; set; }

    /// <summary>The badge's code. Null for a visit signed in by hand.</summary>
    [JsonPropertyName("badge_code")]
    public string? BadgeCode { get; set; }

    [JsonPropertyName("location_id")]
    public string? LocationId { get; set; }

    [JsonPropertyName("signed_in_at")]
    public DateTimeOffset? SignedInAt { get; set; }

    [JsonPropertyName("signed_out_at")]
    public DateTimeOffset? SignedOutAt { get; set; }

    /// <summary>"warn" or "block" when the visit looks like the watchlist.</summary>
    [JsonPropertyName("watchlist_flag")]
    public string? WatchlistFlag { get; set; }
}

/// <summary>A badge as the desk lists and prints them. Only <see cref="Code"/> crosses from
/// a badge into a signed-in visit (via its <c>badge_code</c> column).</summary>
public sealed class BadgeWire
{
    [JsonPropertyName("code")]
    public string Code { get; set; } = "";

    [JsonPropertyName("label")]
    public string? Label { get; set; }

    [JsonPropertyName("active")]
    public bool Active { get; set; } = true;

    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; set; }
}

/// <summary>One watchlist entry.</summary>
public sealed class WatchWire
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    /// <summary>"name", "company", or "plate".</summary>
    [JsonPropertyName("match_type")]
    public string? MatchType { get; set; }

    [JsonPropertyName("match_value")]
    public string? MatchValue { get; set; }

    /// <summary>"warn" or "block".</summary>
    [JsonPropertyName("severity")]
    public string? Severity { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    [JsonPropertyName("active")]
    public bool Active { get; set; } = true;

    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; set; }
}

/// <summary>The visitor log: what the intake pad writes, read back for the day.</summary>
internal static class VisitorsApi
{
    /// <summary>
    /// The list must name every VisitorWire column; a column left out arrives unset and that
    /// property stays null.
    /// </summary>
    private const string VisitorCols =
        "id,full_name,company,visiting,license_plate,sign_in_photo_url,badge_code,location_id,"
        + "signed_in_at,signed_out_at,watchlist_flag";

    /// <summary>
    /// UTC with a literal Z and invariant culture, so the filter text never follows the user's
    /// locale; fractions of a second are dropped.
    /// </summary>
    private static string Iso(DateTimeOffset t) =>
        t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Every visit that falls on the local day, plus — when asked — any still-open visit
    /// signed in before it, so a card read overnight is not hidden by the date picker.
    /// </summary>
    public static Task<ApiResult<List<VisitorWire>>> DayAsync(
        DateTime day, bool includeStillOnSite, CancellationToken ct = default)
    {
        // Each boundary takes the zone's offset at its own midnight, so a daylight-saving change
        // inside the day gives a 23- or 25-hour window.
        var offset = Zone.GetUtcOffset(day.Date);
        // The kind is made Unspecified because DateTimeOffset throws when a Utc or Local DateTime
        // is paired with a different offset.
        var start = new DateTimeOffset(DateTime.SpecifyKind(day.Date, DateTimeKind.Unspecified), offset);
        var end = new DateTimeOffset(
            DateTime.SpecifyKind(day.Date.AddDays(1), DateTimeKind.Unspecified),
            Zone.GetUtcOffset(day.Date.AddDays(1)));

        // Half-open range: a sign-in exactly at midnight counts on the new day only.
        var range = $"and(signed_in_at.gte.{Iso(start)},signed_in_at.lt.{Iso(end)})";
        // PostgREST or=(...) returns a row once even when it matches both branches, so today's
        // open visits are not doubled.
        var query = includeStillOnSite
            ? $"or=({range},and(signed_out_at.is.null,signed_in_at.lt.{Iso(end)}))"
            : $"signed_in_at=gte.{Iso(start)}&signed_in_at=lt.{Iso(end)}";

        // Newest first and capped at 500, so on a busier day the earliest sign-ins are left out
        // without any error.
        return Api.GetAsync<List<VisitorWire>>(
            $"visitors?select={VisitorCols}&{query}&order=signed_in_at.desc&limit=500", ct);
    }

    /// <summary>
    /// Every still-open visit, whatever day it came in. Narrowed to badged visits:
    /// a hand-signed-in visitor has no badge to name.
    /// </summary>
    public static Task<ApiResult<List<VisitorWire>>> OpenVisitsAsync(CancellationToken ct = default) =>
        Api.GetAsync<List<VisitorWire>>(
            "visitors?select=badge_code,full_name&signed_out_at=is.null&badge_code=not.is.null", ct);

    /// <summary>
    /// Disabled badges are not filtered out; the desk lists them so they can be switched back on.
    /// </summary>
    public static Task<ApiResult<List<BadgeWire>>> BadgesAsync(CancellationToken ct = default) =>
        Api.GetAsync<List<BadgeWire>>(
            "visitor_badges?select=code,label,active,created_at&order=created_at.desc", ct);

    public static Task<ApiResult<List<WatchWire>>> WatchlistAsync(CancellationToken ct = default) =>
        Api.GetAsync<List<WatchWire>>(
            "visitor_watchlist?select=id,match_type,match_value,severity,reason,active,created_at"
            + "&order=created_at.desc", ct);

    /// <summary>Mints a badge with a fresh random code.</summary>
    public static Task<ApiResult<bool>> AddBadgeAsync(string label) =>
        Api.WriteAsync<bool>(HttpMethod.Post, "visitor_badges",
            new Dictionary<string, object?>
            {
                ["code"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(),
                ["label"] = label,
            }, "return=minimal");

    /// <summary>Turns a badge on or off. Returns the row so the caller can tell
    /// whether the code matched one (an empty list is "no such badge", not an error).</summary>
    public static Task<ApiResult<List<BadgeWire>>> SetBadgeActiveAsync(string code, bool active)
        => Api.WriteAsync<List<BadgeWire>>(HttpMethod.Patch,
            $"visitor_badges?code=eq.{Uri.EscapeDataString(code)}&select=code,active",
            new Dictionary<string, object?> { ["active"] = active }, "return=representation");

    /// <summary>
    /// With return=minimal the new entry's id is not sent back; the list has to be reloaded to act
    /// on it.
    /// </summary>
    public static Task<ApiResult<bool>> AddWatchAsync(
        string type, string value, string severity, string reason) =>
        Api.WriteAsync<bool>(HttpMethod.Post, "visitor_watchlist",
            new Dictionary<string, object?>
            {
                ["match_type"] = type,
                ["match_value"] = value,
                ["severity"] = severity,
                ["reason"] = reason,
            }, "return=minimal");

    /// <summary>
    /// The id is escaped so a comma or ampersand cannot add filters. An empty list means no entry
    /// had that id.
    /// </summary>
    public static Task<ApiResult<List<WatchWire>>> SetWatchActiveAsync(string id, bool active) =>
        Api.WriteAsync<List<WatchWire>>(HttpMethod.Patch,
            $"visitor_watchlist?id=eq.{Uri.EscapeDataString(id)}&select=id,active",
            new Dictionary<string, object?> { ["active"] = active }, "return=representation");

    /// <summary>
    /// With return=minimal the result does not say whether any row matched the id.
    /// </summary>
    public static Task<ApiResult<bool>> RemoveWatchAsync(string id) =>
        Api.WriteAsync<bool>(HttpMethod.Delete,
            $"visitor_watchlist?id=eq.{Uri.EscapeDataString(id)}", null, "return=minimal");
}
