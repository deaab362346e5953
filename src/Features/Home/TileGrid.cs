/*
 * Lays out the panel's visible children in rows of equal-width columns. ColumnsFor picks the
 * column count, and Layout turns it into a column width. Measure and arrange both go through
 * Layout, so they place children in the same cells. Each row is as tall as its tallest child, with
 * Spacing between rows and between columns.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
namespace ZalvoVo.Desktop.Features.Home;
// Balanced auto-columns grid: the largest column count that fits with room to
// spare is NOT always prettiest, so when stretching is on we pick a count that
// divides the item total evenly and distributes leftover width.
public sealed class TileGrid : Panel
{
    public static readonly StyledProperty<double> MinItemWidthProperty =
        AvaloniaProperty.Register<TileGrid, double>(nameof(MinItemWidth), 220);
    public static readonly StyledProperty<int> MaxColumnsProperty =
        AvaloniaProperty.Register<TileGrid, int>(nameof(MaxColumns), 4);
    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<TileGrid, double>(nameof(Spacing), 14);
    public static readonly StyledProperty<bool> StretchToFillProperty =
        AvaloniaProperty.Register<TileGrid, bool>(nameof(StretchToFill), true);
    static TileGrid()
    {
        // Changing any of these four properties invalidates measure, so the grid re-lays itself
        // out.
        AffectsMeasure<TileGrid>(MinItemWidthProperty, MaxColumnsProperty, SpacingProperty, StretchToFillProperty);
    }
    public double MinItemWidth { get => GetValue(MinItemWidthProperty); set => SetValue(MinItemWidthProperty, value); }
    public int MaxColumns { get => GetValue(MaxColumnsProperty); set => SetValue(MaxColumnsProperty, value); }
    public double Spacing { get => GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }
    public bool StretchToFill { get => GetValue(StretchToFillProperty); set => SetValue(StretchToFillProperty, value); }
    /// <summary>
    /// This builds a new list on each call, so hidden children get no cell and leave no gap.
    /// </summary>
    private System.Collections.Generic.List<Control> Visible => Children.Where(c => c.IsVisible).ToList();
    // Largest count <= maxColumns that fits by width; with stretch, prefer the
    // largest count that divides the item count evenly (no fewer than half of the fitting count).
    public int ColumnsFor(double width, int count)
    {
        if (count == 0) return 1;
        // With width 700, MinItemWidth 220 and Spacing 14, (714)/(234) floors to 3. Adding one
        // Spacing to the width accounts for there being one fewer gap than columns.
        int byWidth = Math.Clamp((int)Math.Floor((width + Spacing) / (MinItemWidth + Spacing)), 1, Math.Max(1, MaxColumns));
        if (!StretchToFill) return byWidth;
        int upper = Math.Min(byWidth, count);
        // With 4 items and 3 fitting columns, 3 doesn't divide 4 but 2 does, giving 2+2. With 5
        // items, neither 3 nor 2 divides, so it falls back to 3.
        for (int cols = upper; cols >= Math.Max(1, (upper + 1) / 2); cols--)
        {
            if (count % cols == 0) return cols;
        }
        return upper; // no even split → fitting count + ragged last row
    }
    private (int Columns, double ColumnWidth) Layout(double width, int count)
    {
        int columns = ColumnsFor(width, count);
        // Gaps come out of the width first: 700 wide with 3 columns gives (700-28)/3 = 224.
        return (columns, Math.Max(0, (width - Spacing * (columns - 1)) / columns));
    }
    protected override Size MeasureOverride(Size availableSize)
    {
        var visible = Visible;
        if (visible.Count == 0) return default;
        // Under unbounded width, the grid asks for just enough room for min(MaxColumns, count)
        // columns at MinItemWidth.
        double width = double.IsInfinity(availableSize.Width)
            ? MinItemWidth * Math.Min(MaxColumns, visible.Count) + Spacing * (Math.Min(MaxColumns, visible.Count) - 1)
            : availableSize.Width;
        var (columns, columnWidth) = Layout(width, visible.Count);
        double height = 0;
        for (int row = 0; row * columns < visible.Count; row++)
        {
            double rowHeight = 0;
            foreach (var child in visible.Skip(row * columns).Take(columns))
            {
                // Children are constrained to the column width but may grow to any height.
                child.Measure(new Size(columnWidth, double.PositiveInfinity));
                rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            }
            height += rowHeight + (row > 0 ? Spacing : 0);
        }
        return new Size(width, height);
    }
    protected override Size ArrangeOverride(Size finalSize)
    {
        var visible = Visible;
        if (visible.Count == 0) return finalSize;
        var (columns, columnWidth) = Layout(finalSize.Width, visible.Count);
        double y = 0;
        for (int row = 0; row * columns < visible.Count; row++)
        {
            var rowChildren = visible.Skip(row * columns).Take(columns).ToList();
            // Arrange reuses DesiredSize from the measure pass and stretches every child in the
            // row to the row's height.
            double rowHeight = rowChildren.Max(c => c.DesiredSize.Height);
            for (int i = 0; i < rowChildren.Count; i++)
            {
                rowChildren[i].Arrange(new Rect(i * (columnWidth + Spacing), y, columnWidth, rowHeight));
            }
            y += rowHeight + Spacing;
        }
        return finalSize;
    }
}
