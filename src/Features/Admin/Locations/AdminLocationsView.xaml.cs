/*
 * Code-behind for a user control that loads its markup and exposes one shared item template, which
 * renders each bound item as a horizontal row: a small colored square, then a one-line name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace ZalvoVo.Desktop.Features.Admin.Locations;
public partial class AdminLocationsView : UserControl
{
    /// <summary>
    /// Ignores both callback arguments and builds a fresh row each time, so values come only from
    /// bindings against the row's DataContext.
    /// </summary>
    public static readonly FuncDataTemplate<object> BrandOptionTemplate =
        new FuncDataTemplate<object>((_, _) => BuildLocationItem());

    public AdminLocationsView()
    {
        InitializeComponent();
    }

    private static Control BuildLocationItem()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };

        var swatch = new Border
        {
            Width = 12,
            Height = 12,
            CornerRadius = new CornerRadius(3),
            VerticalAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(1)
        };
        swatch.Bind(Border.BackgroundProperty, new Binding("ColorBrush"));
        // The fill follows the item's ColorBrush, while the outline tracks the EdgeBrush resource
        // and updates if that resource changes.
        swatch.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("EdgeBrush"));
        panel.Children.Add(swatch);

        var name = new TextBlock
        {
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Long names are trimmed with an ellipsis instead of wrapping, keeping each row one line
        // tall.
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        panel.Children.Add(name);

        return panel;
    }
}
