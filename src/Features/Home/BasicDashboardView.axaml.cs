/*
 * Code-behind for the basic dashboard view, which only loads its markup.
 */
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Home;

public partial class BasicDashboardView : UserControl
{
    public BasicDashboardView() => InitializeComponent();
}
