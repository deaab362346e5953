/*
 * Builds one recipient row entirely in code and wires each part to properties of the row's data
 * context: Initials, Name, Email, RemoveCommand, ChildOptions, SelectedChild and HasChildren.
 * SetLocalized fills tooltip and label text from localization keys. The helpers are static, so the
 * row holds no state of its own, and each instance shows whatever item its DataContext carries.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using ZalvoVo.Desktop.Core.Localization;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Consent.Admin;

/// <summary>New consent request — the same thin-code-behind discipline
/// as the rest of the console views.</summary>
public partial class ConsentAdminNewView : UserControl
{
    /// <summary>
    /// A recipient row: avatar, name and detail, a remove button, and the
    /// child the request is about.
    /// </summary>
    private static Control BuildRecipientRow()
    {
        // Only the bottom edge is drawn, so stacked rows appear divided by a single line rather
        // than boxed.
        var row = new Border
        {
            Padding = new Thickness(8, 8, 4, 10),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        // A dynamic resource reference lets the divider brush follow changes to the EdgeSoftBrush
        // resource, such as a theme switch, without rebuilding the row.
        row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("EdgeSoftBrush"));

        // Column 0 holds the avatar, column 1 the name and detail, and column 2 the remove button;
        // the second row holds the child line.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };
        row.Child = grid;

        var initials = new TextBlock();
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
        var avatar = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Child = initials,
        };
        // The avatar's size and look come from styles matching the avatar class, since none are
        // set here.
        avatar.Classes.Add("avatar");
        grid.Children.Add(avatar);

        var text = new StackPanel
        {
            Margin = new Thickness(10, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 1,
        };
        // The star column takes the leftover width, so a long name or email is trimmed with an
        // ellipsis instead of pushing the remove button out.
        Grid.SetColumn(text, 1);

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 13.5,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        text.Children.Add(name);

        var detail = new TextBlock
        {
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        detail.Classes.Add("caption");
        detail.Bind(TextBlock.TextProperty, new Binding("Email"));
        text.Children.Add(detail);
        grid.Children.Add(text);

        var remove = new Button
        {
            Padding = new Thickness(6, 6, 6, 6),
            VerticalAlignment = VerticalAlignment.Center,
            Content = new MaterialIcon
            {
                Kind = MaterialIconKind.Close,
                Width = 16,
                Height = 16,
            },
        };
        Grid.SetColumn(remove, 2);
        remove.Classes.Add("icon");
        // Because the command comes from the item, each row's button acts on its own recipient.
        remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        SetLocalized(remove, ToolTip.TipProperty, "consent-admin.new.remove");
        grid.Children.Add(remove);

        var about = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(10, 8, 8, 0),
        };
        // Placing the child line at column 1 with a span of 2 lines it up under the name rather
        // than under the avatar.
        Grid.SetRow(about, 1);
        Grid.SetColumn(about, 1);
        Grid.SetColumnSpan(about, 2);

        var aboutLabel = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        aboutLabel.Classes.Add("caption");
        SetLocalized(aboutLabel, TextBlock.TextProperty, "consent-admin.new.about");
        about.Children.Add(aboutLabel);

        var childPicker = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 32,
            Padding = new Thickness(10, 4, 10, 4),
            FontSize = 13,
            ItemTemplate = new FuncDataTemplate<ChildOption>((_, _) => BuildOptionLabel()),
        };
        Grid.SetColumn(childPicker, 1);
        childPicker.Bind(ItemsControl.ItemsSourceProperty, new Binding("ChildOptions"));
        childPicker.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedChild"));
        // This binding and the negated one on the no-children text overlap in the same cell, so
        // exactly one of the picker and the message is visible.
        childPicker.Bind(Visual.IsVisibleProperty, new Binding("HasChildren"));
        about.Children.Add(childPicker);

        var noChildren = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(noChildren, 1);
        noChildren.Classes.Add("caption");
        noChildren.Classes.Add("faint");
        noChildren.Bind(Visual.IsVisibleProperty, new Binding("!HasChildren"));
        SetLocalized(noChildren, TextBlock.TextProperty, "consent-admin.new.no_children");
        about.Children.Add(noChildren);

        grid.Children.Add(about);

        // The outer border is returned; the grid and everything else hang beneath it.
        return row;
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The extension may return a binding or a plain value, and the two branches below handle
        // each case.
        var value = new TExtension(key).ProvideValue(null!);
        if (value is IBinding binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }
}
