namespace ZalvoVo.Backend.Areas;

/// <summary>
/// About Me: the sheets read the children table (the care columns, paged REST reads), the
/// locations, and <c>children.detail/update</c> of ChildrenArea. Seeded photos
/// (<c>seed.d/aboutme.json</c>) name their storage path; they are served on the stand-in's own
/// address once it has started.
/// </summary>
public sealed class AboutMeArea : IArea
{
    public void Map(Registry r)
        => r.Stand.App.Lifetime.ApplicationStarted.Register(() => r.Store.Write(tx =>
        {
            foreach (var row in tx.Rows("children"))
                if (Store.Text(row["photo_url"]) is { } p && p.StartsWith("/storage/", StringComparison.Ordinal))
                    row["photo_url"] = r.Stand.Url + p;
            return 0;
        }));
}
