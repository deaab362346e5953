using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace ZalvoVo.Desktop.Features.Children.List;

/// <summary>
/// A border that takes the width its content wants, up to a cap.
/// <para>
/// The arrange path is a plain left-anchored border: width is at most the cap,
/// height stretches to the row.
/// </para>
/// </summary>
public sealed class LeftCap : Decorator
{
    public static readonly StyledProperty<double> CapProperty =
        AvaloniaProperty.Register<LeftCap, double>(nameof(Cap), double.PositiveInfinity);

    public double Cap
    {
        get => GetValue(CapProperty);
        set => SetValue(CapProperty, value);
    }

    /// <summary>
    /// A change to Cap re-runs measure.
    /// </summary>
    static LeftCap() => AffectsMeasure<LeftCap>(CapProperty);

    protected override Size MeasureOverride(Size availableSize)
    {
        if (Child is null) return default;
        // Capped so a child that wants more still measures inside the cap; unbounded when both are.
        var measureWidth = System.Math.Min(availableSize.Width, Cap);
        Child.Measure(availableSize.WithWidth(measureWidth));
        // The border takes the width the content wants, never more than the cap or the
        // available width.
        var desired = System.Math.Min(Child.DesiredSize.Width, measureWidth);
        return new Size(desired, Child.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The child is anchored left and clipped to the cap, while the border itself still takes
        // the full final size.
        Child?.Arrange(new Rect(0, 0, System.Math.Min(finalSize.Width, Cap), finalSize.Height));
        return finalSize;
    }
}
