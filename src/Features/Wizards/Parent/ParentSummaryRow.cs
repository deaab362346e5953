namespace ZalvoVo.Desktop.Features.Wizards.Parent;

/// <summary>
/// A row of the wizard's summary panel. The <c>Label</c> and the <c>Value</c> travel separately.
/// </summary>
public sealed record ParentSummaryRow(string Label, string Value, bool IsMuted = false);
