using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using ZalvoVo.Desktop.Core.Platform;

namespace ZalvoVo.Desktop.Features.Admin.Visitors;

/// <summary>The visitor snaps.</summary>
internal static class VisitorPhotos
{
    /// <summary>One snap, loaded at 240px.</summary>
    public static Task<Bitmap?> LoadAsync(string url) =>
        RemoteImages.LoadAsync(url, 240);
}
