using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZalvoVo.Desktop.Features.ParentHome;

/// <summary>
/// Bindings expect a ParentNotificationsVm DataContext.
/// </summary>
public class ParentNotificationsPageView : UserControl
{
    public ParentNotificationsPageView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the paired .axaml markup.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
