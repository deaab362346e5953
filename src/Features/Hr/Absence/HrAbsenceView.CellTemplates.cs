/*
 * Builds the cell controls for the absence grid's columns: a coloured status pill, a muted period
 * cell, a single-line reason cell with a tooltip, and a delete button. The four public templates
 * each wrap one private builder. Every builder binds by property name against the row item that
 * becomes the cell's DataContext. The delete button is the only control that also reaches past the
 * row, up to the hosting view's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using ZalvoVo.Desktop.Core.Localization;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Hr.Absence;

/// <summary>Leave-of-absence tracker: cell templates of the absence grid.</summary>
public partial class HrAbsenceView : UserControl
{
    /// <summary>
    /// Each template ignores its arguments and builds a fresh control tree for every cell, so the
    /// row type must expose every property name bound below.
    /// </summary>
    public static readonly FuncDataTemplate<object> StatusCellTemplate = new((_, _) => BuildStatusPill());
    public static readonly FuncDataTemplate<object> DimCellTemplate = new((_, _) => BuildDimCell());
    public static readonly FuncDataTemplate<object> ReasonCellTemplate = new((_, _) => BuildReasonCell());
    public static readonly FuncDataTemplate<object> DeleteCellTemplate = new((_, _) => BuildDeleteButton());

    /// <summary>Status pill, coloured by the row's approved / pending / rejected state.</summary>
    private static Control BuildStatusPill()
    {
        var pill = new Border();
        pill.Classes.Add("pill");
        // The three flags each toggle their own class independently; a row with more than one flag
        // true carries several colour classes at once.
        pill.BindClass("ok", new Binding("IsApproved"), null!);
        pill.BindClass("teal", new Binding("IsPending"), null!);
        pill.BindClass("err", new Binding("IsRejected"), null!);
        pill.Margin = new Thickness(12, 0, 6, 0);
        pill.HorizontalAlignment = HorizontalAlignment.Left;
        pill.VerticalAlignment = VerticalAlignment.Center;

        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        text.TextWrapping = TextWrapping.NoWrap;
        pill.Child = text;
        return pill;
    }

    private static Control BuildDimCell()
    {
        var text = new TextBlock();
        text.Classes.Add("cell");
        text.Classes.Add("dim");
        // Bound to the row's PeriodText and styled with the shared cell and dim classes.
        text.Bind(TextBlock.TextProperty, new Binding("PeriodText"));
        return text;
    }

    /// <summary>Single-line reason; the full text is shown in the tooltip.</summary>
    private static Control BuildReasonCell()
    {
        var text = new TextBlock();
        text.Classes.Add("cell");
        text.Classes.Add("dim");
        // The cell shows ReasonShort, while the tooltip binds the full Reason text.
        text.Bind(TextBlock.TextProperty, new Binding("ReasonShort"));
        text.Bind(ToolTip.TipProperty, new Binding("Reason"));
        text.TextWrapping = TextWrapping.NoWrap;
        return text;
    }

    /// <summary>Delete button; runs the view model's delete command with the row as parameter.</summary>
    private static Control BuildDeleteButton()
    {
        var button = new Button();
        button.Classes.Add("icon");
        button.HorizontalAlignment = HorizontalAlignment.Center;
        button.VerticalAlignment = VerticalAlignment.Center;
        // The cell's own DataContext is the row item, so the command is looked up on the nearest
        // UserControl ancestor's DataContext instead.
        button.Bind(Button.CommandProperty, new Binding("DataContext.DeleteCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        // An empty binding passes the row item itself as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        // The tooltip text is resolved once, when the button is built, rather than bound.
        ToolTip.SetTip(button, new TExtension("hr-absence.action.delete_tip").ProvideValue(null!));

        var icon = new MaterialIcon
        {
            Kind = MaterialIconKind.TrashCanOutline,
            Width = 16,
            Height = 16,
        };
        // A dynamic resource lets the icon colour follow later changes to ErrBrush.
        icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ErrBrush"));
        button.Content = icon;
        return button;
    }
}
