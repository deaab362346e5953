/*
 * Builds a clickable result row as a button whose content is a four-column grid holding a check
 * mark, an initials avatar, a name and a location caption. All visual state comes from bindings to
 * the row's data. Changing IsSelected flips the "on" class on both the button and the check border
 * and shows or hides the check icon. Clicking runs the bound toggle command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Wizards.External;

public partial class AddExternalView : UserControl
{
    /// <summary>
    /// Builds one row. The bindings set no source, so they resolve against the row's inherited
    /// DataContext, which is expected to offer IsSelected, ToggleCommand, ToggleTip, Initials,
    /// Name and LocationName.
    /// </summary>
    internal static Control BuildPickButton()
    {
        var button = new Button();
        button.Classes.Add("pick");
        // The "on" class is present only while IsSelected is true, so selection styling follows
        // the data without code-behind.
        button.BindClass("on", new Binding("IsSelected"), null);
        button.Bind(Button.CommandProperty, new Binding("ToggleCommand"));
        button.Bind(ToolTip.TipProperty, new Binding("ToggleTip"));

        // Only the name column stretches: for a 600-pixel-wide content area it gets 600 - 26 - 40
        // - 180 = 354 pixels.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(26, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(40, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(180, GridUnitType.Pixel)),
            }
        };
        button.Content = grid;

        var check = new Border();
        check.Classes.Add("check");
        check.BindClass("on", new Binding("IsSelected"), null);
        var icon = new MaterialIcon
        {
            Kind = MaterialIconKind.Check,
            Width = 13,
            Height = 13
        };
        // A dynamic resource keeps the icon's brush in step if the resource is replaced at
        // runtime.
        icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("OnTealBrush"));
        // Hiding the icon leaves an empty check border for unselected rows.
        icon.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        check.Child = icon;
        grid.Children.Add(check);

        var avatar = new Border();
        Grid.SetColumn(avatar, 1);
        avatar.Classes.Add("avatar");
        var initials = new TextBlock();
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
        avatar.Child = initials;
        grid.Children.Add(avatar);

        var name = new TextBlock();
        Grid.SetColumn(name, 2);
        name.Classes.Add("body");
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.VerticalAlignment = VerticalAlignment.Center;
        // Long names end in an ellipsis inside the star column instead of pushing into the caption
        // column.
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        grid.Children.Add(name);

        var caption = new TextBlock();
        Grid.SetColumn(caption, 3);
        caption.Classes.Add("caption");
        caption.Classes.Add("muted");
        caption.Bind(TextBlock.TextProperty, new Binding("LocationName"));
        caption.VerticalAlignment = VerticalAlignment.Center;
        caption.TextTrimming = TextTrimming.CharacterEllipsis;
        grid.Children.Add(caption);

        // Only the button is returned; the grid and its children are reachable through its
        // Content.
        return button;
    }
}
