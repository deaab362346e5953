/*
 * Builds the controls shown in each cell of the staff attendance grid: a day cell with a day
 * number and an optional suffix, and plain text cells for in, out and hours. Every value arrives
 * through bindings with string paths, so they resolve against the row object that becomes the
 * control's data context, and any text formatting happens on that object.
 */
using System.Net.Http.Headers;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using ZalvoVo.Desktop.Infrastructure;
using ZalvoVo.Desktop.Shared.Dialogs;
using ShellViewModel = ZalvoVo.Desktop.Shell.ShellViewModel;

namespace ZalvoVo.Desktop.Features.Admin.StaffAttendance;

public partial class StaffAttendanceView : UserControl
{
    // ── Cell template builders ────────────────────────────────────────
    private static Control BuildDayCell(StaffAttendanceItem item)
    {
        var sp = new StackPanel
        {
            Margin = new global::Avalonia.Thickness(10, 0, 6, 0),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
        };
        // The tooltip is set on the whole panel, so hovering over either text shows the day label.
        var wrapper = sp;
        wrapper.Bind(Avalonia.Controls.ToolTip.TipProperty,
            new global::Avalonia.Data.Binding("Day.Label"));

        var num = new TextBlock { Classes = { "wk" } };
        // Adds the "late" style class while Day.IsLate is true and removes it when that value is
        // false.
        num.BindClass("late", new global::Avalonia.Data.Binding("Day.IsLate"), null);
        num.Bind(TextBlock.TextProperty, new global::Avalonia.Data.Binding("Day.DayNumber"));

        var suffix = new TextBlock { Classes = { "wk", "out" } };
        suffix.Bind(TextBlock.TextProperty, new global::Avalonia.Data.Binding("Day.Suffix"));
        // The suffix text is hidden unless Day.HasSuffix is true.
        suffix.Bind(Avalonia.Visual.IsVisibleProperty,
            new global::Avalonia.Data.Binding("Day.HasSuffix"));

        sp.Children.Add(num);
        sp.Children.Add(suffix);
        return sp;
    }

    private static Control BuildInCell(StaffAttendanceItem item)
    {
        var tb = new TextBlock { Classes = { "cell" } };
        tb.Bind(TextBlock.TextProperty, new global::Avalonia.Data.Binding("InDisplay"));
        return tb;
    }

    private static Control BuildOutCell(StaffAttendanceItem item)
    {
        var tb = new TextBlock { Classes = { "cell" } };
        tb.Bind(TextBlock.TextProperty, new global::Avalonia.Data.Binding("OutDisplay"));
        return tb;
    }

    private static Control BuildHoursCell(StaffAttendanceItem item)
    {
        var tb = new TextBlock { Classes = { "cell" } };
        tb.Bind(TextBlock.TextProperty, new global::Avalonia.Data.Binding("HoursDisplay"));
        return tb;
    }
}
