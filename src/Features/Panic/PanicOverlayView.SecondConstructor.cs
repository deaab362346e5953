/*
 * Builds the overlay control, hidden at start in panic mock auto-pair mode, then loads its markup
 * and registers the scrim.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using ZalvoVo.Desktop.Core.DesktopHost;

namespace ZalvoVo.Desktop.Features.Panic;

public partial class PanicOverlayView : UserControl
{
    public PanicOverlayView()
    {
        if (DesktopHostRuntime.PanicMockAutoPair)
        {
            IsVisible = false;
        }
        InitializeComponent();
        RegisterScrim();
    }
}
