/*
 * Delegates child photo loading to RemoteImages.LoadAsync, with a default decode width of 192.
 */
using Avalonia.Media.Imaging;
using ZalvoVo.Desktop.Core.Platform;

namespace ZalvoVo.Desktop.Features.Parent.Children;

internal static class PcPhotos {
    public static Task<Bitmap?> LoadAsync(string url, int decodeWidth = 192)
        => RemoteImages.LoadAsync(url, decodeWidth);
}
