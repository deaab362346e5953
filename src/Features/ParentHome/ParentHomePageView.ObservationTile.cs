/*
 * Builds a clickable observation tile in code, with a header row, a row of chips and a coloured
 * dot, wrapped body text, and a footer with meta text and a "See the day" link. The command,
 * accessible name, texts, chips, dot colour and visibility all bind by property name, so they
 * resolve against whatever DataContext the tile inherits. Stroke and icon colours come from
 * resource observables instead of fixed brushes.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.ParentHome;

public partial class ParentHomePageView : UserControl
{
    public ParentHomePageView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Returns the tile without attaching it to anything, so the caller must place it in the visual
    /// tree before its bindings have a DataContext.
    /// </summary>
    private Button BuildLatestObservationTile()
    {
        var tile = new Button();
        tile.Classes.Add("tile");
        tile.Bind(Button.CommandProperty, new Binding("OpenLatestObservationCommand"));
        tile.Bind(AutomationProperties.NameProperty, new Binding("LatestObservationAccessibleName"));

        var content = new StackPanel { Spacing = 10 };
        tile.Content = content;

        // Three columns: the icon sits in the Auto column 0, the title stretches across the
        // middle, and the chevron keeps its natural width at the right edge.
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        head.Classes.Add("tilehead");
        content.Children.Add(head);

        // No Grid.SetColumn call is made, so the icon falls into column 0 by default.
        head.Children.Add(new MaterialIcon { Kind = MaterialIconKind.NoteTextOutline });

        var title = new TextBlock { Text = "LATEST OBSERVATION" };
        Grid.SetColumn(title, 1);
        head.Children.Add(title);

        var chevron = new MaterialIcon { Kind = MaterialIconKind.ChevronRight };
        Grid.SetColumn(chevron, 2);
        chevron.Classes.Add("chev");
        head.Children.Add(chevron);

        var chipRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        content.Children.Add(chipRow);

        // The template ignores both its item and namespace arguments and returns a fresh
        // BuildChipView result for each chip; the items presenter then sets that chip as the
        // view's DataContext.
        var chips = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 }),
            ItemTemplate = new FuncDataTemplate<Chip>((_, _) => BuildChipView())
        };
        chips.Bind(ItemsControl.ItemsSourceProperty, new Binding("LatestObservationChips"));
        chipRow.Children.Add(chips);

        var dot = new Ellipse
        {
            Width = 12,
            Height = 12,
            StrokeThickness = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        dot.Bind(Shape.FillProperty, new Binding("LatestObservationDotBrush"));
        // Binding to a resource observable makes the stroke follow HairlineBrush when the resource
        // changes, for example on a theme switch.
        dot.Bind(Shape.StrokeProperty, dot.GetResourceObservable("HairlineBrush"));
        // Inside the horizontal StackPanel, a hidden dot takes no space, so the chips need no gap
        // adjustment.
        dot.Bind(IsVisibleProperty, new Binding("HasLatestObservationDot"));
        chipRow.Children.Add(dot);

        // Long observations wrap to at most three lines, and the last visible line ends with an
        // ellipsis.
        var text = new TextBlock
        {
            FontSize = 15,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 3,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        text.Classes.Add("ink");
        text.Bind(TextBlock.TextProperty, new Binding("LatestObservationText"));
        content.Children.Add(text);

        // The meta text takes the remaining width and trims, while the Auto column keeps the link
        // whole at the right.
        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        content.Children.Add(footer);

        var meta = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        meta.Classes.Add("sub");
        meta.Bind(TextBlock.TextProperty, new Binding("LatestObservationMeta"));
        // Hiding the meta leaves column 0 empty, but the link stays right-aligned in column 1.
        meta.Bind(IsVisibleProperty, new Binding("HasLatestObservationMeta"));
        footer.Children.Add(meta);

        var link = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        Grid.SetColumn(link, 1);
        footer.Children.Add(link);

        var linkText = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Text = "See the day",
            VerticalAlignment = VerticalAlignment.Center
        };
        linkText.Classes.Add("label");
        link.Children.Add(linkText);

        var linkIcon = new MaterialIcon
        {
            Kind = MaterialIconKind.ChevronRight,
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        linkIcon.Bind(ForegroundProperty, linkIcon.GetResourceObservable("LabelBrush"));
        link.Children.Add(linkIcon);

        return tile;
    }
}
