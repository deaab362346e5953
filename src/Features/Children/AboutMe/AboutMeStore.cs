using Avalonia.Media.Imaging;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Platform;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.ViewModels;
using SkiaSharp;

namespace ZalvoVo.Desktop.Features.Children.AboutMe;

/// <summary>
/// Where the sheets and their photos live between sessions, device-local.
/// </summary>
internal static class AboutMeStore
{
    /// <summary>
    /// Serialises every read-modify-write of the sheet list, so two writers cannot drop each
    /// other's changes. Shrink does not take it; PhotoAsync takes it only to read the clear count
    /// and to store a fetched photo.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>Bumped under Gate whenever photo entries are cleared, so an in-flight fetch does not re-store one.</summary>
    private static int _photoClears;

    private const string SheetsKey = "about-me.sheets";

    /// <summary>Longest side, in pixels, of a stored photo.</summary>
    private const int StoredMaxSide = 480;

    /// <summary>Cache key of a child's photo entry.</summary>
    private static string PhotoKey(string childId) => "about-me.photo." + childId;

    /// <summary>Design-mode seed, so the pane has something to show without a server behind it.</summary>
    internal static List<AboutMeSheet>? DesignSheets { get; set; }
    internal static Dictionary<string, byte[]> DesignPhotos { get; } = new();

