using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Config;

namespace ZalvoVo.Desktop.Features.Auth;

/// <summary>
/// The sign-in gate: one card holds the brand lockup, a notice banner and the
/// current step. The card re-margins to the window size; the step content
/// cross-fades on change.
/// </summary>
public partial class SignInView : UserControl {
    /// <summary>
    /// Keep in step with the card's Width and Margin in the XAML.
    /// </summary>
    private const double CardWidth = 500, Gutter = 32;

    public SignInView() {
        InitializeComponent();
        // A size handler keeps one source of truth for the gutters and the
        // compact rules.
        SizeChanged += (_, e) => ApplyLayout(e.NewSize);
        // Read once here, so a later reduced-motion change applies only to a new view; missing
        // settings keep the cross-fade.
        FlowHost.PageTransition = Svc.Settings?.ReducedMotion == true
            ? null : new CrossFade(System.TimeSpan.FromMilliseconds(140));
    }

    // DataContext can arrive after the first layout pass — re-margin then.
    protected override void OnDataContextChanged(System.EventArgs e) {
        base.OnDataContextChanged(e);
        ApplyLayout(Bounds.Size);
    }

    private void ApplyLayout(Size size) {
        double w = size.Width;
        double gutter = w < 560 ? 16 : Gutter;
        // Short windows drop the extra vertical gutter so the card and the
        // footer fit in one viewport.
        double top = size.Height is > 0 and < 760 ? 12 : gutter;
        // Extra bottom room so the footer below the card never overlaps it.
        Card.Margin = new Thickness(gutter, top, gutter, top + 36);
        // Clamped to 300–500: a 460-wide window gives 460 − 2×16 = 428, and below 332 the card
        // stays 300 wide anyway.
        Card.Width = System.Math.Max(300, System.Math.Min(CardWidth, w - gutter * 2));
        Card.Padding = w < 560 ? new Thickness(24, 26, 24, 24) : new Thickness(40, 36, 40, 34);
    }
}
