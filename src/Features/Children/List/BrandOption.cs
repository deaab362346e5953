namespace ZalvoVo.Desktop.Features.Children.List;

/// <summary>
/// One choice in the brand column's editing dropdown: the brand's id and its display name.
/// The sentinel entry (<see cref="NoBrand"/>) stands for "no brand".
/// </summary>
public sealed record BrandOption(string Id, string Label)
{
    /// <summary>Sentinel used as the dropdown's value when a child has no brand set.</summary>
    public const string NoBrand = "__no_brand__";
    /// <summary>
    /// Returns the label so a dropdown rendering items through ToString shows the brand name.
    /// </summary>
    public override string ToString() => Label;
}
