using Avalonia;
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Children.Record;

/// <summary>
/// Decorator that limits its child to at most <see cref="Cap"/> dp wide,
/// taking the whole available width when that is smaller.
/// </summary>
public sealed class CappedWidth : Decorator
{
    /// <summary>Maximum width handed to the child.</summary>
    public static readonly StyledProperty<double> CapProperty =
        AvaloniaProperty.Register<CappedWidth, double>(nameof(Cap), 1180);

    static CappedWidth() =>
        AffectsMeasure<CappedWidth>(CapProperty);

    public double Cap
    {
        get => GetValue(CapProperty);
        set => SetValue(CapProperty, value);
    }

    /// <summary>
    /// Example with Cap 1180: available 1400 gives 1180, available 900 gives 900, and unbounded
    /// gives 1180.
    /// </summary>
    private double WidthFor(double available) =>
        double.IsInfinity(available) ? Cap : Math.Min(available, Cap);

    protected override Size MeasureOverride(Size availableSize)
    {
        var width = WidthFor(availableSize.Width);
        if (Child is null)
        {
            // Even without a child the capped width is still reported.
            return new Size(width, 0);
        }

        Child.Measure(new Size(width, availableSize.Height));
        return new Size(width, Child.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The child sits at the left edge; any width beyond the cap stays empty on the right.
        Child?.Arrange(new Rect(0, 0, WidthFor(finalSize.Width), finalSize.Height));
        return finalSize;
    }
}
