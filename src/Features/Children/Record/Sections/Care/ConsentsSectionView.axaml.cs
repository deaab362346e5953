/*
 * Avalonia code-behind that builds this user control from its XAML markup.
 */
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Care;

public partial class ConsentsSectionView : UserControl
{
    public ConsentsSectionView()
    {
        // Loads the markup; the control has no content until this runs.
        InitializeComponent();
    }
}
