/*
 * Builds, in code, a two-column row for one week, where every binding resolves by property name
 * against the row's DataContext. The left column stacks a full label, a short label and the week
 * number. The right column is an ItemsControl that lays out the row's Days as day cells built by
 * BuildDayCell.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Attendance;

public partial class AttendanceSectionView : UserControl
{
    private static Control BuildWeekRow()
    {
        // The Auto column takes the width of the week labels, and the star column gives the
        // remaining width to the day cells.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

        var weekColumn = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 1,
        };
        weekColumn.Classes.Add("att-wkcol");
        weekColumn.Bind(ToolTip.TipProperty, new Binding("Label"));

        var fullLabel = new TextBlock();
        fullLabel.Classes.Add("att-wk");
        fullLabel.Classes.Add("full");
        // BindClass adds the current class while IsCurrent is true, and it is applied to both
        // labels.
        fullLabel.BindClass("current", new Binding("IsCurrent"), null);
        fullLabel.Bind(TextBlock.TextProperty, new Binding("Label"));
        weekColumn.Children.Add(fullLabel);

        var shortLabel = new TextBlock();
        shortLabel.Classes.Add("att-wk");
        shortLabel.Classes.Add("short");
        shortLabel.BindClass("current", new Binding("IsCurrent"), null);
        shortLabel.Bind(TextBlock.TextProperty, new Binding("ShortLabel"));
        weekColumn.Children.Add(shortLabel);

        var weekNumber = new TextBlock();
        weekNumber.Classes.Add("att-wkno");
        weekNumber.Bind(TextBlock.TextProperty, new Binding("WeekNumber"));
        weekColumn.Children.Add(weekNumber);

        grid.Children.Add(weekColumn);

        var days = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1 }),
            ItemTemplate = new FuncDataTemplate<DayCell>((_, _) => BuildDayCell()),
        };
        Grid.SetColumn(days, 1);
        days.Bind(ItemsControl.ItemsSourceProperty, new Binding("Days"));
        grid.Children.Add(days);

        return grid;
    }
}
