/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Home;

public partial class StaffDashboardView : UserControl
{
    public StaffDashboardView()
    {
        InitializeComponent();
    }
}
