using System;
using System.IO;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Platform;
using QRCoder;
using SkiaSharp;

namespace ZalvoVo.Desktop.Features.People.Detail;

/// <summary>
/// Picture work for the detail dialog - QR codes, avatar loading, and preparing an
/// upload - confined here because it is all cross-platform library calls and none
/// of it belongs in the UI code.
/// </summary>
internal static class PersonDetailImages
{
    public static byte[] QrPng(string text, int pixelsPerModule)
    {
        using var gen = new QRCodeGenerator();
        // Error correction level M lets a reader recover roughly 15% of damaged codewords.
        // pixelsPerModule is the edge length in pixels of one module.
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(data).GetGraphic(pixelsPerModule);
    }

    public static Bitmap? ToBitmap(byte[]? png)
    {
        // Null or empty input returns null without a decode attempt.
        if (png is not { Length: > 0 }) return null;
        try
        {
            using var s = new MemoryStream(png);
            return new Bitmap(s);
        }
        catch (Exception ex)
        {
            // A corrupt or unsupported image is logged and returns null rather than throwing into
            // the dialog.
            Log.Warn("person-detail: bitmap decode failed: " + ex.Message);
            return null;
        }
    }

    public static Task<Bitmap?> LoadAvatarAsync(string url) => RemoteImages.LoadAsync(url);

    /// <summary>
    /// Downscale (to maxSide) and JPEG-encode an avatar from raw bytes. Avalonia's
    /// Bitmap cannot encode JPEG - only PNG and WebP - so SkiaSharp does this. Decode
    /// honours EXIF orientation, which phone cameras normally record rather than bake
    /// in; an un-oriented portrait shot would otherwise upload sideways.
    /// </summary>
    public static (string Base64, string ContentType)? PrepareUpload(byte[] original, int maxSide = 512)
    {
        try
        {
            using var codec = SKCodec.Create(new MemoryStream(original));
            // Null when the bytes are not a format Skia recognises.
            if (codec is null) return null;
            // Pixels come out as stored, unrotated, while the codec still exposes EncodedOrigin
            // for Orient to apply.
            using var decoded = SKBitmap.Decode(codec);
            if (decoded is null) return null;

            // Orient returns null when no rotation is needed, so src falls back to the decoded
            // bitmap.
            using var oriented = Orient(decoded, codec.EncodedOrigin);
            var src = oriented ?? decoded;

            // This only shrinks, never enlarges. A 4032×3024 photo with maxSide 512 scales by
            // 0.127 to 512×384.
            var scale = Math.Max(src.Width, src.Height) > maxSide
                ? (float)maxSide / Math.Max(src.Width, src.Height)
                : 1f;
            // Truncation can reach 0 on an extreme aspect ratio: 10000×3 gives height 0. Math.Max
            // keeps both sides at least 1.
            var w = Math.Max(1, (int)(src.Width * scale));
            var h = Math.Max(1, (int)(src.Height * scale));

            // Resized only when shrinking; otherwise the source is encoded at its own size.
            using var resized = scale < 1f
                ? src.Resize(new SKImageInfo(w, h), SKFilterQuality.High)
                : null;
            var final = resized ?? src;

            using var image = SKImage.FromBitmap(final);
            // JPEG at quality 85. A null encode result returns null.
            using var encoded = image.Encode(SKEncodedImageFormat.Jpeg, 85);
            if (encoded is null) return null;
            return (Convert.ToBase64String(encoded.ToArray()), "image/jpeg");
        }
        catch (Exception ex)
        {
            // A thrown failure is logged and returns null, the same result as the unlogged early
            // returns above.
            Log.Warn("person-detail: could not prepare photo: " + ex.Message);
            return null;
        }
    }

