namespace ZalvoVo.Desktop.Features.People.List;

/// <summary>What a brand picker entry means.</summary>
public enum BrandOptionKind
{
    /// <summary>A real brand from the roster.</summary>
    Brand,
    /// <summary>No brand — filter to invitations that never resolved one.</summary>
    NoBrand,
    /// <summary>Every brand — the admin default.</summary>
    All,
}

/// <summary>
/// One entry in the directory's brand picker. Matching is typed on the row's
/// <see cref="BrandId"/> — never a display name — so a person whose brand id
/// is empty sits under "No brand".
/// </summary>
public sealed class BrandOption
{
    /// <summary>
    /// Kind defaults to Brand. The All and NoBrand entries are created with a null id.
    /// </summary>
    public BrandOption(string? id, string name, BrandOptionKind kind = BrandOptionKind.Brand)
    {
        Id = id;
        Name = name;
        Kind = kind;
    }

    /// <summary>The brand id this option filters to; null for the sentinels.</summary>
    public string? Id { get; }

    public string Name { get; }

    public BrandOptionKind Kind { get; }

    /// <summary>
    /// NoBrand treats null and empty ids alike. Brand ids compare ordinally ignoring case, so
    /// upper-case ids still match. A Brand option with a null id matches only rows whose id is also
    /// null.
    /// </summary>
    public bool Matches(PersonRow row) => Kind switch
    {
        BrandOptionKind.All => true,
        BrandOptionKind.NoBrand => string.IsNullOrEmpty(row.BrandId),
        _ => string.Equals(row.BrandId, Id, StringComparison.OrdinalIgnoreCase),
    };

    public override string ToString() => Name;
}
