using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Care;

/// Fills the card with as many columns as the width allows and makes every row as tall as its
/// tallest card.
public sealed class CareDayGrid : Panel
{
    // The first row starts this far above the panel's top edge, where the clip hides it.
    private const double Hairline = 1;

    public static readonly StyledProperty<double> MinItemWidthProperty =
        AvaloniaProperty.Register<CareDayGrid, double>(nameof(MinItemWidth), 280);
    public static readonly StyledProperty<int> MaxColumnsProperty =
        AvaloniaProperty.Register<CareDayGrid, int>(nameof(MaxColumns), 3);
    public static readonly StyledProperty<double> ColumnSpacingProperty =
        AvaloniaProperty.Register<CareDayGrid, double>(nameof(ColumnSpacing), 28);

    static CareDayGrid()
    {
        // Changing any of the three re-runs measure, and the column count with it.
        AffectsMeasure<CareDayGrid>(MinItemWidthProperty, MaxColumnsProperty, ColumnSpacingProperty);
    }

    /// Never draws past its own bounds.
    public CareDayGrid()
    {
        ClipToBounds = true;
    }

    public double MinItemWidth { get => GetValue(MinItemWidthProperty); set => SetValue(MinItemWidthProperty, value); }
    public int MaxColumns { get => GetValue(MaxColumnsProperty); set => SetValue(MaxColumnsProperty, value); }
    public double ColumnSpacing { get => GetValue(ColumnSpacingProperty); set => SetValue(ColumnSpacingProperty, value); }

    /// <summary>
    /// Infinite or non-positive widths get one column. Otherwise columns = floor((w + spacing) /
    /// (min + spacing)), held between 1 and MaxColumns. With the defaults, 900 wide gives 928 / 308
    /// = 3 columns and 600 wide gives 2. A MaxColumns of zero or less still allows one column.
    /// </summary>
    private int Columns(double w)
        => double.IsInfinity(w) || w <= 0
            ? 1
            : Math.Clamp((int)Math.Floor((w + ColumnSpacing) / (MinItemWidth + ColumnSpacing)), 1, Math.Max(1, MaxColumns));

    /// <summary>
    /// A single column takes the whole width with no spacing. Three columns in 900 get (900 - 56) /
    /// 3 ≈ 281.3 each.
    /// </summary>
    private double ItemWidth(double w, int cols)
        => cols == 1 ? w : (w - ColumnSpacing * (cols - 1)) / cols;

    /// Collapsed children are not laid out and keep last pass's size, so they're left out of the
    /// pass altogether.
    private List<Control> Shown => Children.Where(c => c.IsVisible).ToList();

    protected override Size MeasureOverride(Size available)
    {
        var shown = Shown;
        var columns = Columns(available.Width);
        // With no width limit, cards are measured unconstrained, and the widest card becomes the
        // desired width.
        var item = double.IsInfinity(available.Width)
            ? double.PositiveInfinity
            : ItemWidth(available.Width, columns);
        double height = 0, widest = 0;

        for (int i = 0; i < shown.Count; i += columns)
        {
            double row = 0;
            for (int j = i; j < Math.Min(i + columns, shown.Count); j++)
            {
                // Infinite height lets each card report its natural height, and the tallest one
                // sets the row.
                shown[j].Measure(new Size(item, double.PositiveInfinity));
                row = Math.Max(row, shown[j].DesiredSize.Height);
                widest = Math.Max(widest, shown[j].DesiredSize.Width);
            }
            height += row;
        }
        return new Size(double.IsInfinity(available.Width) ? widest : available.Width,
            // the arrange pass starts one hairline above the top
            Math.Max(0, height - Hairline));
    }

    protected override Size ArrangeOverride(Size final)
    {
        var shown = Shown;
        foreach (var child in Children)
        {
            // Hidden children get an empty rect, so none keeps a position from an earlier pass.
            if (!child.IsVisible) child.Arrange(default);
        }
        var columns = Columns(final.Width);
        var item = ItemWidth(final.Width, columns);
        var y = -Hairline;
        for (int i = 0; i < shown.Count; i += columns)
        {
            double row = 0;
            for (int j = i; j < Math.Min(i + columns, shown.Count); j++)
            {
                // Row heights reuse the heights from the measure pass, so arrange depends on a
                // measure having run first.
                row = Math.Max(row, shown[j].DesiredSize.Height);
            }
            for (int j = i; j < Math.Min(i + columns, shown.Count); j++)
            {
                // Each card gets the full row height, which is what makes a row's cards equally
                // tall.
                shown[j].Arrange(new Rect((j - i) * (item + ColumnSpacing), y, item, row));
            }
            y += row;
        }
        return final;
    }
}
