using System.Collections.Concurrent;
using Avalonia.Media.Imaging;
using ZalvoVo.Desktop.Core.Config;

namespace ZalvoVo.Desktop.Core.Platform;

/// <summary>
/// Loads images the backend serves (photos, logos, avatars). Only URLs on the backend's own host
/// are fetched; decoded bitmaps are kept in memory per size.
/// </summary>
public static class RemoteImages
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly ConcurrentDictionary<string, Task<Bitmap?>> Decoded = new();

    public static bool IsAllowed(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u)
        && Uri.TryCreate(BackendConfig.Url, UriKind.Absolute, out var backend)
        && u.Scheme is "https" or "http"
        && string.Equals(u.Authority, backend.Authority, StringComparison.OrdinalIgnoreCase);

    public static Task<Bitmap?> LoadAsync(string url, int? decodeSize = null)
    {
        var task = Decoded.GetOrAdd($"{decodeSize}|{url}", _ => DecodeAsync(url, decodeSize));
        // A failed load is forgotten, so the next look tries again.
        task.ContinueWith(t => { if (t.Result is null) Decoded.TryRemove($"{decodeSize}|{url}", out _); });
        return task;
    }

    public static async Task<byte[]?> BytesAsync(string url)
    {
        if (!IsAllowed(url)) return null;
        try { return await Http.GetByteArrayAsync(url); }
        catch (Exception ex)
        {
            Log.Warn("image fetch failed: " + ex.GetType().Name);
            return null;
        }
    }

    private static async Task<Bitmap?> DecodeAsync(string url, int? width)
    {
        var bytes = await BytesAsync(url);
        if (bytes is null) return null;
        try
        {
            using var ms = new MemoryStream(bytes);
            return width is { } w ? Bitmap.DecodeToWidth(ms, w) : new Bitmap(ms);
        }
        catch (Exception ex)
        {
            Log.Warn("image decode failed: " + ex.GetType().Name);
            return null;
        }
    }
}
