using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZalvoVo.Desktop.Features.Home;

/// <summary>Code-behind is required by the Avalonia XAML compiler; the view is markup-only.</summary>
public partial class FamilyDashboardView : UserControl
{
    public FamilyDashboardView()
    {
        // Without this load the markup never attaches and the view stays empty.
        InitializeComponent();
    }
}
