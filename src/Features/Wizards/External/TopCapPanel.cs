using Avalonia;
using Avalonia.Controls;
using Avalonia.Collections;
using Avalonia.Data;
using Avalonia.Layout;
using System;

namespace ZalvoVo.Desktop.Features.Wizards.External;

/// <summary>
/// A panel that pins its content to the top and caps the height it is given
/// at <see cref="Cap"/>; below the cap it claims the full available height.
/// </summary>
public sealed class TopCapPanel : Panel
{
    public static readonly StyledProperty<double> CapProperty =
        AvaloniaProperty.Register<TopCapPanel, double>(
            nameof(Cap),
            defaultValue: 720d,
            defaultBindingMode: BindingMode.OneWay);

    static TopCapPanel()
    {
        // Changing Cap must trigger a new measure, because the reported height depends on it.
        AffectsMeasure<TopCapPanel>(CapProperty);
    }

    public double Cap
    {
        get => GetValue(CapProperty);
        set => SetValue(CapProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Under a scroll host the available height is infinite, so the cap is
        // the bound that matters.
        var height = Math.Min(availableSize.Height, Cap);
        var desired = default(Size);
        foreach (var child in Children)
        {
            child.Measure(new Size(availableSize.Width, height));
            desired = new Size(
                Math.Max(desired.Width, child.DesiredSize.Width),
                Math.Max(desired.Height, child.DesiredSize.Height));
        }

        // With a finite bound, the panel reports at least that bound. With 500 available and a
        // child wanting 300, it reports 500. With infinite space and the default 720, it reports
        // 720. A child taller than the bound can still push the reported height higher.
        return new Size(desired.Width, double.IsInfinity(height) ? desired.Height : Math.Max(desired.Height, height));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Children sit at the top edge, no taller than the cap.
        var height = Math.Min(finalSize.Height, Cap);
        foreach (var child in Children)
        {
            // Every child gets the full width and the capped height from the top. Any space below
            // the cap is left empty.
            child.Arrange(new Rect(0, 0, finalSize.Width, height));
        }

        return finalSize;
    }
}
