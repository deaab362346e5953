/*
 * Builds, in code instead of markup, the controls for a calendar day cell and for the AM or PM
 * ratio cell inside it. Each control gets its values only through bindings on its data context, so
 * a call yields an empty layout that fills in once a data item is assigned. The day cell places
 * its Am and Pm values side by side, and content controls render them through whatever data
 * template matches each value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Admin.Attendance;

public partial class AdminAttendanceView : UserControl
{
    /// <summary>
    /// The border gets square corners and the "daycell" class, so styles can target it.
    /// </summary>
    private static Control BuildDayCell()
    {
        var cell = new Border
        {
            CornerRadius = new CornerRadius(0)
        };
        cell.Classes.Add("daycell");
        // BindClass adds the "today" class only while IsToday is true and removes it when that
        // turns false.
        cell.BindClass("today", new Binding("IsToday"), null);

        // Two equal star columns give the AM and PM halves the same width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            VerticalAlignment = VerticalAlignment.Center
        };

        var amContent = new ContentControl
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
        amContent.Bind(ContentControl.ContentProperty, new Binding("Am"));
        grid.Children.Add(amContent);

        var pmContent = new ContentControl
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // The right half; amContent stays in column 0 by default.
        Grid.SetColumn(pmContent, 1);
        pmContent.Bind(ContentControl.ContentProperty, new Binding("Pm"));
        grid.Children.Add(pmContent);

        // The border holds the grid as its only child.
        cell.Child = grid;
        return cell;
    }

    /// <summary>
    /// One AM or PM cell: its text (the ratio, or closed / no staff / no children) with the
    /// legend's icon for the two slots that lack someone, and its tooltip.
    /// </summary>
    private static Control CreateRatioCellView()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, HorizontalAlignment = HorizontalAlignment.Center };
        // The tooltip is bound on the whole panel, so hovering over an icon or the text shows it.
        panel.Bind(ToolTip.TipProperty, new Binding("Tooltip"));

        var noStaff = new MaterialIcon { Kind = MaterialIconKind.AlertOutline, Width = 14, Height = 14, VerticalAlignment = VerticalAlignment.Center };
        // A dynamic resource lets the brush follow a theme change at runtime.
        noStaff.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ErrBrush"));
        noStaff.Bind(Visual.IsVisibleProperty, new Binding("IsBreach"));
        panel.Children.Add(noStaff);

        var noChildren = new MaterialIcon { Kind = MaterialIconKind.AccountOff, Width = 14, Height = 14, VerticalAlignment = VerticalAlignment.Center };
        noChildren.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FaintBrush"));
        noChildren.Bind(Visual.IsVisibleProperty, new Binding("IsNoChildren"));
        panel.Children.Add(noChildren);

        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        text.Classes.Add("caption");
        // The "!" negates the bound value, so the text is faint whenever IsNormal is false.
        text.BindClass("faint", new Binding("!IsNormal"), null);
        text.Bind(TextBlock.TextProperty, new Binding("Display"));
        panel.Children.Add(text);
        return panel;
    }
}
