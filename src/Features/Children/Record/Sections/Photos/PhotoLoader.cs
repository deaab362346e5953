using System.Collections.Concurrent;
using Avalonia.Media.Imaging;
using ZalvoVo.Desktop.Core;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Photos;

/// <summary>Fetches and decodes photos: a small copy for the grid, a large one for the viewer, and
/// the original bytes for saving. Decoded copies are kept per photo key.</summary>
internal static class PhotoLoader
{
    private const int ThumbWidth = 360;
    private const int FullWidth = 1600;

    private static readonly ConcurrentDictionary<string, Bitmap> Thumbs = new();
    private static readonly ConcurrentDictionary<string, Bitmap> Fulls = new();

    public static Bitmap? PeekThumb(PhotoRef photo) => Thumbs.TryGetValue(photo.Key, out var b) ? b : null;
    public static Bitmap? PeekFull(PhotoRef photo) => Fulls.TryGetValue(photo.Key, out var b) ? b : null;

    public static Task<Bitmap?> ThumbAsync(PhotoRef photo, CancellationToken ct) => DecodeAsync(photo, ThumbWidth, Thumbs, ct);
    public static Task<Bitmap?> FullAsync(PhotoRef photo, CancellationToken ct) => DecodeAsync(photo, FullWidth, Fulls, ct);

    /// <summary>The stored file's bytes; null when it cannot be fetched.</summary>
    public static async Task<byte[]?> OriginalAsync(PhotoRef photo, CancellationToken ct)
    {
        if (!photo.HasSource) return null;
        try { return await photo.FetchAsync(ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Log.Warn($"child-sec-photos: fetch failed ({ex.GetType().Name})");
            return null;
        }
    }

    private static async Task<Bitmap?> DecodeAsync(PhotoRef photo, int width, ConcurrentDictionary<string, Bitmap> cache, CancellationToken ct)
    {
        if (cache.TryGetValue(photo.Key, out var hit)) return hit;
        var bytes = await OriginalAsync(photo, ct);
        ct.ThrowIfCancellationRequested();
        if (bytes is null) return null;
        try
        {
            using var ms = new MemoryStream(bytes);
            var bmp = new Bitmap(ms);
            // Only shrinks: a picture narrower than the wanted width is kept as it is.
            if (bmp.PixelSize.Width > width)
            {
                bmp.Dispose();
                ms.Position = 0;
                bmp = Bitmap.DecodeToWidth(ms, width);
            }
            return cache[photo.Key] = bmp;
        }
        catch (Exception ex)
        {
            Log.Warn($"child-sec-photos: decode failed ({ex.GetType().Name})");
            return null;
        }
    }
}
