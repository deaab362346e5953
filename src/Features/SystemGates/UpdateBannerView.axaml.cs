using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.SystemGates;

/// <summary>
/// Dismissible Update Available banner.
/// </summary>
public partial class UpdateBannerView : UserControl
{
    /// <summary>
    /// Bindings, including root IsVisible, resolve against the inherited DataContext; none is set
    /// here.
    /// </summary>
    public UpdateBannerView() => InitializeComponent();
}
