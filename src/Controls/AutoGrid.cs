using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace ZalvoVo.Desktop.Controls;

/// <summary>
/// A wrap panel that picks its own column count: as many columns as fit
/// at <see cref="MinItemWidth"/>, capped at <see cref="MaxColumns"/>.
/// Children are measured at column width, so anything inside can fill
/// its own slice.
/// </summary>
public sealed class AutoGrid : Panel
{
    public static readonly StyledProperty<double> MinItemWidthProperty =
        AvaloniaProperty.Register<AutoGrid, double>(nameof(MinItemWidth), 220);

    public static readonly StyledProperty<int> MaxColumnsProperty =
        AvaloniaProperty.Register<AutoGrid, int>(nameof(MaxColumns), 4);

    public static readonly StyledProperty<double> ColumnSpacingProperty =
        AvaloniaProperty.Register<AutoGrid, double>(nameof(ColumnSpacing), 14);

    public static readonly StyledProperty<double> RowSpacingProperty =
        AvaloniaProperty.Register<AutoGrid, double>(nameof(RowSpacing), 14);

    /// <summary>
    /// Variable-height tiles, packed shortest-column-first instead of
    /// into fixed rows — so a tall tile next to a short one doesn't strand
    /// a hole above a full-height neighbour. Column width is unchanged;
    /// only the row pairing is dropped.
    /// </summary>
    public static readonly StyledProperty<bool> MasonryProperty =
        AvaloniaProperty.Register<AutoGrid, bool>(nameof(Masonry));

    static AutoGrid()
    {
        // A change to any of these re-runs measure, and so arrange too.
        AffectsMeasure<AutoGrid>(MinItemWidthProperty, MaxColumnsProperty,
            ColumnSpacingProperty, RowSpacingProperty, MasonryProperty);
    }

    public bool Masonry { get => GetValue(MasonryProperty); set => SetValue(MasonryProperty, value); }

    public double MinItemWidth { get => GetValue(MinItemWidthProperty); set => SetValue(MinItemWidthProperty, value); }
    public int MaxColumns { get => GetValue(MaxColumnsProperty); set => SetValue(MaxColumnsProperty, value); }
    public double ColumnSpacing { get => GetValue(ColumnSpacingProperty); set => SetValue(ColumnSpacingProperty, value); }
    public double RowSpacing { get => GetValue(RowSpacingProperty); set => SetValue(RowSpacingProperty, value); }

    // With unconstrained width there's nothing to fit into — one column
    // per item up to the cap; otherwise as many minimum-width columns as
    // fit.
    private int ColumnsFor(double width, int count)
    {
        // A MaxColumns of zero or less is treated as one column.
        var max = Math.Max(1, MaxColumns);
        if (double.IsInfinity(width)) return Math.Clamp(count, 1, max);
        // Worked example: width 700, spacing 14, minimum 220 gives floor(714 / 234) = 3 columns;
        // each is (700 - 28) / 3 = 224 wide.
        return Math.Clamp((int)Math.Floor((width + ColumnSpacing) / (MinItemWidth + ColumnSpacing)), 1, max);
    }

    private double ColumnWidth(double width, int cols) =>
        double.IsInfinity(width) ? MinItemWidth : Math.Max(0, (width - ColumnSpacing * (cols - 1)) / cols);

    protected override Size MeasureOverride(Size availableSize)
    {
        var items = Children.Where(c => c.IsVisible).ToList();
        // Hidden children are neither measured nor given space; with none visible the panel takes
        // no room.
        if (items.Count == 0) return default;

        var cols = ColumnsFor(availableSize.Width, items.Count);
        var colW = ColumnWidth(availableSize.Width, cols);

        // With no width offered, report what the columns need; otherwise
        // take all of the available width.
        var width = double.IsInfinity(availableSize.Width)
            ? cols * colW + ColumnSpacing * (cols - 1)
            : availableSize.Width;

        // Masonry measures each tile at column width, then assigns each
        // to the currently-shortest column.
        if (Masonry)
        {
            foreach (var item in items)
                item.Measure(new Size(colW, double.PositiveInfinity));
            // Passing false only stacks heights, so measure and arrange share one placement rule
            // and agree on the total.
            return new Size(width, PlaceMasonry(items, cols, colW, false));
        }

        double height = 0;
        for (var i = 0; i < items.Count; i += cols)
        {
            double rowH = 0;
            foreach (var item in items.Skip(i).Take(cols))
            {
                item.Measure(new Size(colW, double.PositiveInfinity));
                rowH = Math.Max(rowH, item.DesiredSize.Height);
            }
            // Spacing goes only between rows, never above the first.
            height += rowH + (i > 0 ? RowSpacing : 0);
        }
        return new Size(width, height);
    }

    /// Place each item into the currently shortest column; returns the
    /// final stack height. No row alignment, no fixed rows — just the
    /// vertical stack the tallest column needs.
    private double PlaceMasonry(List<Control> items, int cols, double colW, bool arrange)
    {
        var colH = new double[cols];
        foreach (var item in items)
        {
            // IndexOf returns the first match, so ties go to the leftmost column.
            var col = Array.IndexOf(colH, colH.Min());
            // A column's first tile sits at the top, with no spacing above it.
            var y = colH[col] > 0 ? colH[col] + RowSpacing : 0;
            if (arrange)
                item.Arrange(new Rect(col * (colW + ColumnSpacing), y, colW, item.DesiredSize.Height));
            colH[col] = y + item.DesiredSize.Height;
        }
        return colH.Max();
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var items = Children.Where(c => c.IsVisible).ToList();
        if (items.Count == 0) return finalSize;

        // Columns are worked out again from the final width, which can differ from the width
        // offered during measure.
        var cols = ColumnsFor(finalSize.Width, items.Count);
        var colW = ColumnWidth(finalSize.Width, cols);

        if (Masonry)
        {
            PlaceMasonry(items, cols, colW, arrange: true);
            return finalSize;
        }

        double y = 0;
        for (var i = 0; i < items.Count; i += cols)
        {
            var row = items.Skip(i).Take(cols).ToList();
            // Every tile in a row is arranged at the row's tallest height, so shorter tiles
            // stretch to match.
            var rowH = row.Max(c => c.DesiredSize.Height);
            for (var j = 0; j < row.Count; j++)
                row[j].Arrange(new Rect(j * (colW + ColumnSpacing), y, colW, rowH));
            // The spacing added after the last row is never used; the panel returns finalSize
            // regardless.
            y += rowH + RowSpacing;
        }
        return finalSize;
    }
}
