/*
 * Builds, in code, the item and panel templates for the region step's calendar preview and option
 * lists. The static fields hold shared templates for weekday headers, a one-row panel and day
 * cells. The factory methods return a new template for each list: zone rows, date-format cards,
 * clock styles, week starts and the date-list panel. Each template binds its controls by property
 * name to the item it is given, so an item's property names must match these bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace ZalvoVo.Desktop.Setup.Steps.Device;

public partial class RegionStepView : UserControl
{
    private static readonly IDataTemplate WeekdayHeaderTemplate = new FuncDataTemplate<object>((_, _) =>
        new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Label"),
            FontSize = 13.5
        });

    private static readonly ITemplate<Panel?> SingleRowPanelTemplate = new FuncTemplate<Panel?>(() =>
    {
        var grid = new UniformGrid();
        // Rows is set at template priority rather than as a local value, so a local Rows set later
        // on the panel takes precedence; with Rows at 1 and Columns unset, the grid splits its
        // width evenly, for example seven items get seven equal cells.
        grid.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
        return grid;
    });

    private static readonly IDataTemplate DayCellTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var border = new Border();
        border.Classes.Add("day");
        // Each bound flag adds or removes its class, so styles keyed on "day.today" or
        // "day.weekend" follow the item's IsToday and IsWeekend values.
        border.BindClass("today", new Binding("IsToday"), null);
        border.BindClass("weekend", new Binding("IsWeekend"), null);
        border.Child = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Label")
        };
        return border;
    });

    /// <summary>A zone row: its display name over its id.</summary>
    private static IDataTemplate ZoneOptionTemplate() => new FuncDataTemplate<ZoneOption>((_, _) => new StackPanel
    {
        Spacing = 1,
        Children = { BoundText("Display", "body"), BoundText("Id", "caption", "faint", "mono") }
    });

    /// <summary>A date format: label and sample, its hint, and the recommended or misread pill.</summary>
    private static IDataTemplate DateFormatTemplate() => new FuncDataTemplate<DateFormatOption>((_, _) =>
    {
        var recommended = new Border { Classes = { "pill", "ok" }, Child = LocalizedText("setup-device.region.recommended") };
        recommended.Bind(IsVisibleProperty, new Binding("IsRecommended"));
        var risky = new Border { Classes = { "pill", "warn" }, Child = LocalizedText("setup-device.region.misread") };
        risky.Bind(IsVisibleProperty, new Binding("IsRisky"));
        Localize(risky, ToolTip.TipProperty, "setup-device.region.misread_tip");
        // Both pills sit in one Panel and share the same cell, so if IsRecommended and IsRisky are
        // both true they overlap.
        var pills = new Panel { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8, 1, 0, 0), Children = { recommended, risky } };
        Grid.SetColumn(pills, 1);
        var text = new StackPanel { Spacing = 2, Children = { BoundText("Sample", "mono", "h3"), BoundText("Label", "body"), BoundText("Hint", "caption") } };
        // The star column gives the text all the width the Auto pill column does not need.
        return new Border { Classes = { "option" }, Padding = new Thickness(14, 10), Child = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { text, pills } } };
    });

    /// <summary>A clock style: its label and a sample time.</summary>
    private static IDataTemplate ClockOptionTemplate() => new FuncDataTemplate<ChoiceOption>((_, _) =>
    {
        var sample = BoundText("Sample", "caption", "mono");
        // When HasSample is false the sample line is hidden and only the label shows.
        sample.Bind(IsVisibleProperty, new Binding("HasSample"));
        return new StackPanel { Spacing = 1, Children = { BoundText("Label"), sample } };
    });

    /// <summary>A first day of the week, by name.</summary>
    private static IDataTemplate WeekStartTemplate() => new FuncDataTemplate<ChoiceOption>((_, _) => BoundText("Label"));

    /// <summary>Two columns by default; Relayout drops to one on a narrow card.</summary>
    private static ITemplate<Panel?> DateListPanel() => new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 2 });
}
