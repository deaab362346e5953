using System;
using ZalvoVo.Desktop.Core;
using SkiaSharp;

namespace ZalvoVo.Desktop.Features.Account;

/// <summary>Turns a picked avatar file into 512 px JPEG bytes + the base64 the side (and the API) send.</summary>
public static class AccountPhotoEncoder
{
    /// <summary>Longest edge after resizing. People see ~128 px tiles; 512 keeps a crisp share on retina.</summary>
    public const int MaxSide = 512;

    /// <summary>JPEG quality — opaque photo, no transparency.</summary>
    public const int Quality = 85;

    /// <summary>Upper bound on the size of a picked file; a phone photo is a few MB.</summary>
    public const int MaxInputBytes = 20 * 1024 * 1024;

    public sealed record Encoded(byte[] Bytes, string Base64, string Mime);

    /// <summary>Decode, rotate per EXIF, downscale so the longest edge is <see cref="MaxSide"/>, flatten onto white and
    /// encode JPEG. Null if the bytes are not a readable image.</summary>
    public static Encoded Encode(byte[] input)
    {
        // Any exception in decoding, resizing or encoding is logged in the catch below and
        // returned as null rather than thrown.
        try
        {
            using var data = SKData.CreateCopy(input);
            using var codec = SKCodec.Create(data);
            if (codec is null) return null;

            // Decoding through the same codec keeps its EncodedOrigin available for the rotation
            // below.
            using var source = SKBitmap.Decode(codec);
            if (source is null || source.Width == 0 || source.Height == 0) return null;

            var origin = codec.EncodedOrigin;       // EXIF orientation
            // Scale is capped at 1.0, so small pictures are never enlarged. For example, 4000x3000
            // gives 512/4000 = 0.128, which is 512x384.
            var scale = Math.Min(1.0, (double)MaxSide / Math.Max(source.Width, source.Height));
            // The floor of 1 keeps a thin strip from rounding a side to zero pixels. For example,
            // 5000x3 gives 3 * 0.1024 = 0.3, which becomes 1.
            var w = Math.Max(1, (int)Math.Round(source.Width * scale));
            var h = Math.Max(1, (int)Math.Round(source.Height * scale));

            // The dimensions of the UPRIGHT image: EXIF 5-8 swap w/h, so the drawing target is the other way round.
            var rotated = origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
            // For example, a 4000x3000 photo tagged RightTop resizes to 512x384 and is drawn onto
            // a 384x512 target.
            var drawW = rotated ? h : w;
            var drawH = rotated ? w : h;

            // If Resize returns null, a full-size copy is drawn instead.
            using var resized = source.Resize(new SKImageInfo(w, h), SKFilterQuality.High) ?? source.Copy();
            using var upright = new SKBitmap(new SKImageInfo(drawW, drawH, SKColorType.Rgba8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(upright))
            {
                // JPEG has no alpha, so unfilled rotation corners would otherwise encode as black.
                canvas.Clear(SKColors.White);
                // The transform must be set before DrawBitmap. It places the unrotated bitmap
                // upright inside the drawW x drawH target.
                ApplyOrigin(canvas, origin, drawW, drawH);
                canvas.DrawBitmap(resized, 0, 0);
                canvas.Flush();
            }

            using var image = SKImage.FromBitmap(upright);
            using var encoded = image.Encode(SKEncodedImageFormat.Jpeg, Quality);
            if (encoded is null) return null;

            var bytes = encoded.ToArray();
            return new Encoded(bytes, Convert.ToBase64String(bytes), "image/jpeg");
        }
        catch (Exception ex)
        {
            Log.Warn($"account: could not encode picked photo: {ex.Message}");
            return null;
        }
    }

    /// <summary>Apply the transform of an EXIF origin so the drawn image comes out upright.</summary>
    private static void ApplyOrigin(SKCanvas c, SKEncodedOrigin origin, int w, int h)
    {
        switch (origin)
        {
            case SKEncodedOrigin.TopRight: c.Translate(w, 0); c.Scale(-1, 1); break;
            case SKEncodedOrigin.BottomRight: c.Translate(w, h); c.RotateDegrees(180); break;
            case SKEncodedOrigin.BottomLeft: c.Translate(0, h); c.Scale(1, -1); break;
            case SKEncodedOrigin.RightTop: c.Translate(w, 0); c.RotateDegrees(90); break;
            case SKEncodedOrigin.LeftBottom: c.Translate(0, h); c.RotateDegrees(-90); break;
            case SKEncodedOrigin.LeftTop: c.Translate(w, 0); c.Scale(-1, 1); c.Translate(w, 0); c.RotateDegrees(90); break;
            case SKEncodedOrigin.RightBottom: c.Translate(w, 0); c.Scale(-1, 1); c.Translate(0, h); c.RotateDegrees(-90); break;
            default: break;
        }
    }
}