    /// <summary>
    /// Drops the sheets (and photos) of children no longer in <paramref name="reachable"/>, and the
    /// photo of any child whose photo consent is no longer given.
    ///
    /// Returns true when the cache was actually written.
    /// </summary>
    public static bool Reconcile(IReadOnlyCollection<AboutMeIdRow> reachable)
    {
        // Design mode never reads or writes the cache.
        if (PageViewModel.DesignMode) return false;

        lock (Gate)
        {
            // Ids compare case-insensitively here as everywhere in this store. A null consent
            // counts as not given, and a repeated id keeps its last row.
            var photoAllowed = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in reachable)
                photoAllowed[r.Id] = r.ConsentPhotos ?? false;

            var sheets = Cache.TryLoad<List<AboutMeSheet>>(SheetsKey) ?? new List<AboutMeSheet>();
            var changed = false;
            var kept = new List<AboutMeSheet>(sheets.Count);
            foreach (var s in sheets)
            {
                // The child is not reachable, so the sheet is left out of kept and its photo entry
                // is cleared.
                if (!photoAllowed.TryGetValue(s.ChildId, out var allowed))
                {
                    Cache.Save<AboutMePhotoEntry>(PhotoKey(s.ChildId), null);
                    changed = true;
                    continue;
                }

                // A sheet with no photo URL is kept as it is, whatever the consent.
                if (s.PhotoUrl != null && !allowed)
                {
                    // Consent withdrawn after a picture was stored: forget the bytes too.
                    Cache.Save<AboutMePhotoEntry>(PhotoKey(s.ChildId), null);
                    kept.Add(s.WithoutPhoto());
                    changed = true;
                    continue;
                }

                kept.Add(s);
            }
            // Written only when something was dropped. An empty reachable set drops every sheet.
            if (changed) { Cache.Save(SheetsKey, kept); _photoClears++; }
            return changed;
        }
    }

    /// <summary>A photo cache entry cannot outlive a sheet that no longer has a photo.</summary>
    private static void ForgetPhotosOfUnphotographed(IEnumerable<AboutMeSheet> sheets)
    {
        foreach (var s in sheets)
        {
            if (s.PhotoUrl == null && Cache.TryLoad<AboutMePhotoEntry>(PhotoKey(s.ChildId)) != null)
                Cache.Save<AboutMePhotoEntry>(PhotoKey(s.ChildId), null);
        }
    }

    /// <summary>
    /// Removes the child's sheet and photo from this device.
    /// </summary>
    public static void Forget(string childId)
    {
        if (PageViewModel.DesignMode) return;

        lock (Gate)
        {
            var all = Cache.TryLoad<List<AboutMeSheet>>(SheetsKey) ?? new List<AboutMeSheet>();
            // The photo entry is cleared even when no sheet matched, so a photo left without its
            // sheet goes too.
            if (all.RemoveAll(s => string.Equals(s.ChildId, childId, StringComparison.OrdinalIgnoreCase)) > 0)
                Cache.Save(SheetsKey, all);
            Cache.Save<AboutMePhotoEntry>(PhotoKey(childId), null);
            _photoClears++;
        }
    }

    /// <summary>
    /// When the stored sheet for this child was captured, if there is one.
    /// </summary>
    public static DateTimeOffset? LastSaved(string childId) => Get(childId)?.CapturedAt;

    /// <summary>
    /// The sheet's photo: from the cache when it was stored for the same URL, otherwise fetched,
    /// shrunk and stored. Without network, or when the fetch fails, the last stored photo is used.
    /// </summary>
    public static async Task<byte[]?> PhotoAsync(AboutMeSheet sheet, bool allowNetwork = true)
    {
        if (PageViewModel.DesignMode) return DesignPhotos.GetValueOrDefault(sheet.ChildId);
        var url = sheet.PhotoUrl;
        if (url == null) return null;
        int clears;
        lock (Gate) clears = _photoClears;

        var cached = Cache.TryLoad<AboutMePhotoEntry>(PhotoKey(sheet.ChildId));
        // A stored photo is reused only for the URL it was fetched from, because a new URL means a
        // new picture. Corrupt base64 falls through to a fetch.
        if (cached is { Jpeg.Length: > 0 } && cached.Url == url)
        {
            try { return Convert.FromBase64String(cached.Jpeg); }
            catch (FormatException) { /* fall through and fetch */ }
        }

        // Offline, the last stored photo is returned even when it came from a different URL.
        if (!allowNetwork)
            return cached is { Jpeg.Length: > 0 } ? TryBase64(cached.Jpeg) : null;

        var bytes = await FetchAsync(url);
        if (bytes == null)
            // Keep showing the last one rather than losing it on a bad connection.
            return cached is { Jpeg.Length: > 0 } ? TryBase64(cached.Jpeg) : null;

        lock (Gate)
            if (clears == _photoClears)
                Cache.Save(PhotoKey(sheet.ChildId), new AboutMePhotoEntry { Url = url, Jpeg = Convert.ToBase64String(bytes) });
        return bytes;
    }

    private static byte[]? TryBase64(string s)
    {
        try { return Convert.FromBase64String(s); }
        catch (FormatException) { return null; }
    }

    private static async Task<byte[]?> FetchAsync(string url)
    {
        var bytes = await RemoteImages.BytesAsync(url).ConfigureAwait(false);
        // Decoding and resizing run on the thread pool. An undecodable download comes back null,
        // just like a failed fetch.
        return bytes is null ? null : await Task.Run(() => Shrink(bytes)).ConfigureAwait(false);
    }

    /// <summary>
    /// Best-effort: re-encodes the picture as JPEG, no larger than the stored size.
    /// </summary>
    internal static byte[]? Shrink(byte[] bytes)
    {
        try
        {
            using var original = SKBitmap.Decode(bytes);
            if (original == null) return null;

            // Only ever smaller.
            var scale = Math.Min(1f, (float)StoredMaxSide / Math.Max(original.Width, original.Height));
            // Math.Max keeps extreme shapes at least one pixel: 4800×5 scales to 480×0.5, which
            // rounds to 0.
            var w = Math.Max(1, (int)Math.Round(original.Width * scale));
            var h = Math.Max(1, (int)Math.Round(original.Height * scale));
            // Small pictures are copied and still re-encoded, so every stored photo is a JPEG.
            using var resized = scale < 1f
                ? original.Resize(new SKImageInfo(w, h), SKFilterQuality.High)
                : original.Copy();
            if (resized == null) return null;

            using var image = SKImage.FromBitmap(resized);
            // JPEG quality 86 on the 0–100 scale.
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, 86);
            return data?.ToArray();
        }
        catch (Exception ex)
        {
            Log.Warn($"about-me: photo could not be decoded: {ex.GetType().Name}");
            return null;
        }
    }

    /// <summary>Decodes once, at the size it is drawn — width in device pixels.</summary>
    public static Bitmap? ToBitmap(byte[]? jpeg, int width)
    {
        if (jpeg == null) return null;
        try
        {
            using var stream = new MemoryStream(jpeg);
            // Decoding straight to the drawn width avoids holding a full-size bitmap. The caller
            // owns the returned Bitmap.
            return Bitmap.DecodeToWidth(stream, width, BitmapInterpolationMode.HighQuality);
        }
        catch (Exception ex)
        {
            Log.Warn($"about-me: photo bytes could not be shown: {ex.GetType().Name}");
            return null;
        }
    }

    public static List<AboutMeSheet> All()
    {
        // This returns a copy, so callers cannot change the seed list.
        if (PageViewModel.DesignMode) return DesignSheets?.ToList() ?? new List<AboutMeSheet>();
        lock (Gate)
            return Cache.TryLoad<List<AboutMeSheet>>(SheetsKey) ?? new List<AboutMeSheet>();
    }

    /// <summary>
    /// Loads the whole list on each call.
    /// </summary>
    public static AboutMeSheet? Get(string childId) =>
        All().FirstOrDefault(s => string.Equals(s.ChildId, childId, StringComparison.OrdinalIgnoreCase));

    public static void Put(AboutMeSheet sheet) => PutMany(new[] { sheet });

    /// <summary>One read-modify-write for a whole set of children.
    ///
    /// Additive: children absent from this call keep what the cache already holds.</summary>
    public static void PutMany(IReadOnlyCollection<AboutMeSheet> sheets)
    {
        // An empty set writes nothing.
        if (PageViewModel.DesignMode || sheets.Count == 0) return;
        lock (Gate)
        {
            // Sheets in this call replace cached sheets with the same id.
            var ids = sheets.Select(s => s.ChildId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var all = (Cache.TryLoad<List<AboutMeSheet>>(SheetsKey) ?? new List<AboutMeSheet>())
                .Where(s => !ids.Contains(s.ChildId));
            Cache.Save(SheetsKey, all.Concat(sheets).ToList());
            // A sheet stored without a photo URL loses any photo entry it had.
            ForgetPhotosOfUnphotographed(sheets);
        }
    }

    /// <summary>The complete set: sheets not in it are dropped, together with their photos.</summary>
    public static void ReplaceAll(IReadOnlyCollection<AboutMeSheet> sheets)
    {
        if (PageViewModel.DesignMode) return;
        lock (Gate)
        {
            var carried = sheets.Select(s => s.ChildId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Photo entries of children leaving the set are cleared from the old list before it is
            // overwritten. An empty set clears them all.
            foreach (var s in Cache.TryLoad<List<AboutMeSheet>>(SheetsKey) ?? new List<AboutMeSheet>())
                if (!carried.Contains(s.ChildId)) Cache.Save<AboutMePhotoEntry>(PhotoKey(s.ChildId), null);
            Cache.Save(SheetsKey, sheets.ToList());
            _photoClears++;
            ForgetPhotosOfUnphotographed(sheets);
        }
    }
}
