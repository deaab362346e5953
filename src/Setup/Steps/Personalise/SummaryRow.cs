using Material.Icons;

namespace ZalvoVo.Desktop.Setup.Steps.Personalise;

/// <summary>One line of the setup summary: what was chosen, with an optional detail under it.
/// Mono shows the value in the monospaced face (a folder path).</summary>
public sealed record SummaryRow(MaterialIconKind Icon, string Label, string Value, string? Detail = null, bool Mono = false)
{
    public bool HasDetail => !string.IsNullOrEmpty(Detail);
}
