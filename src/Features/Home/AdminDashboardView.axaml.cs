using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Home;

/// <summary>The admin home — code-behind only as a XAML host.</summary>
public partial class AdminDashboardView : UserControl
{
    public AdminDashboardView()
    {
        // Loads the paired AXAML markup; without it the view stays empty.
        InitializeComponent();
    }
}
