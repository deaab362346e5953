/*
 * Builds in code the visual for one selectable terminal option. It is a button showing the item's
 * Icon, Title and Body, styled by its IsSelected flag, and it invokes SelectTypeCommand from the
 * enclosing UserControl's data context with the item itself as parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Wizards.Terminal;

public partial class AddTerminalView : UserControl
{
    private static Control BuildTerminalOption()
    {
        var button = new Button();
        button.Classes.Add("option");
        // The "selected" class follows IsSelected, so styles can highlight the chosen option; the
        // same binding drives the radio's "on" class.
        button.BindClass("selected", new Binding("IsSelected"), null);
        // An empty Binding binds to the whole data context, so the command receives the option
        // item rather than one of its properties.
        button.Bind(Button.CommandParameterProperty, new Binding());
        // The button's own data context is the option item, so the command is resolved through the
        // nearest ancestor UserControl's DataContext.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectTypeCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });

        // Badge and radio columns size to content, while the star column gives the text all
        // remaining width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        button.Content = grid;

        var badge = new Border
        {
            VerticalAlignment = VerticalAlignment.Top
        };
        badge.Classes.Add("badge");
        var icon = new MaterialIcon();
        icon.Bind(MaterialIcon.KindProperty, new Binding("Icon"));
        badge.Child = icon;
        grid.Children.Add(badge);

        var texts = new StackPanel
        {
            Margin = new Thickness(14.0, 0.0, 14.0, 0.0),
            Spacing = 3.0
        };
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);

        var title = new TextBlock();
        title.Classes.Add("strong");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        texts.Children.Add(title);

        // Wrapping lets a long body grow the row's height within the star column rather than run
        // past it.
        var description = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        description.Classes.Add("body");
        description.Classes.Add("muted");
        description.Bind(TextBlock.TextProperty, new Binding("Body"));
        texts.Children.Add(description);

        var radio = new Border
        {
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(radio, 2);
        radio.Classes.Add("radio");
        radio.BindClass("on", new Binding("IsSelected"), null);
        radio.Child = new Border();
        grid.Children.Add(radio);

        return button;
    }
}
