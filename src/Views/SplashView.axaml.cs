using Avalonia.Controls;

namespace ZalvoVo.Desktop.Views;

/// <summary>Shown while the root view model routes.</summary>
public partial class SplashView : UserControl
{
    public SplashView() => InitializeComponent();
}
