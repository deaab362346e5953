/*
 * Builds, in code rather than XAML, two row templates for the attendance section: a week band with
 * a school icon and bound Title and Range text, and a week note with a calendar icon and bound
 * Text. Both put an empty Border in an Auto first column so their content lines up beside a week
 * column. Their look comes from styles keyed on the att-wkcol, att-band and att-ico classes, and
 * their text from whatever DataContext the returned control gets.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Attendance;

public partial class AttendanceSectionView : UserControl
{
    private static partial class Templates
    {
        /// <summary>
        /// Creates a new control tree on every call, so no two bands share elements.
        /// </summary>
        public static Control BuildWeekBand()
        {
            // The Auto column takes the width of the styled week column, and the star column gives
            // the band all remaining width.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

            var weekColumn = new Border();
            weekColumn.Classes.Add("att-wkcol");
            grid.Children.Add(weekColumn);

            var band = new Border();
            grid.Children.Add(band);
            // Without this the band would stay in column 0, on top of the week column.
            Grid.SetColumn(band, 1);
            band.Classes.Add("att-band");

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8d
            };
            band.Child = row;

            var icon = new MaterialIcon();
            row.Children.Add(icon);
            icon.Classes.Add("att-ico");
            icon.Kind = MaterialIconKind.SchoolOutline;

            var title = new TextBlock();
            row.Children.Add(title);
            title.Classes.Add("caption");
            title.FontWeight = FontWeight.SemiBold;
            // The path is looked up by name on the data context at runtime, so renaming that
            // property gives no compile error.
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.VerticalAlignment = VerticalAlignment.Center;

            var subtitle = new TextBlock();
            row.Children.Add(subtitle);
            subtitle.Classes.Add("caption");
            subtitle.Classes.Add("faint");
            subtitle.Bind(TextBlock.TextProperty, new Binding("Range"));
            subtitle.VerticalAlignment = VerticalAlignment.Center;

            return grid;
        }

        public static Control BuildWeekNote()
        {
            // The top margin of 6 puts space between the note and the row above it.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Margin = new Thickness(0d, 6d, 0d, 0d)
            };

            var weekColumn = new Border();
            weekColumn.Classes.Add("att-wkcol");
            grid.Children.Add(weekColumn);

            var row = new StackPanel();
            grid.Children.Add(row);
            Grid.SetColumn(row, 1);
            row.Orientation = Orientation.Horizontal;
            row.Spacing = 8d;
            // The left margin of 3 shifts the note's content slightly right of the column edge.
            row.Margin = new Thickness(3d, 0d, 0d, 0d);

            var icon = new MaterialIcon();
            row.Children.Add(icon);
            icon.Classes.Add("att-ico");
            icon.Kind = MaterialIconKind.CalendarBlankOutline;

            var text = new TextBlock();
            row.Children.Add(text);
            text.Classes.Add("caption");
            text.Classes.Add("faint");
            text.Bind(TextBlock.TextProperty, new Binding("Text"));
            text.VerticalAlignment = VerticalAlignment.Center;

            return grid;
        }
    }
}
