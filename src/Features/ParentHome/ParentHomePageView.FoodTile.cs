/*
 * Builds in code the food-and-drink tile for the parent home page. The tile is a button whose
 * command, accessible name, status line and entry lines all bind by property name to the inherited
 * data context. BuildFoodDrinkTile stacks a header row (icon, title, chevron), a status label and
 * two rows made by BuildEntryLine for eating and drinking. Looks come from style classes and
 * dynamic resources.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using ZalvoVo.Desktop.Features.Dashboard;
using ZalvoVo.Desktop.Infrastructure;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.ParentHome;

public partial class ParentHomePageView : UserControl
{
    public ParentHomePageView()
    {
        InitializeComponent();
    }

    private static Button BuildFoodDrinkTile()
    {
        var tile = new Button();
        tile.Classes.Add("tile");
        // Bindings give only a path, so they resolve against whatever DataContext the tile
        // inherits from the page.
        tile.Bind(Button.CommandProperty, new Binding("OpenFoodDrinkCommand"));
        tile.Bind(AutomationProperties.NameProperty, new Binding("FoodDrinkTileName"));

        var content = new StackPanel { Spacing = 10 };
        tile.Content = content;

        // The icon sits in the default column 0, the title fills the star column, and the chevron
        // is held at the right in the last Auto column.
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        head.Classes.Add("tilehead");
        head.Children.Add(new MaterialIcon { Kind = MaterialIconKind.SilverwareForkKnife });

        var title = new TextBlock { Text = "FOOD & DRINK" };
        Grid.SetColumn(title, 1);
        head.Children.Add(title);

        var chevron = new MaterialIcon { Kind = MaterialIconKind.ChevronRight };
        Grid.SetColumn(chevron, 2);
        chevron.Classes.Add("chev");
        head.Children.Add(chevron);
        content.Children.Add(head);

        var status = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
        status.Classes.Add("label");
        status.Bind(TextBlock.TextProperty, new Binding("FoodDrinkStatus"));
        status.Bind(Visual.IsVisibleProperty, new Binding("HasFoodDrinkStatus"));
        content.Children.Add(status);

        content.Children.Add(BuildEntryLine("Ate: ", "HasAte", "AteText"));
        content.Children.Add(BuildEntryLine("Drank: ", "HasDrank", "DrankText"));
        return tile;
    }

    /// <summary>
    /// visibleBinding and valueBinding are property paths on the data context, such as "HasAte" and
    /// "AteText", so each row shows or hides itself.
    /// </summary>
    private static TextBlock BuildEntryLine(string caption, string visibleBinding, string valueBinding)
    {
        var line = new TextBlock { TextWrapping = TextWrapping.Wrap };
        line.Bind(Visual.IsVisibleProperty, new Binding(visibleBinding));
        line.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("BodyFont"));

        var captionRun = new Run { FontSize = 13, FontWeight = FontWeight.Bold, Text = caption };
        captionRun.Bind(TextElement.ForegroundProperty, new DynamicResourceExtension("LabelBrush"));
        line.Inlines!.Add(captionRun);
        // The callers' captions already end in a space, so this inline adds a second space before
        // the value.
        line.Inlines.Add(" ");

        var valueRun = new Run { FontSize = 14 };
        valueRun.Bind(TextElement.ForegroundProperty, new DynamicResourceExtension("BrightBrush"));
        valueRun.Bind(Run.TextProperty, new Binding(valueBinding));
        line.Inlines.Add(valueRun);
        return line;
    }
}
