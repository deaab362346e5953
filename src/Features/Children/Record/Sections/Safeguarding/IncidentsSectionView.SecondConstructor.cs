using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Safeguarding;

/// <summary>
/// Safeguarding incidents section — one row per incident with a body map, date label,
/// title + detail, who, and a coloured tag.
/// </summary>
public partial class IncidentsSectionView : UserControl
{
    /// <summary>
    /// Loads the paired markup; without it the view has no rows or styles.
    /// </summary>
    public IncidentsSectionView() => AvaloniaXamlLoader.Load(this);
}
