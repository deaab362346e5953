using Avalonia.Media.Imaging;
using ZalvoVo.Desktop.Core.Platform;

namespace ZalvoVo.Desktop.Features.People.List;

/// <summary>
/// Loads people avatars for the directory grid — now a thin wrapper over
/// <see cref="RemoteImages"/>, the app-wide in-memory-cached loader.
/// </summary>
internal static class AvatarLoader
{
    /// <summary>
    /// Every directory avatar is requested with the same decode size of 64.
    /// </summary>
    public static Task<Bitmap?> LoadAsync(string url)
        => RemoteImages.LoadAsync(url, decodeSize: 64);
}
