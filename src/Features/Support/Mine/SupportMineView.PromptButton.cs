/*
 * Builds in code a prompt button whose command and label bind by name to the data context's
 * Command and Text, with a chevron icon after the label; the constructor loads the view's XAML.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Support.Mine;

public partial class SupportMineView : UserControl
{
    public SupportMineView() => AvaloniaXamlLoader.Load(this);

    private static Control BuildPromptButton()
    {
        var button = new Button
        {
            Margin = new Thickness(0, 0, 0, 6)
        };
        // The "prompt" class lets styles target this button.
        button.Classes.Add("prompt");
        button.Bind(Button.CommandProperty, new Binding("Command"));

        // "*,Auto" gives the text all remaining width and the icon only its own 18-pixel width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        button.Content = grid;

        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        grid.Children.Add(text);

        var icon = new MaterialIcon
        {
            Kind = MaterialIconKind.ChevronRight,
            Width = 18,
            Height = 18
        };
        Grid.SetColumn(icon, 1);
        // A dynamic resource binding re-colours the icon whenever the FaintBrush resource changes.
        icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FaintBrush"));
        grid.Children.Add(icon);

        return button;
    }
}
