using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Auth;
using ZalvoVo.Desktop.Core.Config;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Platform;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Photos;


/// <summary>One row of `child_photos`. `image_path` is the object's path inside the `child-photos` bucket; `image_url` is the URL recorded with it, used only where it points at our own storage.</summary>
public sealed class ChildPhotoRow
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("image_path")] public string? ImagePath { get; set; }
    [JsonPropertyName("image_url")] public string? ImageUrl { get; set; }
    [JsonPropertyName("caption")] public string? Caption { get; set; }
    [JsonPropertyName("created_at")] public DateTimeOffset? CreatedAt { get; set; }
}

public sealed class ChildMainPhotoResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("photoUrl")] public string? PhotoUrl { get; set; }
}

/// <summary>Reads a child's photos from `child_photos` and sets the child's main photo.</summary>
internal static class ChildPhotosApi
{
    public const string Bucket = "child-photos";
    /// <summary>
    /// At most this many rows come back; older photos past the limit are not listed.
    /// </summary>
    public const int Limit = 500;

    /// <summary>Every row for one child, newest first, up to <see cref="Limit"/>.</summary>
    public static Task<ApiResult<List<ChildPhotoRow>>> ListAsync(string childId, CancellationToken ct = default)
    {
        // The id is escaped so it cannot add terms to the query string.
        var escaped = Uri.EscapeDataString(childId);
        return Api.GetAsync<List<ChildPhotoRow>>(
            $"child_photos?select=id,image_path,image_url,caption,created_at&child_id=eq.{escaped}&order=created_at.desc&limit={Limit}", ct);
    }

    public static Task<ApiResult<ChildMainPhotoResponse>> SetMainPhotoAsync(string childId, string base64, string mime)
        => Manage.CallAsync<ChildMainPhotoResponse>("children.photo", new { childId, base64, mime });
}

// Two ways to turn a row into a URL to display: a direct public one, and a signed one that lasts an hour.

/// <summary>A photo's place in the `child-photos` bucket, whether a recorded URL may be fetched, and which display path is in use.</summary>
internal static class ChildPhotoUrls
{
    /// <summary>The object path inside the bucket, each segment escaped on its own so a "/" between folder and filename stays a separator. Null where nothing usable is left or a segment is `.` or `..`, which would walk up the tree rather than name a file in it.</summary>
    internal static string? CleanPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var parts = path.Trim().TrimStart('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Example: "/folder/a b.jpg" becomes "folder/a%20b.jpg"; "folder/../x.jpg" gives null.
        if (parts.Length == 0 || parts.Any(p => p is "." or "..")) return null;
        return string.Join('/', parts.Select(Uri.EscapeDataString));
    }

    /// <summary>Whether a recorded URL may be fetched at all.</summary>
    internal static bool IsOurs(string? url) => RemoteImages.IsAllowed(url);

    /// <summary>The two display paths and the one in use; public by default.</summary>
    public static readonly IChildPhotoUrlSource Public = new PublicChildPhotoUrls();
    public static readonly IChildPhotoUrlSource Signed = new SignedChildPhotoUrls();
    /// <summary>
    /// Swapping this changes the display path for every later lookup.
    /// </summary>
    public static IChildPhotoUrlSource Current { get; set; } = Public;
}

/// <summary>The display path that needs no request: a direct public storage URL.</summary>
internal sealed class PublicChildPhotoUrls : IChildPhotoUrlSource
{
    public ValueTask<string?> UrlForAsync(ChildPhotoRow row, CancellationToken ct) => new(Build(row));

    /// <summary>
    /// Rows with no usable URL still get a key of their own, by id.
    /// </summary>
    public string CacheKey(ChildPhotoRow row) => Build(row) ?? "child-photo:" + row.Id;

    private static string? Build(ChildPhotoRow row)
    {
        // A recorded URL is used only when allowed; otherwise the URL is built from the path.
        if (ChildPhotoUrls.IsOurs(row.ImageUrl)) return row.ImageUrl;
        var path = ChildPhotoUrls.CleanPath(row.ImagePath);
        return path is null ? null : $"{BackendConfig.Url}/storage/v1/object/public/{ChildPhotosApi.Bucket}/{path}";
    }
}

/// <summary>The same photo through a URL from the storage sign endpoint that lasts an hour; each signed URL is reused until a minute before it expires.</summary>
internal sealed class SignedChildPhotoUrls : IChildPhotoUrlSource
{
    private const int LifetimeSeconds = 3600;

    private readonly ConcurrentDictionary<string, (string url, DateTimeOffset expires)> _signed = new(StringComparer.Ordinal);

    public string CacheKey(ChildPhotoRow row)
    {
        var path = ChildPhotoUrls.CleanPath(row.ImagePath);
        // Keyed by bucket and path, not by the signed URL, so a newly signed URL for the same
        // object keeps the same key.
        return path is null ? "child-photo:" + row.Id : ChildPhotosApi.Bucket + "/" + path;
    }

    public async ValueTask<string?> UrlForAsync(ChildPhotoRow row, CancellationToken ct)
    {
        var path = ChildPhotoUrls.CleanPath(row.ImagePath);
        if (path is null) return null;
        // Example: a URL signed at t expires at t+3600 s and is reused until t+3540 s, leaving a
        // minute for the fetch itself.
        if (_signed.TryGetValue(path, out var hit) && hit.expires > DateTimeOffset.UtcNow.AddMinutes(1)) return hit.url;

        var session = Api.Session;
        if (session is null) return null;
        // A token close to expiry is refreshed first so the sign request is not refused mid-way.
        if (session.ExpiresWithin(TimeSpan.FromSeconds(60))) await Api.RefreshAsync(ct);
        // Read again, since the refresh may have replaced the session.
        var token = Api.Session?.AccessToken;
        if (string.IsNullOrEmpty(token)) return null;

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, "/storage/v1/object/sign/" + ChildPhotosApi.Bucket + "/" + path);
            req.Content = JsonContent.Create(new { expiresIn = LifetimeSeconds });
            req.Headers.Add("apikey", BackendConfig.AnonKey);
            req.Headers.Authorization = new("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) { Log.Warn($"child-sec-photos: signing refused ({(int)resp.StatusCode})"); return null; }
            var signed = await resp.Content.ReadFromJsonAsync<SignResponse>(ct);
            if (string.IsNullOrEmpty(signed?.SignedUrl)) return null;
            // The endpoint returns a path relative to the storage root, so the host is put in
            // front of it.
            var url = BackendConfig.Url + "/storage/v1/" + signed.SignedUrl.TrimStart('/');
            // Expiry is counted from when the reply arrived, a little after the server signed it;
            // the one-minute margin above covers that gap.
            _signed[path] = (url, DateTimeOffset.UtcNow.AddSeconds(LifetimeSeconds));
            return url;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException) { Log.Warn($"child-sec-photos: signing failed ({ex.GetType().Name})"); return null; }
    }

    private sealed class SignResponse
    {
        [JsonPropertyName("signedURL")] public string? SignedUrl { get; set; }
    }

    /// <summary>The client for the sign endpoint, shared by every request.</summary>
    private static readonly HttpClient Http = new() { BaseAddress = new Uri(BackendConfig.Url), Timeout = TimeSpan.FromSeconds(20) };
}
