/*
 * Lays out the visible children in equal-width columns, with each row as tall as its tallest
 * child. MeasureOverride and ArrangeOverride both get the column count and cell width from Layout
 * and walk the children in chunks of one row, so both passes place cards the same way. The measure
 * pass sizes each child at the cell width with unbounded height, and the arrange pass reuses those
 * desired heights.
 */
using Avalonia;
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Admin.Settings;

/// <summary>
/// A uniform-width wrapping grid: picks as many columns as fit at <see cref="MinItemWidth"/> (capped by
/// <see cref="MaxColumns"/>), gives every cell the same width, and lets each ROW stretch to its
/// tallest cell. Cards keep their natural height; no vertical packing. Plain <see cref="Panel"/>,
/// fed via <c>ItemsPanel</c>.
/// </summary>
public sealed class SettingsCardGrid : Panel
{
    public static readonly StyledProperty<double> MinItemWidthProperty =
        AvaloniaProperty.Register<SettingsCardGrid, double>(nameof(MinItemWidth), defaultValue: 260);

    public static readonly StyledProperty<int> MaxColumnsProperty =
        AvaloniaProperty.Register<SettingsCardGrid, int>(nameof(MaxColumns), defaultValue: 3);

    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<SettingsCardGrid, double>(nameof(Spacing), defaultValue: 12);

    static SettingsCardGrid()
    {
        // Changing the minimum width, column cap or spacing triggers a new measure pass, so the
        // column count is recomputed.
        AffectsMeasure<SettingsCardGrid>(MinItemWidthProperty, MaxColumnsProperty, SpacingProperty);
    }

    public double MinItemWidth { get => GetValue(MinItemWidthProperty); set => SetValue(MinItemWidthProperty, value); }
    public int MaxColumns { get => GetValue(MaxColumnsProperty); set => SetValue(MaxColumnsProperty, value); }
    public double Spacing { get => GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }

    private (int cols, double cell) Layout(double width)
    {
        // Every column but the last needs its minimum width plus one gap, hence the added Spacing.
        // For example, width 800 with the defaults gives floor(812 / 272) = 2 columns, clamped to
        // at least 1 and at most MaxColumns.
        int cols = Math.Clamp((int)Math.Floor((width + Spacing) / (MinItemWidth + Spacing)), 1, Math.Max(1, MaxColumns));
        // The space left after the gaps is split evenly: (800 - 12) / 2 = 394.
        double cell = Math.Max(0, (width - Spacing * (cols - 1)) / cols);
        return (cols, cell);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var children = Children.Where(c => c.IsVisible).ToList();
        if (children.Count == 0) return new Size();
        // With unbounded width, asks for MaxColumns cells at minimum width, which is 804 with the
        // defaults.
        double width = double.IsInfinity(availableSize.Width) ? MinItemWidth * MaxColumns + Spacing * (MaxColumns - 1) : availableSize.Width;
        var (cols, cell) = Layout(width);
        double total = 0;
        for (int row = 0; row * cols < children.Count; row++)
        {
            var rowItems = children.Skip(row * cols).Take(cols).ToList();
            double rowH = 0;
            foreach (var c in rowItems) { c.Measure(new Size(cell, double.PositiveInfinity)); rowH = Math.Max(rowH, c.DesiredSize.Height); }
            total += rowH + (row > 0 ? Spacing : 0);
        }
        return new Size(width, total);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var children = Children.Where(c => c.IsVisible).ToList();
        if (children.Count == 0) return finalSize;
        var (cols, cell) = Layout(finalSize.Width);
        double y = 0;
        for (int row = 0; row * cols < children.Count; row++)
        {
            var rowItems = children.Skip(row * cols).Take(cols).ToList();
            // Every cell in the row is given the height of the row's tallest measured child.
            double rowH = rowItems.Max(c => c.DesiredSize.Height);
            for (int i = 0; i < rowItems.Count; i++)
                rowItems[i].Arrange(new Rect(i * (cell + Spacing), y, cell, rowH));
            y += rowH + Spacing;
        }
        return finalSize;
    }
}
