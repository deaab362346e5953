namespace ZalvoVo.Desktop.Features.Children.AboutMeEditor;

/// <summary>
/// The <c>children.update</c> body of the editor: the changed fields only. Null leaves a column
/// alone (and is not sent), "" clears it, and a birthday part of 0 clears the birthday.
/// </summary>
public sealed class AboutMeUpdate
{
    public string childId { get; init; } = "";
    public string? allergies { get; init; }
    public string? medication { get; init; }
    public string? diagnosis { get; init; }
    public string? likes { get; init; }
    public string? dislikesTriggers { get; init; }
    public string? emergencyContactName { get; init; }
    public string? emergencyContactPhone { get; init; }
    public int? birthDay { get; init; }
    public int? birthMonth { get; init; }

    /// <summary>Whether any field besides the child's id is sent.</summary>
    public bool HasChanges() => allergies is not null || medication is not null || diagnosis is not null
        || likes is not null || dislikesTriggers is not null || emergencyContactName is not null
        || emergencyContactPhone is not null || birthDay is not null || birthMonth is not null;
}

/// <summary>One birthday choice: a day or month number, or null for "none".</summary>
public sealed record AboutMeOption(int? Value, string Label)
{
    public override string ToString() => Label;
}

/// <summary>A roster row as kept in the cache for offline starts.</summary>
public sealed class AboutMeCachedChild
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Status { get; set; }
    public string? BrandId { get; set; }
    public string? LocationId { get; set; }
    public bool? HasDetails { get; set; }
}
