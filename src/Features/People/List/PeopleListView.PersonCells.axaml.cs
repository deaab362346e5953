/*
 * Builds the cell controls for a people list. A person cell puts an avatar on the left and the
 * person's name with an optional caption on the right. A contact cell shows an email line. Every
 * value comes from a binding by property name against the cell's DataContext, so these members
 * must exist on the row object.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;

namespace ZalvoVo.Desktop.Features.People.List;

public partial class PeopleListView : UserControl
{
    /// <summary>
    /// Lays the cell out as a two-column grid. The fixed-size avatar sits in the Auto column and
    /// the text stack fills the rest, so a long name is trimmed with an ellipsis instead of
    /// widening the row.
    /// </summary>
    private static Control BuildPersonCell(object? item, INameScope scope)
    {
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(14, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        var avatarHost = new Panel
        {
            Width = 34,
            Height = 34,
            VerticalAlignment = VerticalAlignment.Center
        };
        root.Children.Add(avatarHost);

        var avatar = new Border();
        avatar.Classes.Add("avatar");
        // Each tone flag toggles its own style class. The flags are not exclusive, so if several
        // are true, all of their classes apply and style precedence decides the look.
        avatar.BindClass("teal", new Binding("ToneTeam"), null);
        avatar.BindClass("warn", new Binding("ToneHr"), null);
        avatar.BindClass("role-staff", new Binding("ToneStaff"), null);
        avatar.BindClass("role-parent", new Binding("ToneParent"), null);
        avatar.BindClass("role-external", new Binding("ToneExternal"), null);
        avatar.BindClass("role-terminal", new Binding("ToneTerminal"), null);
        avatarHost.Children.Add(avatar);

        var initials = new TextBlock();
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
        avatar.Child = initials;

        // A corner radius of 17 is half the 34-pixel size, and clipping to bounds makes the photo
        // a circle.
        var photoFrame = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(17),
            ClipToBounds = true
        };
        photoFrame.Bind(Visual.IsVisibleProperty, new Binding("HasAvatar"));
        // Added after the avatar so the photo draws on top and hides the initials whenever
        // HasAvatar is true; swapping the order would leave the initials covering the photo.
        avatarHost.Children.Add(photoFrame);

        // UniformToFill covers the whole circle and crops any overflow, so no gaps are left around
        // the photo.
        var photo = new Image
        {
            Stretch = Stretch.UniformToFill
        };
        photo.Bind(Image.SourceProperty, new Binding("Avatar"));
        photoFrame.Child = photo;

        var texts = new StackPanel
        {
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 1
        };
        Grid.SetColumn(texts, 1);
        root.Children.Add(texts);

        var name = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        texts.Children.Add(name);

        var caption = new TextBlock
        {
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        caption.Classes.Add("caption");
        caption.Bind(TextBlock.TextProperty, new Binding("SecondaryText"));
        // Hides the caption when there is no secondary text, so the name stands alone and stays
        // vertically centred.
        caption.Bind(Visual.IsVisibleProperty, new Binding("HasSecondary"));
        texts.Children.Add(caption);

        return root;
    }

    /// <summary>
    /// Displays EmailText in the cell while the tooltip binds to Email, so hovering shows the Email
    /// value even when the displayed text differs from it.
    /// </summary>
    private static Control BuildContactCell(object? item, INameScope scope)
    {
        var cell = new TextBlock();
        cell.Classes.Add("cell");
        cell.Bind(TextBlock.TextProperty, new Binding("EmailText"));
        cell.Bind(ToolTip.TipProperty, new Binding("Email"));
        return cell;
    }
}
