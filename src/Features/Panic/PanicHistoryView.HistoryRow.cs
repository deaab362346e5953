/*
 * Builds one row of the panic history list in code: a title with an optional error icon and note,
 * the raised date and time, the open duration and a status pill. Every binding has no explicit
 * source, so it resolves against the DataContext the row inherits. That object must expose the
 * bound property names. The title column takes the spare width and the other three columns size to
 * their content.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Panic;

public partial class PanicHistoryView : UserControl
{
    internal static Control BuildHistoryRow()
    {
        // The star column gets whatever width the three Auto columns leave, so a long title is
        // what gets squeezed on a narrow row.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
            Margin = new Thickness(18, 8, 18, 8)
        };

        var titleColumn = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
            Spacing = 1
        };
        row.Children.Add(titleColumn);

        var titleLine = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        titleColumn.Children.Add(titleLine);

        var errorIcon = new MaterialIcon
        {
            Kind = MaterialIconKind.AlertCircle,
            Width = 15,
            Height = 15
        };
        titleLine.Children.Add(errorIcon);
        // GetResourceObservable looks up ErrBrush through the control's resource chain, so the
        // colour follows resource or theme changes rather than being fixed when the row is built.
        errorIcon.Bind(TemplatedControl.ForegroundProperty, errorIcon.GetResourceObservable("ErrBrush"));
        errorIcon.Bind(Visual.IsVisibleProperty, new Binding("IsOpen"));

        var title = new TextBlock
        {
            Classes = { "cell" },
            FontWeight = FontWeight.SemiBold
        };
        titleLine.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("Name"));

        var detail = new TextBlock
        {
            Classes = { "cell", "dim" },
            FontSize = 12.5
        };
        titleColumn.Children.Add(detail);
        detail.Bind(TextBlock.TextProperty, new Binding("Note"));
        // HasNote hides the note line entirely, so rows without a note don't keep an empty line's
        // height.
        detail.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));

        var whenColumn = new StackPanel
        {
            Classes = { "col-when" },
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(whenColumn, 1);
        row.Children.Add(whenColumn);

        var when = new TextBlock
        {
            Classes = { "cell" }
        };
        whenColumn.Children.Add(when);
        when.Bind(TextBlock.TextProperty, new Binding("RaisedDate"));

        var time = new TextBlock
        {
            Classes = { "cell", "dim" },
            FontSize = 12
        };
        whenColumn.Children.Add(time);
        time.Bind(TextBlock.TextProperty, new Binding("RaisedTime"));

        var openFor = new TextBlock
        {
            Classes = { "cell", "col-openfor" }
        };
        // Grid.SetColumn places this child, while children that never call it, such as
        // titleColumn, stay in column 0.
        Grid.SetColumn(openFor, 2);
        row.Children.Add(openFor);
        openFor.Bind(TextBlock.TextProperty, new Binding("DurationText"));

        var statusColumn = new Panel
        {
            Classes = { "col-status" }
        };
        Grid.SetColumn(statusColumn, 3);
        row.Children.Add(statusColumn);

        var pill = new Border
        {
            Classes = { "pill" },
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        statusColumn.Children.Add(pill);
        // The ok and err style classes switch on and off as IsResolved and IsOpen change; IsOpen
        // also shows the title icon.
        pill.BindClass("ok", new Binding("IsResolved"), null!);
        pill.BindClass("err", new Binding("IsOpen"), null!);

        var status = new TextBlock();
        pill.Child = status;
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));

        return row;
    }
}
