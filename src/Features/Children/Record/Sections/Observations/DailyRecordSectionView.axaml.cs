/*
 * Avalonia user control whose constructor only loads the layout defined in its XAML.
 */
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;

public partial class DailyRecordSectionView : UserControl
{
    public DailyRecordSectionView()
    {
        InitializeComponent();
    }
}
