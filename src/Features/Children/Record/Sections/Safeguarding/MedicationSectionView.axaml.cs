/*
 * Avalonia user control that loads its XAML markup, then passes itself to a new SectionLifetime.
 */
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Safeguarding;

public partial class MedicationSectionView : UserControl
{
    public MedicationSectionView()
    {
        InitializeComponent();
        new SectionLifetime(this);
    }
}
