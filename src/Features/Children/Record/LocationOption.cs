using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.Children.Record;

/// <summary>One selectable location in the location picker.</summary>
public sealed record LocationOption(string Id, string Name)
{
    /// <summary>
    /// The picker renders each item through ToString, so it shows Name.
    /// </summary>
    public override string ToString() => Name;
}
