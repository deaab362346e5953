/*
 * Avalonia user control whose constructor builds its markup-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Safeguarding;

public partial class IncidentsSectionView : UserControl
{
    public IncidentsSectionView()
    {
        InitializeComponent();
    }
}
