namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Photos;

/// <summary>One way to turn a <c>child_photos</c> row into a URL to display.</summary>
internal interface IChildPhotoUrlSource
{
    ValueTask<string?> UrlForAsync(ChildPhotoRow row, CancellationToken ct);

    /// <summary>The key a loaded image is kept under.</summary>
    string CacheKey(ChildPhotoRow row);
}
