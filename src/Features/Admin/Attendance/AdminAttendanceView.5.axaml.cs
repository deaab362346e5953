using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace ZalvoVo.Desktop.Features.Admin.Attendance;

public partial class AdminAttendanceView : UserControl
{
    private static Control BuildDayCell()
    {
        var cell = new Border
        {
            CornerRadius = new CornerRadius(0)
        };
        cell.Classes.Add("daycell");
        // The "today" class follows IsToday on the inherited DataContext, so .daycell.today styles
        // apply only while it is true.
        cell.BindClass("today", new Binding("IsToday"), null);

        // "*,*" gives two equal halves, each slot centred in its own half.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            VerticalAlignment = VerticalAlignment.Center
        };

        var dayContent = new ContentControl
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
        dayContent.Bind(ContentControl.ContentProperty, new Binding("DayNumber"));
        grid.Children.Add(dayContent);

        var statusContent = new ContentControl
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // The right half; dayContent stays in column 0 by default.
        Grid.SetColumn(statusContent, 1);
        statusContent.Bind(ContentControl.ContentProperty, new Binding("Status"));
        grid.Children.Add(statusContent);

        cell.Child = grid;
        return cell;
    }
}
