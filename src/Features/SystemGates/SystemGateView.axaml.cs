using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.SystemGates;

/// <summary>The maintenance and launch-lock screen.</summary>
public partial class SystemGateView : UserControl
{
    public SystemGateView() => InitializeComponent();
}
