/*
 * Builds the clickable "today" tile in code and returns its root Button. The tile has four stacked
 * parts: a header with a calendar icon, a "TODAY" label and a chevron; an avatar beside a title
 * and call-to-action line; a row with a status pill and a subtext; and a meta label. Every
 * changing value comes from a binding by path with no explicit source, so each one reads from
 * whatever DataContext the returned tile inherits where it is placed. Sizes and fonts are set
 * here, while the rest of the look depends on the style classes added to each element.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.ParentHome
{
    public partial class ParentHomePageView : UserControl
    {
        private partial class XamlClosure_50
        {
            /// <summary>
            /// The serviceProvider argument is never read. Each call builds a new, separate element
            /// tree and returns its root typed as object.
            /// </summary>
            public static object Build_1(global::System.IServiceProvider serviceProvider)
            {
                var tile = new Button();
                tile.Classes.Add("tile");
                // Clicking the tile runs the command that the DataContext exposes as Today.
                tile.Bind(Button.CommandProperty, new Binding("Today"));
                // The tile's content is made of many pieces, so screen readers get a single name
                // from AccessibilityText.
                tile.Bind(AutomationProperties.NameProperty, new Binding("AccessibilityText"));

                var tileBody = new StackPanel
                {
                    Spacing = 10
                };
                tile.Content = tileBody;

                // The Auto, Star and Auto columns let the icon and chevron take their natural
                // width while the label fills the rest, which keeps the chevron against the right
                // edge.
                var tileHead = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                    }
                };
                tileHead.Classes.Add("tilehead");
                tileBody.Children.Add(tileHead);

                // The icon gets no column call, so it stays in column 0, the default.
                tileHead.Children.Add(new MaterialIcon
                {
                    Kind = MaterialIconKind.CalendarToday
                });

                var headText = new TextBlock
                {
                    Text = "TODAY"
                };
                Grid.SetColumn(headText, 1);
                tileHead.Children.Add(headText);

                var chevron = new MaterialIcon
                {
                    Kind = MaterialIconKind.ChevronRight
                };
                Grid.SetColumn(chevron, 2);
                chevron.Classes.Add("chev");
                tileHead.Children.Add(chevron);

                var row = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                    }
                };
                tileBody.Children.Add(row);

                // The corner radius of 28 is half of the 56 width and height, which turns the
                // border into a circle.
                var avatar = new Border
                {
                    Width = 56,
                    Height = 56,
                    CornerRadius = new CornerRadius(28)
                };
                avatar.Classes.Add("avatar");
                row.Children.Add(avatar);

                // A Panel stacks its children in the same space. The initials are added first and
                // the image second, so the image draws on top of the initials.
                var avatarPanel = new Panel();
                avatar.Child = avatarPanel;

                var initials = new TextBlock
                {
                    FontSize = 20
                };
                initials.Classes.Add("initials");
                initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
                avatarPanel.Children.Add(initials);

                var avatarImage = new Image
                {
                    Stretch = Stretch.UniformToFill
                };
                avatarImage.Bind(Image.SourceProperty, new Binding("AvatarUrl"));
                // The image's visibility follows HasAvatar, not whether AvatarUrl holds a value.
                // When HasAvatar is false the image is hidden and the initials underneath show.
                avatarImage.Bind(Visual.IsVisibleProperty, new Binding("HasAvatar"));
                avatarPanel.Children.Add(avatarImage);

                // The 14-pixel left margin sets the text apart from the 56-pixel avatar, and
                // column 1 (Star) gives it all the remaining width.
                var rowBody = new StackPanel
                {
                    Margin = new Thickness(14, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 3
                };
                Grid.SetColumn(rowBody, 1);
                row.Children.Add(rowBody);

                // A long title wraps and is cut off after two lines, so the row's height stays
                // within a fixed limit.
                var headline = new TextBlock
                {
                    FontSize = 22,
                    TextWrapping = TextWrapping.Wrap,
                    MaxLines = 2
                };
                headline.Classes.Add("headline");
                headline.Bind(TextBlock.TextProperty, new Binding("Title"));
                rowBody.Children.Add(headline);

                // The call-to-action stays on one line and ends with an ellipsis if too long. It
                // shows only when ShowCta is true.
                var sub = new TextBlock
                {
                    FontSize = 13,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                sub.Classes.Add("sub");
                sub.Bind(TextBlock.TextProperty, new Binding("CtaText"));
                sub.Bind(Visual.IsVisibleProperty, new Binding("ShowCta"));
                rowBody.Children.Add(sub);

                var pills = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10
                };
                tileBody.Children.Add(pills);

                var enrolledPill = new Border();
                enrolledPill.Classes.Add("pill");
                // The pill's background is bound to the view model instead of coming from the
                // "pill" style class, so its color can follow the enrollment state.
                enrolledPill.Bind(Border.BackgroundProperty, new Binding("EnrolledPillBackground"));
                pills.Children.Add(enrolledPill);

                var pillContent = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6
                };
                enrolledPill.Child = pillContent;

                // The 8-by-8 dot has its own visibility binding, so the pill can show its text
                // without the dot.
                var dot = new Ellipse
                {
                    Width = 8,
                    Height = 8,
                    VerticalAlignment = VerticalAlignment.Center
                };
                dot.Bind(Shape.FillProperty, new Binding("EnrolledDot"));
                dot.Bind(Visual.IsVisibleProperty, new Binding("EnrolledVisible"));
                pillContent.Children.Add(dot);

                var pillText = new TextBlock
                {
                    FontSize = 13,
                    FontWeight = FontWeight.Bold
                };
                pillText.Classes.Add("ink");
                pillText.Bind(TextBlock.TextProperty, new Binding("EnrolledPillText"));
                pillContent.Children.Add(pillText);

                // The subtext is centered vertically so it lines up with the pill beside it.
                var pillsSub = new TextBlock
                {
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center
                };
                pillsSub.Classes.Add("sub");
                pillsSub.Bind(TextBlock.TextProperty, new Binding("SubText"));
                pillsSub.Bind(Visual.IsVisibleProperty, new Binding("SubTextVisible"));
                pills.Children.Add(pillsSub);

                // The meta line sits at the bottom of the tile, below the pill row, and shows only
                // when MetaVisible is true.
                var meta = new TextBlock
                {
                    FontSize = 12,
                    FontWeight = FontWeight.Medium
                };
                meta.Classes.Add("label");
                meta.Bind(TextBlock.TextProperty, new Binding("MetaText"));
                meta.Bind(Visual.IsVisibleProperty, new Binding("MetaVisible"));
                tileBody.Children.Add(meta);

                return tile;
            }
        }
    }
}
