/*
 * Builds, in code, one row of the data-rights request list. The row has a thin selection bar, then
 * a bordered area with four columns: an icon with title and reference, the legal category, a due
 * date with a hint, and a status pill. Text, icon and pill classes are bound by property name to
 * the row's inherited DataContext. Brushes and the mono font come from resource observables, so
 * they resolve from where the row sits in the visual tree. Each call returns a fresh control tree,
 * so rows never share controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.DataRights;

public partial class DataRightsPageView : UserControl
{
    internal static Control BuildRequestRow()
    {
        // Column 0 is a fixed 3 units wide for the selection bar, and column 1 takes the remaining
        // width for the content.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("3,*") };

        // Sets no size or colour, so its look comes from styles that match the "selbar" class.
        var selectionBar = new Border();
        selectionBar.Classes.Add("selbar");
        row.Children.Add(selectionBar);

        var rowBorder = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(17, 11, 16, 11)
        };
        Grid.SetColumn(rowBorder, 1);
        // The brush is looked up by resource key and follows the resource once the row is
        // attached, instead of being read once at build time.
        rowBorder.Bind(Border.BorderBrushProperty, rowBorder.GetResourceObservable("EdgeSoftBrush"));
        row.Children.Add(rowBorder);

        // The star column absorbs spare width, while the fixed 104, 118 and 124 widths keep
        // category, due and status aligned across separately built rows.
        var columns = new Grid { ColumnDefinitions = new ColumnDefinitions("*,104,118,124") };
        rowBorder.Child = columns;

        // The icon takes only its 18-unit width, leaving the star column to the title stack so
        // ellipsis trimming has a bounded width.
        var heading = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        columns.Children.Add(heading);

        var icon = new MaterialIcon
        {
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.Bind(MaterialIcon.KindProperty, new Binding("Icon"));
        icon.Bind(MaterialIcon.ForegroundProperty, icon.GetResourceObservable("TealBrightBrush"));
        heading.Children.Add(icon);

        var titleStack = new StackPanel
        {
            Margin = new Thickness(12, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 1
        };
        Grid.SetColumn(titleStack, 1);
        heading.Children.Add(titleStack);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = RowTitleFontSize,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        titleStack.Children.Add(title);

        var reference = new TextBlock
        {
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        reference.Classes.Add("caption");
        reference.Bind(TextBlock.FontFamilyProperty, reference.GetResourceObservable("MonoFont"));
        reference.Bind(TextBlock.TextProperty, new Binding("Reference"));
        titleStack.Children.Add(reference);

        // Unlike the title, reference and due hint, this text has no trimming set.
        var category = new TextBlock
        {
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap
        };
        Grid.SetColumn(category, 1);
        category.Bind(TextBlock.TextProperty, new Binding("Legal"));
        columns.Children.Add(category);

        var dueStack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 1
        };
        Grid.SetColumn(dueStack, 2);
        columns.Children.Add(dueStack);

        var dueDate = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.NoWrap
        };
        dueDate.Bind(TextBlock.TextProperty, new Binding("DueShort"));
        dueStack.Children.Add(dueDate);

        var dueCaption = new TextBlock
        {
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        dueCaption.Classes.Add("caption");
        dueCaption.Bind(TextBlock.TextProperty, new Binding("DueHint"));
        dueStack.Children.Add(dueCaption);

        // The base "pill" class always applies. Each flag adds its own class, so if none is true
        // only the base style shows. If several are true, all their classes apply at once.
        var pill = new Border { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(pill, 3);
        pill.Classes.Add("pill");
        pill.BindClass("teal", new Binding("IsTeal"), null);
        pill.BindClass("ok", new Binding("IsOk"), null);
        pill.BindClass("warn", new Binding("IsWarn"), null);
        pill.BindClass("err", new Binding("IsErr"), null);
        columns.Children.Add(pill);

        // Sits inside the pill border, so the pill's styled background and padding surround the
        // status text.
        var status = new TextBlock { TextWrapping = TextWrapping.NoWrap };
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        pill.Child = status;

        return row;
    }
}
