namespace ZalvoVo.Desktop.Features.Wizards.Parent;

/// <summary>
/// Fila del panel de resumen del asistente. El <c>Label</c> y el <c>Value</c> viajan por separado.
/// </summary>
public sealed record ParentSummaryRow(string Label, string Value, bool IsMuted = false);
