/*
 * Avalonia user control code-behind whose visual content is defined in the paired XAML markup.
 */
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Home;

public partial class HrDashboardView : UserControl
{
    public HrDashboardView()
    {
        // Builds the controls declared in XAML; must run before any of them are used.
        InitializeComponent();
    }
}
