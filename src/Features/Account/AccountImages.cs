using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Platform;

namespace ZalvoVo.Desktop.Features.Account;

/// <summary>Loads a signed photo URL into a <see cref="Bitmap"/>. Thin wrapper over <see cref="RemoteImages"/>, kept so
/// the account screens do not each reach into Core.</summary>
public static class AccountImages
{
    /// <summary>The person's avatar.</summary>
    public static Task<Bitmap> LoadAsync(string url, int decodeWidth = 256) => RemoteImages.LoadAsync(url, decodeWidth);

    /// <summary>Bytes the account screen already holds, e.g. a photo just picked, so the preview is immediate.</summary>
    public static Bitmap FromBytes(byte[] bytes, int decodeWidth = 256)
    {
        // A null array or bytes that are not an image are logged and return null, so callers must
        // cope with having no preview.
        try
        {
            using var ms = new MemoryStream(bytes);
            // Only the width is fixed. The height follows the picture's aspect ratio.
            return Bitmap.DecodeToWidth(ms, decodeWidth, BitmapInterpolationMode.HighQuality);
        }
        catch (Exception ex)
        {
            Log.Warn($"account: avatar bytes could not be decoded: {ex.Message}");
            return null;
        }
    }
}
