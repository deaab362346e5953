/*
 * Builds, in code, the control for one visitor row: a round avatar showing initials or a photo on
 * the left, and on the right the visitor's name, an optional flag pill and a one-line caption.
 * Every piece of content comes from bindings on the DataContext the row inherits. The service
 * provider is used only to resolve the flag's tooltip.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Admin.Visitors;

/// <summary>
/// Reception desk — admin view of on-site visitors.
/// </summary>
public partial class AdminVisitorsView : UserControl
{
    /// <summary>
    /// Each call builds a fresh tree and sets no DataContext, so all bindings resolve against
    /// whatever item the row ends up showing.
    /// </summary>
    private static Control BuildVisitorRow(IServiceProvider serviceProvider)
    {
        // The Auto column sizes to the 34-pixel avatar, and the star column gives the details all
        // remaining width.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(14, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };

        // A Panel stacks its children in the same space. Because photoFrame is added after the
        // initials avatar, it draws on top and covers the initials whenever HasPhoto is true.
        var avatarHost = new Panel
        {
            Width = 34,
            Height = 34,
            VerticalAlignment = VerticalAlignment.Center,
        };
        row.Children.Add(avatarHost);

        var avatar = new Border();
        avatarHost.Children.Add(avatar);
        avatar.Classes.Add("avatar");
        avatar.BindClass("onsite", new Binding("OnSite"), null);

        var initials = new TextBlock();
        avatar.Child = initials;
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));

        // A corner radius of 17 is half of the 34-pixel size, so clipping turns the photo into a
        // circle.
        var photoFrame = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(17),
            ClipToBounds = true,
        };
        avatarHost.Children.Add(photoFrame);
        photoFrame.Bind(Visual.IsVisibleProperty, new Binding("HasPhoto"));

        var photoPreview = new Image();
        // The tooltip gets its own Image, a 200-wide uniform preview, because the framed photo
        // already has a parent and a control can have only one.
        ToolTip.SetTip(photoFrame, photoPreview);
        photoPreview.Bind(Image.SourceProperty, new Binding("Photo"));
        photoPreview.Width = 200;
        photoPreview.Stretch = Stretch.Uniform;

        var photo = new Image();
        photoFrame.Child = photo;
        photo.Bind(Image.SourceProperty, new Binding("Photo"));
        photo.Stretch = Stretch.UniformToFill;

        var details = new StackPanel();
        row.Children.Add(details);
        Grid.SetColumn(details, 1);
        details.Margin = new Thickness(12, 0, 0, 0);
        details.VerticalAlignment = VerticalAlignment.Center;
        details.Spacing = 1;

        // The name sits in the star column, so a long name is trimmed with an ellipsis while the
        // Auto column keeps the flag pill at full size.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };
        details.Children.Add(header);

        var name = new TextBlock();
        header.Children.Add(name);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.FontSize = 14;
        name.FontWeight = FontWeight.SemiBold;
        name.TextWrapping = TextWrapping.NoWrap;
        name.TextTrimming = TextTrimming.CharacterEllipsis;

        var flag = new Border();
        header.Children.Add(flag);
        Grid.SetColumn(flag, 1);
        flag.Classes.Add("pill");
        flag.BindClass("warn", new Binding("FlagWarn"), null);
        // The warn and err classes are bound separately, so both can apply if FlagWarn and
        // FlagBlock are both true.
        flag.BindClass("err", new Binding("FlagBlock"), null);
        flag.Margin = new Thickness(8, 0, 0, 0);
        flag.Padding = new Thickness(7, 1, 7, 1);
        flag.VerticalAlignment = VerticalAlignment.Center;
        flag.Bind(Visual.IsVisibleProperty, new Binding("Flagged"));

        var flagTip = new TExtension("admin-visitors.flag.tip").ProvideValue(serviceProvider);
        // ProvideValue may return either a binding or a plain value, so a binding is bound to the
        // tip and anything else is set directly.
        if (flagTip is IBinding flagTipBinding)
            flag.Bind(ToolTip.TipProperty, flagTipBinding);
        else
            ToolTip.SetTip(flag, flagTip);

        var flagText = new TextBlock();
        flag.Child = flagText;
        flagText.Bind(TextBlock.TextProperty, new Binding("FlagText"));
        flagText.FontSize = 11;

        var caption = new TextBlock();
        details.Children.Add(caption);
        caption.Classes.Add("caption");
        caption.Bind(TextBlock.TextProperty, new Binding("Caption"));
        // An invisible child takes no space in the StackPanel, so a row without a caption shrinks
        // to just the header.
        caption.Bind(Visual.IsVisibleProperty, new Binding("HasCaption"));
        caption.TextWrapping = TextWrapping.NoWrap;
        caption.TextTrimming = TextTrimming.CharacterEllipsis;

        return row;
    }
}
