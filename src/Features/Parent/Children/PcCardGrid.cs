/*
 * Arranges its children as a card grid in row-major order. Measuring picks a column count from the
 * available width, gives each card an equal share of that width with unlimited height, and records
 * the tallest card in each row. Arranging reuses those recorded row heights, so it depends on a
 * measure pass having run first. It places cards left to right, with Spacing between columns and
 * between rows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace ZalvoVo.Desktop.Features.Parent.Children;

/// <summary>Lays cards out in equal-width columns, as many as fit at the minimum width up to the column limit;
/// each row is as tall as its tallest card.</summary>
public sealed class PcCardGrid : Panel {
    public static readonly StyledProperty<double> MinItemWidthProperty =
        AvaloniaProperty.Register<PcCardGrid, double>(nameof(MinItemWidth), 360);

    public static readonly StyledProperty<int> MaxColumnsProperty =
        AvaloniaProperty.Register<PcCardGrid, int>(nameof(MaxColumns), 3);

    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<PcCardGrid, double>(nameof(Spacing), 16);

    /// <summary>
    /// Changing any of the three properties invalidates measure, so the column count and row
    /// heights are recomputed.
    /// </summary>
    static PcCardGrid() {
        AffectsMeasure<PcCardGrid>(MinItemWidthProperty, MaxColumnsProperty, SpacingProperty);
    }

    public double MinItemWidth { get => GetValue(MinItemWidthProperty); set => SetValue(MinItemWidthProperty, value); }
    public int MaxColumns { get => GetValue(MaxColumnsProperty); set => SetValue(MaxColumnsProperty, value); }
    public double Spacing { get => GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }

    /// <summary>
    /// Counts one fewer gap than columns. For example, width 1000 with MinItemWidth 360 and Spacing
    /// 16 gives floor(1016 / 376) = 2. The result is held between 1 and MaxColumns and never
    /// exceeds the child count. An unbounded or non-positive width gives 1.
    /// </summary>
    private int Columns(double width) {
        if (double.IsInfinity(width) || width <= 0) return 1;
        int fit = (int)Math.Floor((width + Spacing) / (MinItemWidth + Spacing));
        return Math.Clamp(fit, 1, Math.Max(1, Math.Min(MaxColumns, Math.Max(1, Children.Count))));
    }

    readonly List<double> _rowHeights = new();
    double _totalHeight;

    protected override Size MeasureOverride(Size available) {
        int columns = Columns(available.Width);
        // With unbounded width, cards are measured at MinItemWidth. Otherwise the width minus the
        // gaps is split evenly, e.g. (1000 - 16) / 2 = 492.
        double width = double.IsInfinity(available.Width)
            ? MinItemWidth : (available.Width - Spacing * (columns - 1)) / columns;
        _rowHeights.Clear();
        for (int start = 0; start < Children.Count; start += columns) {
            double rowHeight = 0;
            for (int i = start; i < Math.Min(start + columns, Children.Count); i++) {
                Children[i].Measure(new Size(width, double.PositiveInfinity));
                rowHeight = Math.Max(rowHeight, Children[i].DesiredSize.Height);
            }
            _rowHeights.Add(rowHeight);
        }
        _totalHeight = _rowHeights.Sum() + Spacing * Math.Max(0, _rowHeights.Count - 1);
        return new Size(double.IsInfinity(available.Width) ? width * Math.Min(columns, Children.Count)
            : available.Width, _totalHeight);
    }

    protected override Size ArrangeOverride(Size final) {
        int columns = Columns(final.Width);
        double width = (final.Width - Spacing * (columns - 1)) / columns;
        double y = 0;
        for (int row = 0; row * columns < Children.Count; row++) {
            // Rows beyond those recorded during measure get zero height, which happens if the
            // arrange width yields a different column count.
            double rowHeight = row < _rowHeights.Count ? _rowHeights[row] : 0;
            for (int column = 0; column < columns && row * columns + column < Children.Count; column++)
                Children[row * columns + column].Arrange(new Rect(column * (width + Spacing), y, width, rowHeight));
            y += rowHeight + Spacing;
        }
        return final;
    }
}
