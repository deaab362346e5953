using Avalonia.Media.Imaging;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Platform;
using SkiaSharp;

namespace ZalvoVo.Desktop.Features.Children.Record;

/// <summary>Child photos: a cached remote decode for the page, plus the upload-side encoder
/// (resize to a bounded long side, bake in the EXIF orientation and emit one JPEG).</summary>
internal static class ChildPhoto
{
    /// <summary>Longest side of the stored photo.</summary>
    public const int MaxSide = 512;
    public const int Quality = 85;
    /// <summary>Refuse absurd source files before decoding.</summary>
    public const int MaxInputBytes = 20 * 1024 * 1024;

    public sealed record Encoded(string Base64, string Mime);

    /// <summary>Apply the EXIF orientation on a white canvas and encode as JPEG; null for empty or
    /// oversized input or anything Skia can't read.</summary>
    public static Encoded? Encode(byte[] input)
    {
        if (input.Length == 0 || input.Length > MaxInputBytes) return null;
        try
        {
            using var data = SKData.CreateCopy(input);
            using var codec = SKCodec.Create(data);
            if (codec == null) return null;
            using var decoded = SKBitmap.Decode(codec);
            if (decoded == null || decoded.Width == 0 || decoded.Height == 0) return null;
            var origin = codec.EncodedOrigin;

            // This only shrinks, never enlarges: 4000×3000 gives scale 0.128 and 512×384, while a
            // 300×200 source keeps scale 1.
            var scale = Math.Min(1.0, (double)MaxSide / Math.Max(decoded.Width, decoded.Height));
            // Max(1, …) keeps thin strips at least one pixel: 10000×5 scales to 512×0.256, which
            // becomes 512×1.
            var w = Math.Max(1, (int)Math.Round(decoded.Width * scale));
            var h = Math.Max(1, (int)Math.Round(decoded.Height * scale)); // logical size, pre-orientation
            var swap = origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop
                         or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom; // EXIF 5-8 rotate 90/270
            // Origins that rotate by 90 or 270 swap the sides, so a 512×384 image goes onto a
            // 384×512 canvas.
            int canvasW = swap ? h : w, canvasH = swap ? w : h;

            using var scaled = decoded.Resize(new SKImageInfo(w, h), SKFilterQuality.High) ?? decoded.Copy();
            using var canvas = new SKBitmap(new SKImageInfo(canvasW, canvasH, SKColorType.Rgba8888, SKAlphaType.Premul));
            using (var g = new SKCanvas(canvas))
            {
                // JPEG has no alpha, so transparent source pixels come out white.
                g.Clear(SKColors.White);
                // The transform has to be in place before the draw, because the bitmap is always
                // drawn at (0,0).
                ApplyOrigin(g, origin, canvasW, canvasH);
                g.DrawBitmap(scaled, 0f, 0f);
                g.Flush();
            }
            using var image = SKImage.FromBitmap(canvas);
            using var encoded = image.Encode(SKEncodedImageFormat.Jpeg, Quality);
            return encoded == null ? null : new Encoded(Convert.ToBase64String(encoded.ToArray()), "image/jpeg");
        }
        catch (Exception ex)
        {
            // A failure is logged and returns null, the same as unreadable input.
            Log.Warn($"child-record: could not encode picked photo: {ex.Message}");
            return null;
        }
    }

    /// <summary>Transform <paramref name="c"/> so the image, drawn at (0,0) by the caller, appears
    /// upright per EXIF orientation <paramref name="origin"/> on a <c>w</c>×<c>h</c> canvas.</summary>
    private static void ApplyOrigin(SKCanvas c, SKEncodedOrigin origin, int w, int h)
    {
        switch (origin)
        {
            // TopLeft needs no transform, and any origin not listed is also drawn as is.
            default: return;
            case SKEncodedOrigin.TopRight:     c.Translate(w, 0);        c.Scale(-1, 1); break;
            case SKEncodedOrigin.BottomRight:  c.Translate(w, h);        c.RotateDegrees(180); break;
            case SKEncodedOrigin.BottomLeft:   c.Translate(0, h);        c.Scale(1, -1); break;
            case SKEncodedOrigin.RightTop:     c.Translate(w, 0);        c.RotateDegrees(90); break;
            case SKEncodedOrigin.LeftBottom:   c.Translate(0, h);        c.RotateDegrees(-90); break;
            case SKEncodedOrigin.LeftTop:      c.Translate(w, 0);        c.Scale(-1, 1); c.Translate(w, 0); c.RotateDegrees(90); break;
            case SKEncodedOrigin.RightBottom:  c.Translate(w, 0);        c.Scale(-1, 1); c.Translate(0, h); c.RotateDegrees(-90); break;
        }
    }

    /// <summary>The child's uploaded photo, decoded for the top card (see <see cref="RemoteImages"/>).</summary>
    public static Task<Bitmap?> LoadAsync(string url, int decodeWidth = 240) =>
        RemoteImages.LoadAsync(url, decodeWidth);
}
