/*
 * Avalonia user control that loads its markup, then passes itself to a new SectionLifetime.
 */
using Avalonia.Controls;
using ZalvoVo.Desktop.Features.Children.Record.Sections;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Safeguarding;

public partial class IncidentsSectionView : UserControl
{
    public IncidentsSectionView()
    {
        InitializeComponent();
        // The SectionLifetime instance is discarded, not kept in a field.
        _ = new SectionLifetime(this);
    }
}
