using System.IO;
using Avalonia.Media.Imaging;
using ZalvoVo.Desktop.Core.Platform;
using SkiaSharp;

namespace ZalvoVo.Desktop.Features.Staff.MyChildren;

/// <summary>
/// The child avatar photos, loaded through the shared remote image loader at the
/// avatar's decode width.
/// </summary>
public static class MyChildrenPhotos
{
    /// <summary>
    /// The design portrait is drawn at this size too, and its coordinates are fractions of it.
    /// </summary>
    private const int DecodeWidth = 112;

    public static bool IsAllowed(string? url) => RemoteImages.IsAllowed(url);

    public static Task<Bitmap> LoadAsync(string url) =>
        RemoteImages.LoadAsync(url, DecodeWidth);

    /// <summary>
    /// A flat portrait for the designer preview — a head and shoulders on a coloured
    /// ground, and no real child. Null if it cannot be drawn.
    /// </summary>
    public static Bitmap? DesignPortrait(int seed)
    {
        try
        {
            // Light grounds, each with a matching deep ink.
            SKColor[] grounds =
            [
                new SKColor(184, 229, 227), new SKColor(245, 217, 168),
                new SKColor(214, 200, 242), new SKColor(242, 196, 206),
            ];
            SKColor[] inks =
            [
                new SKColor(63, 134, 134), new SKColor(154, 99, 0),
                new SKColor(108, 77, 194), new SKColor(176, 64, 90),
            ];
            // The seed must be zero or more; a negative remainder would index outside the arrays
            // and return null through the catch.
            SKColor ground = grounds[seed % grounds.Length];
            SKColor ink = inks[seed % inks.Length];
            using var bitmap = new SKBitmap(DecodeWidth, DecodeWidth);
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(ground);
                using var paint = new SKPaint { Color = ink.WithAlpha(200), IsAntialias = true };
                // Head, then shoulders cut flat where they meet the frame.
                canvas.DrawCircle(56, 44.8f, 21.28f, paint);
                // The oval's bottom at 132.16 (1.18 × 112) lies past the 112-pixel edge, which
                // cuts the shoulders flat.
                canvas.DrawOval(new SKRect(20.16f, 73.92f, 91.84f, 132.16f), paint);
            }
            using SKImage image = SKImage.FromBitmap(bitmap);
            using SKData data = image.Encode(SKEncodedImageFormat.Png, 100);
            // The PNG bytes are copied out, so the Skia objects can be disposed once this method
            // returns.
            using var stream = new MemoryStream(data.ToArray());
            return new Bitmap(stream);
        }
        catch { return null; }
    }
}
