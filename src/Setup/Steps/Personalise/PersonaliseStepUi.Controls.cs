using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZalvoVo.Desktop.Setup.Steps.Personalise;

/// <summary>
/// Two-pane arrangement: when the available width reaches <see cref="Breakpoint"/>, the first child
/// (Main) is pinned to the left and the second child (Side) sticks to the right at the fixed
/// <see cref="SideWidth"/>. Below the breakpoint they are stacked vertically, separated by
/// <see cref="Spacing"/>.
///
/// In the wide layout, Main is measured and arranged in whatever is left beside Side
/// (<c>width − SideWidth − Spacing</c>).
/// </summary>
public sealed class SplitPane : Panel
{
    public static readonly StyledProperty<double> BreakpointProperty =
        AvaloniaProperty.Register<SplitPane, double>(nameof(Breakpoint), 860);

    public static readonly StyledProperty<double> SideWidthProperty =
        AvaloniaProperty.Register<SplitPane, double>(nameof(SideWidth), 300);

    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<SplitPane, double>(nameof(Spacing), 24);

    /// <summary>
    /// Off (the default): when stacked, Main is placed above Side. On: Side is placed on top and
    /// Main underneath. The wide layout is unaffected.
    /// </summary>
    public static readonly StyledProperty<bool> SideFirstWhenStackedProperty =
        AvaloniaProperty.Register<SplitPane, bool>(nameof(SideFirstWhenStacked));

    static SplitPane()
    {
        // SideFirstWhenStacked only changes arrangement, but registering it here still makes a
        // toggle invalidate measure, which also re-runs arrange.
        AffectsMeasure<SplitPane>(BreakpointProperty, SideWidthProperty, SpacingProperty, SideFirstWhenStackedProperty);
    }

    public bool SideFirstWhenStacked
    {
        get => GetValue(SideFirstWhenStackedProperty);
        set => SetValue(SideFirstWhenStackedProperty, value);
    }

    public double Breakpoint
    {
        get => GetValue(BreakpointProperty);
        set => SetValue(BreakpointProperty, value);
    }

    public double SideWidth
    {
        get => GetValue(SideWidthProperty);
        set => SetValue(SideWidthProperty, value);
    }

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    // The first two visible children. A missing or hidden child reads as null, so a lone Main
    // simply takes the full width; see MeasureOverride/ArrangeOverride.
    private Control? Main => Children.Count > 0 && Children[0].IsVisible ? Children[0] : null;
    /// <summary>
    /// Only the first two children take part. Any further children are never measured or arranged.
    /// </summary>
    private Control? Side => Children.Count > 1 && Children[1].IsVisible ? Children[1] : null;

    /// <summary>
    /// True when the width is finite, at least <see cref="Breakpoint"/>, and there is a Side to pin.
    /// </summary>
    private bool IsWide(double width) => !double.IsInfinity(width) && width >= Breakpoint && Side is not null;

    protected override Size MeasureOverride(Size availableSize)
    {
        var width = availableSize.Width;

        // An infinite width, such as inside a horizontal ScrollViewer, always falls through to the
        // stacked layout.
        if (IsWide(width))
        {
            // Main gets whatever is left after the fixed Side and the spacing; Side gets SideWidth.
            Main?.Measure(new Size(System.Math.Max(0, width - SideWidth - Spacing), double.PositiveInfinity));
            // IsWide guarantees Side is non-null here.
            Side!.Measure(new Size(SideWidth, double.PositiveInfinity));
            // The panes sit side by side, so the taller one sets the height.
            return new Size(width, System.Math.Max(Main?.DesiredSize.Height ?? 0, Side!.DesiredSize.Height));
        }

        // Narrow: both children get the full width and are stacked.
        Main?.Measure(new Size(width, double.PositiveInfinity));
        Side?.Measure(new Size(width, double.PositiveInfinity));
        var mainDesired = Main?.DesiredSize.Height ?? 0;
        var sideDesired = Side?.DesiredSize.Height ?? 0;
        // The gap only counts when both panes are present.
        var spacing = Main is not null && Side is not null ? Spacing : 0;

        return new Size(
            double.IsInfinity(width) ? System.Math.Max(Main?.DesiredSize.Width ?? 0, Side?.DesiredSize.Width ?? 0) : width,
            mainDesired + spacing + sideDesired);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var width = finalSize.Width;

        if (IsWide(width))
        {
            // Clamped to 0 if Breakpoint is set below SideWidth + Spacing. With width 900,
            // SideWidth 300 and Spacing 24, Main gets 576.
            var mainWidth = System.Math.Max(0, width - SideWidth - Spacing);

            // Main pinned left in the remaining band, Side pinned right at SideWidth.
            Main?.Arrange(new Rect(0, 0, mainWidth, Main.DesiredSize.Height));
            // With the same numbers, Side starts at 600, leaving the 24 gap after Main's 576.
            Side!.Arrange(new Rect(width - SideWidth, 0, SideWidth, Side.DesiredSize.Height));
            return finalSize;
        }

        // Narrow: SideFirstWhenStacked picks which child goes on top; both span the full width.
        var mainSlotChild = SideFirstWhenStacked ? Side : Main;
        var sideSlotChild = SideFirstWhenStacked ? Main : Side;

        var top = 0.0;

        if (mainSlotChild is not null)
        {
            mainSlotChild.Arrange(new Rect(0, 0, width, mainSlotChild.DesiredSize.Height));
            // If only the side slot is filled, top stays 0, so there is no leading gap.
            top = mainSlotChild.DesiredSize.Height + Spacing;
        }

        sideSlotChild?.Arrange(new Rect(0, top, width, sideSlotChild.DesiredSize.Height));

        return finalSize;
    }
}
