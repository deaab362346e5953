/*
 * Builds, in code, a clickable zones tile for the parent home page: a header row with an icon, a
 * title and a chevron, then a ring chart, a bound summary line and a fixed period caption. Every
 * changing value comes from a binding resolved against the tile's inherited DataContext, so the
 * view model must expose those property names. Looks come from the style classes added here.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
namespace ZalvoVo.Desktop.Features.ParentHome;

public partial class ParentHomePageView : UserControl
{
    private static Button BuildZonesTile()
    {
        var tile = new Button();
        tile.Classes.Add("tile");
        tile.Bind(Button.CommandProperty, new Binding("OpenZonesCommand"));
        // The content is a composite of icons and text, so screen readers get their name from
        // ZoneMembersLabel instead.
        tile.Bind(AutomationProperties.NameProperty, new Binding("ZoneMembersLabel"));

        var content = new StackPanel
        {
            Spacing = 10
        };
        tile.Content = content;

        var head = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        head.Classes.Add("tilehead");
        content.Children.Add(head);

        // With no column set, this icon stays in column 0.
        head.Children.Add(new MaterialIcon
        {
            Kind = MaterialIconKind.MapMarkerRadius
        });

        var title = new TextBlock
        {
            Text = "ZONES"
        };
        Grid.SetColumn(title, 1);
        head.Children.Add(title);

        var chevron = new MaterialIcon
        {
            Kind = MaterialIconKind.ChevronRight
        };
        Grid.SetColumn(chevron, 2);
        chevron.Classes.Add("chev");
        head.Children.Add(chevron);

        var chart = new RingChart
        {
            Width = 84,
            Height = 84,
            HorizontalAlignment = HorizontalAlignment.Center,
            InnerRatio = 0.6
        };
        chart.Bind(RingChart.SlicesProperty, new Binding("ZoneSlices"));
        content.Children.Add(chart);

        var summary = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            TextWrapping = TextWrapping.Wrap
        };
        summary.Classes.Add("ink");
        summary.Bind(TextBlock.TextProperty, new Binding("ZoneSummaryText"));
        content.Children.Add(summary);

        // This caption is fixed text and does not follow any bound period.
        var period = new TextBlock
        {
            FontSize = 12,
            Text = "Last 30 days"
        };
        period.Classes.Add("sub");
        content.Children.Add(period);

        return tile;
    }
}
