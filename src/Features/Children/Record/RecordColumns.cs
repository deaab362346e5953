using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace ZalvoVo.Desktop.Features.Children.Record;

/// <summary>
/// Two-column body for the child record page: a flexible main column and a
/// fixed-width side column.
///
/// <para>Below <see cref="CollapseBelow">CollapseBelow</see> the columns
/// stack vertically, main first then side. Children beyond the first two
/// are arranged with an empty rectangle.</para>
/// </summary>
public sealed class RecordColumns : Panel
{
    /// <summary>The side column's fixed width in dp.</summary>
    public static readonly StyledProperty<double> SideWidthProperty =
        AvaloniaProperty.Register<RecordColumns, double>(nameof(SideWidth), 360);

    /// <summary>Gap between the columns, horizontal or vertical.</summary>
    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<RecordColumns, double>(nameof(Spacing), 16);

    /// <summary>Viewport width below which the columns stack.</summary>
    public static readonly StyledProperty<double> CollapseBelowProperty =
        AvaloniaProperty.Register<RecordColumns, double>(nameof(CollapseBelow), 880);

    /// <summary>
    /// Changing any of these three re-runs measure, so a new breakpoint or width applies at once
    /// rather than waiting for some other layout change.
    /// </summary>
    static RecordColumns() =>
        AffectsMeasure<RecordColumns>(SideWidthProperty, SpacingProperty, CollapseBelowProperty);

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

    public double CollapseBelow
    {
        get => GetValue(CollapseBelowProperty);
        set => SetValue(CollapseBelowProperty, value);
    }

    /// <summary>
    /// The first child when it is visible, otherwise null.
    /// </summary>
    private Control? Main =>
        Children.Count > 0 && Children[0].IsVisible ? Children[0] : null;

    /// <summary>
    /// The second child when it is visible, otherwise null.
    /// </summary>
    private Control? Side =>
        Children.Count > 1 && Children[1].IsVisible ? Children[1] : null;

    /// <summary>
    /// Whether the side-by-side layout applies: a finite width at or above
    /// the breakpoint and both visible columns present.
    /// </summary>
    private bool Wide(double width) =>
        !double.IsInfinity(width) && width >= CollapseBelow
      && Main is not null && Side is not null;

    protected override Size MeasureOverride(Size availableSize)
    {
        var width = availableSize.Width;
        var main = Main;
        var side = Side;

        // Wide needs both columns visible, so with one hidden the remaining column takes the
        // stacked path and gets the full width.
        if (Wide(width))
        {
            // Example: width 1200, SideWidth 360, Spacing 16 gives main 824. It is clamped at 0
            // when CollapseBelow is below SideWidth plus Spacing.
            var mainWidth = Math.Max(0, width - SideWidth - Spacing);
            main!.Measure(new Size(mainWidth, double.PositiveInfinity));
            side!.Measure(new Size(SideWidth, double.PositiveInfinity));
            // Reports the full available width, which is finite here; the height is that of the
            // taller column.
            return new Size(width,
                Math.Max(main.DesiredSize.Height, side.DesiredSize.Height));
        }

        // Vertical downgrade: main on top, side stacked beneath, with a
        // Spacing gap when both are visible.
        double height = 0;
        double widest = 0;
        foreach (var column in new[] { main, side })
        {
            if (column is null)
            {
                continue;
            }

            column.Measure(new Size(width, double.PositiveInfinity));
            // The gap is added only once something above has height, so a zero-height main adds no
            // gap before the side.
            if (height > 0)
            {
                height += Spacing;
            }

            height += column.DesiredSize.Height;
            widest = Math.Max(widest, column.DesiredSize.Width);
        }

        // Unbounded width measures to the widest column.
        return new Size(double.IsInfinity(width) ? widest : width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var width = finalSize.Width;
        var main = Main;
        var side = Side;

        foreach (var child in Children)
        {
            // A hidden first or second child, and any child past the second, is arranged at an
            // empty rectangle, so it gets a layout pass but takes no space.
            if (child != main && child != side)
            {
                child.Arrange(default);
            }
        }

        // Rechecked against the final width, which may differ from the width seen in measure.
        if (Wide(width))
        {
            var mainWidth = Math.Max(0, width - SideWidth - Spacing);
            main!.Arrange(new Rect(0, 0, mainWidth, main.DesiredSize.Height));
            side!.Arrange(
                new Rect(mainWidth + Spacing, 0, SideWidth, side.DesiredSize.Height));
            return finalSize;
        }

        double y = 0;
        foreach (var column in new[] { main, side })
        {
            if (column is null)
            {
                continue;
            }

            if (y > 0)
            {
                y += Spacing;
            }

            // Stacked columns always span the full width, whatever their desired width.
            column.Arrange(new Rect(0, y, width, column.DesiredSize.Height));
            y += column.DesiredSize.Height;
        }

        return finalSize;
    }
}
