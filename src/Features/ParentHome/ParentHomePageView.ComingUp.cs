/*
 * Builds the "coming up" tile in code as a button that runs OpenComingUpCommand. Its body stacks a
 * header row, a list of text lines from ComingUpLines and a progress track. Every binding resolves
 * against the data context the tile inherits, so that context must expose these property names.
 * The builders are static and share no state.
 */
namespace ZalvoVo.Desktop.Features.ParentHome;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

public partial class ParentHomePageView : UserControl
{
    public ParentHomePageView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private static Control BuildComingUpTile()
    {
        var tile = new Button();
        tile.Classes.Add("tile");
        tile.Bind(Button.CommandProperty, new Binding("OpenComingUpCommand"));
        tile.Bind(AutomationProperties.NameProperty, new Binding("ComingUpAccessibleName"));

        var body = new StackPanel { Spacing = 10 };
        tile.Content = body;

        // The star middle column lets the title take the spare width, pushing the chevron to the
        // right edge; the icon has no column set, so it sits in column 0.
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        head.Classes.Add("tilehead");
        head.Children.Add(new MaterialIcon { Kind = MaterialIconKind.CalendarClock });

        var title = new TextBlock { Text = "COMING UP" };
        Grid.SetColumn(title, 1);
        head.Children.Add(title);

        var chevron = new MaterialIcon { Kind = MaterialIconKind.ChevronRight };
        Grid.SetColumn(chevron, 2);
        chevron.Classes.Add("chev");
        head.Children.Add(chevron);
        body.Children.Add(head);

        var lines = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 6 }),
            ItemTemplate = new FuncDataTemplate<ComingLine>((_, _) => BuildComingLine()),
        };
        lines.Bind(ItemsControl.ItemsSourceProperty, new Binding("ComingUpLines"));
        body.Children.Add(lines);

        var progress = new ProgressTrack
        {
            Height = 6,
            Margin = new Thickness(0, 2, 0, 0),
        };
        progress.Bind(ProgressTrack.ValueProperty, new Binding("ComingUpProgress"));
        progress.Bind(Visual.IsVisibleProperty, new Binding("HasComingUpProgress"));
        // Dynamic resources are looked up again when the resource changes, so the brushes follow
        // theme switches.
        progress.Bind(ProgressTrack.TrackProperty, new DynamicResourceExtension("ChipMutedBrush"));
        progress.Bind(ProgressTrack.FillProperty, new DynamicResourceExtension("AccentBrush"));
        body.Children.Add(progress);

        return tile;
    }

    private static Control BuildComingLine()
    {
        var line = new TextBlock();
        line.Classes.Add("comingline");
        // The "first" class is present only while IsFirst is true, so styles can treat the first
        // line differently.
        line.BindClass("first", new Binding("IsFirst"), null);
        line.Bind(TextBlock.TextProperty, new Binding("Text"));
        line.TextWrapping = TextWrapping.Wrap;
        return line;
    }

    /// <summary>
    /// Each use of this template creates a new horizontal WrapPanel.
    /// </summary>
    private static readonly FuncTemplate<Panel?> HorizontalWrapPanel =
        new(() => new WrapPanel { Orientation = Orientation.Horizontal });
}
