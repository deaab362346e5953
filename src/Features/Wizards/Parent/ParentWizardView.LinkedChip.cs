/*
 * Builds, in code, the visual tree for one linked-member chip: a styled border holding an initials
 * avatar, a name with a brand caption beneath it, and a close button. The text bindings resolve
 * against the chip's own DataContext. The button instead reaches up to the enclosing UserControl's
 * view model for its command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Wizards.Parent;

public partial class ParentWizardView : UserControl
{
    /// <summary>
    /// Builds an unbound chip. Initials, Name, BrandName and UnlinkTip resolve against
    /// whatever member item becomes its DataContext.
    /// </summary>
    private static Control BuildMemberChip()
    {
        // The 8-unit right and bottom margins keep neighbouring chips apart.
        var chip = new Border { Margin = new Thickness(0, 0, 8, 8) };
        chip.Classes.Add("pw-chip");

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        chip.Child = row;

        var avatar = new Border();
        avatar.Classes.Add("pw-avatar");
        avatar.Classes.Add("small");
        row.Children.Add(avatar);

        var initials = new TextBlock();
        avatar.Child = initials;
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(text);

        var name = new TextBlock { FontWeight = FontWeight.SemiBold };
        name.Classes.Add("body");
        text.Children.Add(name);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));

        var caption = new TextBlock();
        caption.Classes.Add("caption");
        caption.Classes.Add("faint");
        text.Children.Add(caption);
        caption.Bind(TextBlock.TextProperty, new Binding("BrandName"));

        var remove = new Button();
        row.Children.Add(remove);
        remove.Bind(ToolTip.TipProperty, new Binding("UnlinkTip"));
        remove.VerticalAlignment = VerticalAlignment.Center;
        // The chip's DataContext is the member item, so the command is looked up on the nearest
        // ancestor UserControl's DataContext. Outside a UserControl the button gets no command.
        remove.Bind(Button.CommandProperty, new Binding("DataContext.UnlinkCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // A path-less Binding passes the chip's member item itself, so the command knows which
        // member to unlink.
        remove.Bind(Button.CommandParameterProperty, new Binding());
        remove.Content = new MaterialIcon
        {
            Kind = MaterialIconKind.Close,
            Width = 14,
            Height = 14
        };

        return chip;
    }
}
