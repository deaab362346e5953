/*
 * Builds each consent form row in the "FormsList" list box in code rather than in markup. The
 * constructor loads the XAML, then gives the list box a template that calls BuildRequestRow once
 * per item. Every element binds by property name to the item's data context, so these strings must
 * match the members of ConsentFormRow. Boolean bindings switch style classes on and off so that
 * styles defined elsewhere decide how overdue, closed, open and error states look.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace ZalvoVo.Desktop.Features.Consent.Admin;

public partial class ConsentAdminView : UserControl
{
    public ConsentAdminView()
    {
        // Load must run before FindControl, because the named list box only exists once the markup
        // is loaded; otherwise the null-forgiving lookup would fail.
        AvaloniaXamlLoader.Load(this);
        // The template ignores both the item and the name scope, because each new row inherits its
        // item as its data context and the bindings resolve against it.
        this.FindControl<ListBox>("FormsList")!.ItemTemplate = new FuncDataTemplate<ConsentFormRow>((_, _) => BuildRequestRow());
    }

    private static Control BuildRequestRow()
    {
        var row = new Border();
        row.Classes.Add("formrow");
        // BindClass adds "overdue" while IsOverdue is true and removes it when it is false.
        row.BindClass("overdue", new Binding("IsOverdue"), null);
        row.BindClass("closed", new Binding("IsClosed"), null);

        var stack = new StackPanel { Spacing = 10 };
        row.Child = stack;

        // The title takes the leftover width and the pill only the width its content needs, so a
        // long title is trimmed rather than pushing the pill off the row.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        stack.Children.Add(header);

        var title = new TextBlock();
        header.Children.Add(title);
        title.Classes.Add("rowtitle");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.FontWeight = FontWeight.SemiBold;
        title.FontSize = 14.5;
        title.TextWrapping = TextWrapping.NoWrap;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.VerticalAlignment = VerticalAlignment.Center;
        // The tooltip repeats the title, so text cut off by the ellipsis can still be read in
        // full.
        title.Bind(ToolTip.TipProperty, new Binding("Title"));

        var pill = new Border();
        header.Children.Add(pill);
        Grid.SetColumn(pill, 1);
        pill.Classes.Add("pill");
        pill.BindClass("teal", new Binding("IsOpen"), null);
        pill.Margin = new Thickness(10, 0, 0, 0);
        pill.VerticalAlignment = VerticalAlignment.Center;

        var status = new TextBlock();
        pill.Child = status;
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));

        var counts = new ConsentCountsBar();
        stack.Children.Add(counts);
        counts.Bind(ConsentCountsBar.TotalProperty, new Binding("Total"));
        counts.Bind(ConsentCountsBar.SignedProperty, new Binding("Signed"));
        counts.Bind(ConsentCountsBar.DeclinedProperty, new Binding("Declined"));

        // Only the middle declined text sits in a star column, so it is trimmed first while the due
        // date and progress keep their full width.
        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        stack.Children.Add(footer);

        var due = new TextBlock();
        footer.Children.Add(due);
        due.Classes.Add("caption");
        due.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrightBrush"));
        due.FontWeight = FontWeight.SemiBold;
        due.Bind(TextBlock.TextProperty, new Binding("MetaRight"));
        due.TextWrapping = TextWrapping.NoWrap;

        var declined = new TextBlock();
        footer.Children.Add(declined);
        Grid.SetColumn(declined, 1);
        declined.Classes.Add("caption");
        declined.Margin = new Thickness(6, 0, 8, 0);
        declined.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("ErrBrush"));
        declined.Bind(TextBlock.TextProperty, new Binding("DeclinedText"));
        // When HasDeclined is false the middle column is simply empty, and the due date and
        // progress text stay at the row's edges.
        declined.Bind(Visual.IsVisibleProperty, new Binding("HasDeclined"));
        declined.TextWrapping = TextWrapping.NoWrap;
        declined.TextTrimming = TextTrimming.CharacterEllipsis;

        var progress = new TextBlock();
        footer.Children.Add(progress);
        Grid.SetColumn(progress, 2);
        progress.Classes.Add("caption");
        // This reuses IsOverdue, so an overdue row also shows its progress text in the error
        // style.
        progress.BindClass("error", new Binding("IsOverdue"), null);
        progress.Bind(TextBlock.TextProperty, new Binding("ProgressText"));
        progress.TextWrapping = TextWrapping.NoWrap;

        return row;
    }
}
