/*
 * Builds, in code rather than markup, the item controls for picking people in the consent admin
 * view. Each control binds relative paths, so it shows whatever item becomes its data context. The
 * pick button lays its parts out in a four-column grid. IsSelected drives three things at once:
 * the button's "on" class, the check box's "on" class and the tick icon's visibility, so they
 * change together when the item's selection changes. Looks come from the "pick", "check",
 * "avatar", "caption" and "pill" style classes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Consent.Admin;

public partial class ConsentAdminNewView : UserControl
{
    /// <summary>
    /// Returns a single-line label bound to Name; a long name ends in an ellipsis instead of
    /// wrapping.
    /// </summary>
    private static Control BuildOptionLabel()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        text.TextWrapping = TextWrapping.NoWrap;
        return text;
    }

    /// <summary>
    /// Builds one entry in the people list. Its data context must provide IsSelected,
    /// ToggleCommand, Initials, Name, SecondLine and RoleShort.
    /// </summary>
    private static Control BuildPickButton()
    {
        var button = new Button();
        button.Classes.Add("pick");
        // The "on" class is present while IsSelected is true and removed when it is false, so
        // styles can mark the chosen entry.
        button.BindClass("on", new Binding("IsSelected"), null);
        button.Bind(Button.CommandProperty, new Binding("ToggleCommand"));
        button.Margin = new Thickness(0, 0, 0, 2);

        // The columns hold the check box, avatar, texts and role pill in that order. Only the star
        // column takes leftover width, so the texts shrink and trim while the other three keep
        // their natural size.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto")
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
        // Binding to the resource observable keeps the tick's colour in step with OnTealBrush if
        // that resource's value changes.
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("OnTealBrush"));
        icon.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        check.Child = icon;
        // No column is set, so the check box sits in column 0.
        grid.Children.Add(check);

        var avatar = new Border();
        Grid.SetColumn(avatar, 1);
        avatar.Classes.Add("avatar");
        avatar.Margin = new Thickness(10, 0, 10, 0);
        var initials = new TextBlock();
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
        avatar.Child = initials;
        grid.Children.Add(avatar);

        var texts = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 1
        };
        Grid.SetColumn(texts, 2);
        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.FontWeight = FontWeight.SemiBold;
        name.FontSize = 13.5;
        name.TextWrapping = TextWrapping.NoWrap;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        texts.Children.Add(name);
        var caption = new TextBlock();
        caption.Classes.Add("caption");
        caption.Bind(TextBlock.TextProperty, new Binding("SecondLine"));
        caption.TextWrapping = TextWrapping.NoWrap;
        caption.TextTrimming = TextTrimming.CharacterEllipsis;
        texts.Children.Add(caption);
        grid.Children.Add(texts);

        var pill = new Border();
        Grid.SetColumn(pill, 3);
        pill.Classes.Add("pill");
        pill.Margin = new Thickness(8, 0, 0, 0);
        pill.VerticalAlignment = VerticalAlignment.Center;
        var badge = new TextBlock();
        badge.Bind(TextBlock.TextProperty, new Binding("RoleShort"));
        pill.Child = badge;
        grid.Children.Add(pill);

        return button;
    }
}
