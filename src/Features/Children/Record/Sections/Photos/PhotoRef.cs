using ZalvoVo.Desktop.Core.Platform;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Photos;

/// <summary>Where one photo's bytes come from, and the key its decoded images are kept under.</summary>
public abstract class PhotoRef
{
    public abstract string Key { get; }

    /// <summary>False when there is no file to fetch at all.</summary>
    public virtual bool HasSource => true;

    /// <summary>The stored file as it is; null when it cannot be had.</summary>
    public abstract Task<byte[]?> FetchAsync(CancellationToken ct);
}

/// <summary>A photo at a URL the backend serves (the child's main photo).</summary>
internal sealed class UrlPhotoRef(string url) : PhotoRef
{
    public override string Key => url;
    public override bool HasSource => RemoteImages.IsAllowed(url);
    public override Task<byte[]?> FetchAsync(CancellationToken ct) => RemoteImages.BytesAsync(url);
}

/// <summary>A <c>child_photos</c> row, reached through the display path in use (<see cref="ChildPhotoUrls.Current"/>).</summary>
internal sealed class GalleryPhotoRef(ChildPhotoRow row) : PhotoRef
{
    public override string Key => ChildPhotoUrls.Current.CacheKey(row);

    public override bool HasSource => ChildPhotoUrls.CleanPath(row.ImagePath) is not null || ChildPhotoUrls.IsOurs(row.ImageUrl);

    public override async Task<byte[]?> FetchAsync(CancellationToken ct)
        => await ChildPhotoUrls.Current.UrlForAsync(row, ct) is { } url ? await RemoteImages.BytesAsync(url) : null;
}
