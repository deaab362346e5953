using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZalvoVo.Desktop.Features.ParentHome;

/// <summary>
/// Bindings expect a ParentNotificationsPageViewModel DataContext.
/// </summary>
public partial class ParentNotificationsPageView : UserControl
{
    public ParentNotificationsPageView()
    {
        this.InitializeComponent();
    }
}
