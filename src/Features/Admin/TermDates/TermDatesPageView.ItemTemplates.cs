/*
 * Builds, in code rather than markup, the three item templates the term dates page exposes as
 * static fields: a plain name label, a clickable term row, and a small coloured swatch beside a
 * label. Each FuncDataTemplate ignores its item and scope arguments and builds a fresh control
 * tree, whose values come from bindings resolved against the item set as the control's data
 * context. The term row reports a click through a command found on the enclosing UserControl's
 * data context and passes the row's own item as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace ZalvoVo.Desktop.Features.Admin.TermDates;

public partial class TermDatesPageView : UserControl
{
    public static readonly IDataTemplate NameItemTemplate =
        new FuncDataTemplate<object>((_, _) => BuildNameItem());

    public static readonly IDataTemplate TermRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildTermRow());

    public static readonly IDataTemplate SwatchItemTemplate =
        new FuncDataTemplate<object>((_, _) => BuildSwatchItem());

    private static Control BuildNameItem()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        return text;
    }

    private static Control BuildTermRow()
    {
        var button = new Button();
        button.Classes.Add("termrow");
        // The "selected" style class is added or removed as IsSelected changes, so the look of a
        // selected row comes from styles matching the termrow and selected classes together.
        button.BindClass("selected", new Binding("IsSelected"), null);
        // The row's DataContext is the term item, so the command is looked up on the DataContext
        // of the nearest ancestor UserControl instead; with no such ancestor the binding yields no
        // command.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectTermCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // A Binding with no path binds to the DataContext itself, so the command receives the
        // whole term item.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,64")
        };
        button.Content = grid;

        var details = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(0, 0, 12, 0)
        };
        grid.Children.Add(details);

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        details.Children.Add(header);

        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Classes.Add("h3");
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        header.Children.Add(title);

        var pill = new Border
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        pill.Classes.Add("pill");
        pill.Classes.Add("teal");
        // The pill and its status text show only while IsNow is true.
        pill.Bind(Visual.IsVisibleProperty, new Binding("IsNow"));
        header.Children.Add(pill);

        var pillText = new TextBlock();
        pillText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        pill.Child = pillText;

        var caption = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        caption.Classes.Add("caption");
        caption.Bind(TextBlock.TextProperty, new Binding("Detail"));
        details.Children.Add(caption);

        var dates = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(dates, 1);
        dates.Classes.Add("body");
        dates.Bind(TextBlock.TextProperty, new Binding("DatesText"));
        grid.Children.Add(dates);

        var length = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(length, 2);
        length.Classes.Add("body");
        length.Bind(TextBlock.TextProperty, new Binding("WeeksText"));
        grid.Children.Add(length);

        return button;
    }

    private static Control BuildSwatchItem()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 2, 0, 2)
        };

        var swatch = new Border
        {
            Width = 10,
            Height = 10,
            Opacity = 0.7
        };
        swatch.Classes.Add("swatch");
        // DynamicResourceExtension keeps the background tied to the ErrBrush resource, so a change
        // to that resource updates it; every swatch gets this same brush.
        swatch.Bind(Border.BackgroundProperty, new DynamicResourceExtension("ErrBrush"));
        panel.Children.Add(swatch);

        var text = new TextBlock();
        text.Classes.Add("body");
        // A path-less binding shows the item itself as the text, through its string conversion.
        text.Bind(TextBlock.TextProperty, new Binding());
        panel.Children.Add(text);

        return panel;
    }
}