    /// <summary>Rotate per the EXIF tag so the uploaded image shows upright everywhere.</summary>
    private static SKBitmap? Orient(SKBitmap src, SKEncodedOrigin origin)
    {
        // Only the three pure rotations are handled. TopLeft and the mirrored origins give 0 and
        // pass through unchanged.
        int angle = origin switch
        {
            SKEncodedOrigin.BottomRight => 180,
            SKEncodedOrigin.RightTop => 90,
            SKEncodedOrigin.LeftBottom => 270,
            _ => 0,
        };
        if (angle == 0) return null;

        // Quarter turns swap the sides, so a 4032×3024 source under RightTop becomes 3024×4032.
        bool transpose = angle is 90 or 270;
        var outBmp = new SKBitmap(transpose ? src.Height : src.Width,
                                  transpose ? src.Width : src.Height);
        using var canvas = new SKCanvas(outBmp);
        // The order matters. Move the origin to the output centre, rotate, then offset by half the
        // source, so its centre lands on the output centre and nothing is clipped.
        canvas.Translate(outBmp.Width / 2f, outBmp.Height / 2f);
        canvas.RotateDegrees(angle);
        canvas.Translate(-src.Width / 2f, -src.Height / 2f);
        canvas.DrawBitmap(src, 0, 0);
        // The caller owns the new bitmap and disposes it.
        return outBmp;
    }
}

/// <summary>GET /api/people - the hub's All Users list.</summary>
internal sealed class PeopleListResponse
{
    public System.Collections.Generic.List<ZalvoVo.Desktop.Models.HubPerson> People { get; set; } = new();
}

/// <summary>GET /api/people/brands - brand choices for the bulk CSV brand-change step.</summary>
internal sealed class BrandsListResponse
{
    public System.Collections.Generic.List<ZalvoVo.Desktop.Models.HubBrand> Brands { get; set; } = new();
}

/// <summary>GET /api/people/locations - the bulk site-change's location step.</summary>
internal sealed class LocationsListResponse
{
    public System.Collections.Generic.List<ZalvoVo.Desktop.Models.HubLocation> Locations { get; set; } = new();
}

/// <summary>POST /api/people/{id}/generate-badge - the manual "Generate Badge" button.</summary>
internal sealed class BadgeResponse
{
    public bool Ok { get; set; }
    public string? BadgeCode { get; set; }
    public string? VerifyUrl { get; set; }
}

/// <summary>POST /api/people/{id}/reset-mfa.</summary>
internal sealed class MfaResetResponse
{
    public bool Ok { get; set; }
    public int FactorsRemoved { get; set; }
}

/// <summary>POST /api/people/{id}/send-password-reset.</summary>
internal sealed class PasswordResetResponse
{
    public bool Ok { get; set; }
    public bool EmailSent { get; set; }
}

/// <summary>POST /api/people/{id}/generate-photo and .../remove-photo.</summary>
internal sealed class PhotoResponse
{
    public bool Ok { get; set; }
    public string? AvatarUrl { get; set; }
}

/// <summary>GET /api/user-permissions/{id} and .../effective/{id}.</summary>
internal sealed class PermissionsResponse
{
    public bool Ok { get; set; }
    public System.Collections.Generic.List<string>? Permissions { get; set; }
}

/// <summary>GET /api/face/status/{id}: whether the person has a face enrolled to sign in with.</summary>
internal sealed class FaceStatusResponse
{
    public bool Ok { get; set; }
    public bool Enrolled { get; set; }
}

/// <summary>One row of hub_user_permissions.</summary>
internal sealed class PermissionsRow
{
    [JsonPropertyName("permissions")] public System.Collections.Generic.List<string>? Permissions { get; set; }
}

/// <summary>GET /api/system-settings/:key. <c>Value</c> is the dynamic-typedef round-trip shape.</summary>
internal sealed class SystemSettingRow
{
    [JsonPropertyName("key")] public string? Key { get; set; }
    /// <summary>Raw JSON: the underlying type is whatever the key is typed as server-side.</summary>
    [JsonPropertyName("value")] public System.Text.Json.JsonElement? Value { get; set; }
}
