using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZalvoVo.Desktop.Setup.Engine;

/// <summary>
/// The shared wizard frame. Every step renders into the content card at the bottom; the frame
/// supplies the icon, the eyebrow, the title and the optional description above it,
/// capped in width so text never stretches across a full-screen window.
/// </summary>
public partial class SetupStepFrameView : UserControl
{
    public SetupStepFrameView()
    {
        InitializeComponent();

        // Keep the content pleasant on both a default window and fullscreen: a thinner margin when
        // the window is narrow, picked from the measured size rather than media queries.
        SizeChanged += (_, e) =>
        {
            // Width is this control's own, not the window's; below 700 the side margins drop from
            // 52 to 32.
            var narrow = e.NewSize.Width < 700;
            // The wide values match the XAML default, so widening restores the original margin.
            Column.Margin = narrow ? new Avalonia.Thickness(32, 32, 32, 24)
                                   : new Avalonia.Thickness(52, 44, 52, 28);
        };
    }
}
