using System.IO;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Platform;
using SkiaSharp;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;

/// <summary>Observation photo loading, through the app's one remote-image allow-list and cache
/// (<see cref="RemoteImages"/>), plus the design-time stand-in photos.</summary>
internal static class PhotoImages
{
    /// <summary>The app allow-list — one definition, shared with every screen that loads a remote image.</summary>
    public static bool IsAllowed(string? url) => RemoteImages.IsAllowed(url);

    /// <summary>
    /// Decodes at the given width, so the same URL costs a small bitmap in a thumbnail and a large
    /// one in the lightbox.
    /// </summary>
    public static Task<Bitmap?> LoadAsync(string url, int decodeWidth) =>
        RemoteImages.LoadAsync(url, decodeWidth);

    /// <summary>The same validated image as RAW BYTES, via <see cref="RemoteImages"/>. Null when there is no
    /// acceptable image.</summary>
    public static Task<byte[]?> BytesAsync(string url) => RemoteImages.BytesAsync(url);

    /// <summary>Gradient palettes for the design-time stand-in photos.</summary>
    private static readonly (uint A, uint B, uint C)[] Palettes =
    {
        (0xFF8DB596, 0xFFE8D8A8, 0xFF5E8B6B),
        (0xFF9EC5E8, 0xFFF3E3C3, 0xFF6C93B8),
        (0xFFE7B58F, 0xFFF6E7CF, 0xFFB9785A),
        (0xFFB7A6D9, 0xFFEADCF4, 0xFF7E6BAF),
        (0xFF7FB8B1, 0xFFDDEFE9, 0xFF4F8A83),
        (0xFFD9C27A, 0xFFF4ECCB, 0xFFA88C3F),
    };

    /// <summary>Design-time stand-in photo, drawn from a seed: a gradient with a few soft blobs and a ground oval.</summary>
    public static Bitmap DesignImage(int seed, int width = 320, int height = 240)
    {
        // Abs keeps the index non-negative for negative seeds; with six palettes, seed 7 picks
        // palette 1.
        var (a, b, c) = Palettes[System.Math.Abs(seed) % Palettes.Length];
        var r = new System.Random(seed * 7919 + 17);
        using var bmp = new SKBitmap(width, height);
        using (var cv = new SKCanvas(bmp))
        {
            using (var fill = new SKPaint { Shader = SKShader.CreateLinearGradient(
                       new SKPoint(0, 0), new SKPoint(width, height),
                       new[] { new SKColor(b), new SKColor(a) }, SKShaderTileMode.Clamp) })
                cv.DrawRect(0, 0, width, height, fill);
            using var blob = new SKPaint { IsAntialias = true };
            for (int i = 0; i < 5; i++)
            {
                blob.Color = new SKColor(i % 2 == 0 ? c : a).WithAlpha((byte)(90 + r.Next(80)));
                // Blob centres sit in the lower half: at 240 px high, y runs from 108 to 227 and
                // the radius from 26 to 85.
                cv.DrawCircle(r.Next(width), height * 0.45f + r.Next(height / 2), 26 + r.Next(60), blob);
            }
            using var ground = new SKPaint { Color = new SKColor(c).WithAlpha(150), IsAntialias = true };
            // The centre is below the bottom edge (1.05 × height), so only the top of the oval
            // shows, as ground.
            cv.DrawOval(width / 2f, height * 1.05f, width * 0.8f, height * 0.28f, ground);
        }
        // Encoding to PNG and decoding gives the Avalonia bitmap its own pixels, not the Skia
        // bitmap disposed when this method returns.
        using var img = SKImage.FromBitmap(bmp);
        using var data = img.Encode(SKEncodedImageFormat.Png, 90);
        using var ms = new MemoryStream(data.ToArray());
        return new Bitmap(ms);
    }
}

/// <summary>One observation photo as a thumbnail: its time, caption and tooltip, and the image, loaded on demand.</summary>
public sealed partial class PhotoThumb : ObservableObject
{
    [ObservableProperty] private Bitmap? _image;
    [ObservableProperty] private bool _failed;
    private bool _requested;

    public PhotoThumb(ChildPhotoRow row, int designSeed = -1)
    {
        Row = row;
        TimeText = row.CreatedAt is { } at ? Formats.Time(at) : "";
        Tooltip = string.IsNullOrWhiteSpace(row.Caption)
            ? Loc.T("child-sec-observations.photo.tooltip", TimeText)
            : Loc.T("child-sec-observations.pair", row.Caption.Trim(), TimeText);
        if (designSeed >= 0)
        {
            Image = PhotoImages.DesignImage(designSeed);
            _designSeed = designSeed;
        }
    }

    public ChildPhotoRow Row { get; }
    public string TimeText { get; }
    public string Tooltip { get; }
    public string? Caption => string.IsNullOrWhiteSpace(Row.Caption) ? null : Row.Caption.Trim();
    public bool IsDesign => _designSeed >= 0;
    private readonly int _designSeed = -1;

    public void EnsureLoaded(int width = 280)
    {
        // A thumb makes at most one request, and a failed one is not retried.
        if (_requested || Image != null) return;
        _requested = true;
        // A row with no URL is marked failed without a request.
        if (Row.Url is not { } url)
        {
            Failed = true;
            return;
        }
        _ = LoadAsync(url, width);
    }

    private async Task LoadAsync(string url, int width)
    {
        var bmp = await PhotoImages.LoadAsync(url, width);
        // Properties are set on the UI thread, since the await may resume elsewhere; a null bitmap
        // marks the thumb failed.
        Dispatcher.UIThread.Post(() => { Image = bmp; Failed = bmp == null; });
    }

    /// <summary>The LARGER size for the lightbox — a real load in runtime; in design mode a distinct, larger
    /// stand-in (the pixels are fictional).</summary>
    public async Task<Bitmap?> LoadLargeAsync()
    {
        // Same seed, so the same palette, but the blob layout follows the larger size.
        if (IsDesign) return PhotoImages.DesignImage(_designSeed, 1200, 900);
        if (Row.Url is not { } url) return null;
        return await PhotoImages.LoadAsync(url, 1400);
    }
}
