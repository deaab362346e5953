/*
 * Avalonia user control whose content comes entirely from its paired markup.
 */
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;

public partial class MoodSectionView : UserControl
{
    /// <summary>
    /// Loads the markup's visual tree; named children exist only after this.
    /// </summary>
    public MoodSectionView() => InitializeComponent();
}
