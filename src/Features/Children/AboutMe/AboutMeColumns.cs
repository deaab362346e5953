using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
namespace ZalvoVo.Desktop.Features.Children.AboutMe;

/// <summary>
/// Two columns when the panel is wide enough, one stacked column when it is not. The first
/// child is the main column, the second the side column. In the wide layout both are
/// measured against their own column width; when narrow they stack with <see cref="Spacing"/>
/// between them, and the side column may be hidden altogether.
/// </summary>
public sealed class AboutMeColumns : Panel
{
    /// <summary>Width of the SIDE column (the second child). 0 splits the two EQUALLY.</summary>
    public static readonly StyledProperty<double> SideWidthProperty =
        AvaloniaProperty.Register<AboutMeColumns, double>(nameof(SideWidth), 300);

    /// <summary>The gap between the columns and between stacked cards.</summary>
    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<AboutMeColumns, double>(nameof(Spacing), 20);

    /// <summary>The available width AT OR ABOVE which both cells share a row. Below it the
    /// cells stack.</summary>
    public static readonly StyledProperty<double> CollapseBelowProperty =
        AvaloniaProperty.Register<AboutMeColumns, double>(nameof(CollapseBelow), 880);

    /// <summary>Hide the side column entirely while cells stack. Off by default.</summary>
    public static readonly StyledProperty<bool> HideSideWhenNarrowProperty =
        AvaloniaProperty.Register<AboutMeColumns, bool>(nameof(HideSideWhenNarrow));

    /// <summary>
    /// A change to any of these four properties re-measures the panel.
    /// </summary>
    static AboutMeColumns()
    {
        AffectsMeasure<AboutMeColumns>(SideWidthProperty, SpacingProperty,
            CollapseBelowProperty, HideSideWhenNarrowProperty);
    }

    /// <summary>Width of the SIDE column (the second child).</summary>
    public double SideWidth { get => GetValue(SideWidthProperty); set => SetValue(SideWidthProperty, value); }

    /// <summary>The gap between the columns and between stacked cards.</summary>
    public double Spacing { get => GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }

    /// <summary>The availability AT OR ABOVE which both cells share a row.</summary>
    public double CollapseBelow { get => GetValue(CollapseBelowProperty); set => SetValue(CollapseBelowProperty, value); }

    /// <summary>Hide the SIDE column while cells stack.</summary>
    public bool HideSideWhenNarrow { get => GetValue(HideSideWhenNarrowProperty); set => SetValue(HideSideWhenNarrowProperty, value); }

    // The main and side column, by ORDER rather than by name - fewer than two visible
    // children degrade to ONE column instead of throwing.
    private Control? Main => Children.Count > 0 && Children[0].IsVisible ? Children[0] : null;
    /// <summary>
    /// A hidden child counts as absent, so a hidden side column leaves a single stacked column.
    /// </summary>
    private Control? Side => Children.Count > 1 && Children[1].IsVisible ? Children[1] : null;

    /// <summary>
    /// An infinite width never counts as wide. With the default 880, a width of 880 shares a row
    /// and 879 stacks.
    /// </summary>
    private bool Wide(double w) => !double.IsInfinity(w) && w >= CollapseBelow;

    // (main, side) widths in the WIDE layout. SideWidth 0 splits the two EQUALLY.
    private ( double Main, double Side) Widths(double w) => SideWidth > 0
        ? (Math.Max(0, w - SideWidth - Spacing), SideWidth)
        : ((Math.Max(0, w - Spacing) / 2), (Math.Max(0, w - Spacing) / 2));

    protected override Size MeasureOverride(Size available)
    {
        var w = available.Width;
        var main = Main;
        var side = Side;

        // Two columns need both children visible and a wide, finite width.
        if (main is not null && side is not null && Wide(w))
        {
            // With width 1000, Spacing 20 and SideWidth 300, the main column gets 680. With
            // SideWidth 0, each column gets 490. Any SideWidth not above 0 splits equally, and the
            // main width never goes below 0.
            var (mainW, sideW) = Widths(w);

            // Measured against ITS OWN column width, unbounded vertically.
            main.Measure(new Size(mainW, double.PositiveInfinity));
            side.Measure(new Size(sideW, double.PositiveInfinity));
            // The panel takes the whole available width and the height of the taller column.
            return new Size(w, Math.Max(main.DesiredSize.Height, side.DesiredSize.Height));
        }

        // This applies only with both columns present. A lone side column still stacks.
        if (side is not null && main is not null && HideSideWhenNarrow)
        {
            side.Measure(new Size(0, 0)); // reset its DesiredSize so a later re-show is genuine
            side = null;
        }

        var height = 0d;
        var maxWidth = 0d;
        foreach (var child in (Control?[])[main, side])
        {
            if (child is null) continue;
            child.Measure(new Size(w, double.PositiveInfinity));
            // Spacing goes only between cards, so heights of 200 and 150 give 370.
            if (height > 0) height += Spacing;
            height += child.DesiredSize.Height;
            maxWidth = Math.Max(maxWidth, child.DesiredSize.Width);
        }

        // An unbounded width has no sensible "fill the bounded one", so the stack takes its widest
        // card.
        return new Size(double.IsInfinity(w) ? maxWidth : w, height);
    }

    // The empty clip applied to a hidden side column.
    private static readonly RectangleGeometry Hidden = new(new Rect(0, 0, 0, 0));

    protected override Size ArrangeOverride(Size final)
    {
        var w = final.Width;
        var main = Main;
        var side = Side;

        if (main is not null && side is not null && Wide(w))
        {
            var (mainW, sideW) = Widths(w);
            // The main column fills the final height. The side column keeps its desired height and
            // does not stretch.
            main.Arrange(new Rect(0, 0, mainW, final.Height));
            // This clears the empty clip that a narrow layout may have left on the side column.
            side.Clip = null;
            side.Arrange(new Rect(mainW + Spacing, 0, sideW, side.DesiredSize.Height));
            return final;
        }

        // Narrow with HideSideWhenNarrow: the side column is clipped away and given no room.
        if (side is not null && main is not null && HideSideWhenNarrow)
        {
            side.Clip = Hidden;
            side.Arrange(new Rect(0, 0, 0, 0));
            side = null;
        }

        var y = 0d;
        foreach (var child in (Control?[])[main, side])
        {
            if (child is null) continue;
            // This drops any clip left from an earlier narrow pass.
            child.Clip = null;
            child.Arrange(new Rect(0, y, w, child.DesiredSize.Height));
            y += child.DesiredSize.Height + Spacing;
        }
        return final;
    }
}
