/*
 * Builds in code, not markup, the visual row shown for each absence item in this view, and exposes
 * it as a data template that creates a new control tree per item. All item-specific content comes
 * from bindings to property names on the row's DataContext, resolved at runtime: Icon, Dates,
 * KindLabel, Length, Reason, HasReason, Guidance, HasGuidance, Meta, IsPending, IsApproved,
 * IsDenied, StatusLabel, CanCancel, Cancel and ShowAskHr. Brushes come from dynamic resources.
 * Fixed button and hint texts go through BindLocalized.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using ZalvoVo.Desktop.Core.Localization;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Staff.Absence;

public partial class MyAbsenceView : UserControl
{
    private const MaterialIconKind BannerIconKind = MaterialIconKind.CommentTextOutline;

    /// <summary>
    /// The template accepts any object and ignores both the item and the name scope, so item data
    /// reaches the controls only through the DataContext bindings set up in BuildAbsenceRow.
    /// </summary>
    internal static IDataTemplate AbsenceRowTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildAbsenceRow());

    private static Control BuildAbsenceRow()
    {
        var row = new Border { Classes = { "row" } };

        // The columns hold the icon at natural width, the details filling the remaining space, and
        // status and actions at natural width. Children without Grid.SetColumn land in column 0.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        row.Child = grid;

        // Kind icon
        var kindIcon = new MaterialIcon { Width = 18, Height = 18 };
        kindIcon.Bind(MaterialIcon.KindProperty, new Binding("Icon"));
        // A dynamic resource keeps the brush linked to the resource key, so a change to that
        // resource recolours existing rows.
        kindIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TealBrightBrush"));
        var iconBox = new Border
        {
            Classes = { "icon" },
            VerticalAlignment = VerticalAlignment.Top,
            Child = kindIcon
        };
        grid.Children.Add(iconBox);

        // Details
        var details = new StackPanel { Margin = new Thickness(14, 0, 12, 0), Spacing = 3 };
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var title = new TextBlock { Classes = { "rowtitle" }, TextTrimming = TextTrimming.CharacterEllipsis };
        var titleRun = new Run();
        titleRun.Bind(Run.TextProperty, new Binding("Dates"));
        // The title is one line made of the date text, a dimmed dot separator and the kind label
        // at normal weight, and it ends in an ellipsis when space runs short.
        title.Inlines!.Add(titleRun);
        title.Inlines.Add(" ");
        var separator = new Run { Text = "  ·  " };
        separator.Bind(TextElement.ForegroundProperty, new DynamicResourceExtension("FaintBrush"));
        title.Inlines.Add(separator);
        title.Inlines.Add(" ");
        var kindRun = new Run { FontWeight = FontWeight.Normal };
        kindRun.Bind(Run.TextProperty, new Binding("KindLabel"));
        kindRun.Bind(TextElement.ForegroundProperty, new DynamicResourceExtension("DimBrush"));
        title.Inlines.Add(kindRun);
        details.Children.Add(title);

        var period = new TextBlock { Classes = { "body" } };
        period.Bind(TextBlock.TextProperty, new Binding("Length"));
        details.Children.Add(period);

        var comment = new TextBlock
        {
            Classes = { "caption" },
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Visibility follows HasReason, not whether the text is empty. The tooltip repeats the
        // full reason because the visible text is cut after two lines.
        comment.Bind(Visual.IsVisibleProperty, new Binding("HasReason"));
        comment.Bind(TextBlock.TextProperty, new Binding("Reason"));
        comment.Bind(ToolTip.TipProperty, new Binding("Reason"));
        details.Children.Add(comment);

        // HR note banner
        var banner = new Border
        {
            Classes = { "banner" },
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 4, 0, 0)
        };
        // The banner appears only when HasGuidance is true, independent of whether Guidance holds
        // text.
        banner.Bind(Visual.IsVisibleProperty, new Binding("HasGuidance"));
        var bannerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        banner.Child = bannerGrid;

        var bannerIcon = new MaterialIcon
        {
            Kind = BannerIconKind,
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0)
        };
        bannerIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TealBrightBrush"));
        bannerGrid.Children.Add(bannerIcon);

        var bannerText = new TextBlock
        {
            Margin = new Thickness(8, 0, 0, 0),
            Classes = { "caption" },
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(bannerText, 1);
        bannerText.Bind(TextBlock.TextProperty, new Binding("Guidance"));
        bannerGrid.Children.Add(bannerText);
        details.Children.Add(banner);

        var submitted = new TextBlock { Classes = { "caption", "faint" } };
        submitted.Bind(TextBlock.TextProperty, new Binding("Meta"));
        details.Children.Add(submitted);

        // Status and actions
        var actions = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        var pill = new Border { Classes = { "pill" }, HorizontalAlignment = HorizontalAlignment.Right };
        // Each style class is switched by its own flag. If several flags are true at once, all
        // their classes apply together.
        pill.BindClass("warn", new Binding("IsPending"), null);
        pill.BindClass("ok", new Binding("IsApproved"), null);
        pill.BindClass("err", new Binding("IsDenied"), null);
        var status = new TextBlock();
        status.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));
        pill.Child = status;
        actions.Children.Add(pill);

        var cancel = new Button { Classes = { "link" }, HorizontalAlignment = HorizontalAlignment.Right };
        cancel.Bind(Visual.IsVisibleProperty, new Binding("CanCancel"));
        // The command comes from the item, so clicking runs the item's Cancel, not anything on the
        // view.
        cancel.Bind(Button.CommandProperty, new Binding("Cancel"));
        BindLocalized(cancel, ContentControl.ContentProperty, "staff-absence.cancel.button");
        BindLocalized(cancel, ToolTip.TipProperty, "staff-absence.cancel.tip");
        actions.Children.Add(cancel);

        var askHr = new TextBlock
        {
            Classes = { "caption", "faint" },
            HorizontalAlignment = HorizontalAlignment.Right,
            TextAlignment = TextAlignment.Right,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 160
        };
        // The hint is shown or hidden by its own flag, separately from the cancel link's
        // CanCancel.
        askHr.Bind(Visual.IsVisibleProperty, new Binding("ShowAskHr"));
        BindLocalized(askHr, TextBlock.TextProperty, "staff-absence.cancel.ask_hr");
        actions.Children.Add(askHr);

        return row;
    }

    /// <summary>
    /// Passes no service provider to the extension. If the result is a binding, the property stays
    /// bound to it. Any other result is stored once as a fixed value.
    /// </summary>
    private static void BindLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new TExtension(key).ProvideValue(null!);
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
