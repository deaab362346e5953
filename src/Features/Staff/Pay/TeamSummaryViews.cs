/*
 * Builds the row controls for the pay page in code rather than markup, and defines the item types
 * they display. Each builder returns a bordered grid whose text, visibility and style classes are
 * bound by property name to the row's data context. That data context is expected to be a
 * PayAdjustmentItem, PayDetailRow or PayBreakdownLine. Because the binding paths come from nameof,
 * renaming a property on those types keeps the bindings in step.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Staff.Pay;

public partial class MyPayPageView : UserControl
{
    /// <summary>
    /// Lays out three columns: a fixed 250-pixel month column with an optional pill, a star column
    /// for the reason, and a fixed 130-pixel amount column. The service provider is needed only to
    /// resolve the localized pill label.
    /// </summary>
    internal static Control BuildAdjustmentRow(IServiceProvider serviceProvider)
    {
        var row = new Border();
        row.Classes.Add("trow");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("250,*,130")
        };
        row.Child = grid;

        var monthPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(monthPanel);

        var monthText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        monthText.Classes.Add("body");
        monthText.Bind(TextBlock.TextProperty, new Binding(nameof(PayAdjustmentItem.Month)));
        monthPanel.Children.Add(monthText);

        var thisMonthPill = new Border
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        thisMonthPill.Classes.Add("pill");
        thisMonthPill.Classes.Add("teal");
        // The pill is shown only for the item whose IsThisMonth is true; otherwise it takes no
        // space beside the month.
        thisMonthPill.Bind(Visual.IsVisibleProperty, new Binding(nameof(PayAdjustmentItem.IsThisMonth)));
        monthPanel.Children.Add(thisMonthPill);

        var thisMonthText = new TextBlock();
        // ProvideValue may give either a binding or a plain value. A binding is attached so the
        // label follows it; anything else is turned into text once, and null leaves the text null.
        var thisMonthLabel = new TExtension("staff-pay.adjust.this_month").ProvideValue(serviceProvider);
        if (thisMonthLabel is IBinding labelBinding)
            thisMonthText.Bind(TextBlock.TextProperty, labelBinding);
        else
            thisMonthText.Text = thisMonthLabel?.ToString();
        thisMonthPill.Child = thisMonthText;

        var reasonText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 12, 0)
        };
        // The reason takes the leftover width and is cut with an ellipsis, so the tooltip bound to
        // the same property shows the full text.
        Grid.SetColumn(reasonText, 1);
        reasonText.Classes.Add("body");
        reasonText.Classes.Add("muted");
        reasonText.Bind(TextBlock.TextProperty, new Binding(nameof(PayAdjustmentItem.Reason)));
        reasonText.Bind(ToolTip.TipProperty, new Binding(nameof(PayAdjustmentItem.Reason)));
        grid.Children.Add(reasonText);

        var amountText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(amountText, 2);
        amountText.Classes.Add("amount");
        // Amount is already a formatted string; its colour comes only from the credit and debit
        // classes, each switched on by its own flag.
        amountText.BindClass("credit", new Binding(nameof(PayAdjustmentItem.IsCredit)), null);
        amountText.BindClass("debit", new Binding(nameof(PayAdjustmentItem.IsDebit)), null);
        amountText.Bind(TextBlock.TextProperty, new Binding(nameof(PayAdjustmentItem.Amount)));
        grid.Children.Add(amountText);

        return row;
    }

    /// <summary>One line of the pay settings card: a <see cref="PayDetailRow"/>'s label and value.</summary>
    private static Control BuildSettingsRow()
    {
        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        label.Classes.Add("body");
        label.Classes.Add("muted");
        label.Bind(TextBlock.TextProperty, new Binding(nameof(PayDetailRow.Label)));

        var value = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(value, 1);
        value.Classes.Add("amount");
        value.Bind(TextBlock.TextProperty, new Binding(nameof(PayDetailRow.Value)));

        // The label fills the row while the value sizes to its content, so values line up against
        // the right edge.
        var row = new Border { Child = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { label, value } } };
        row.Classes.Add("trow");
        return row;
    }

    /// <summary>One line of this month's estimate; the total line is set in bold, a deduction in red.</summary>
    private static Control BuildBreakdownLine()
    {
        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 12, 0) };
        label.Classes.Add("bline");
        // The total flag adds the same class to both label and value, so styles can mark the whole
        // line.
        label.BindClass("total", new Binding(nameof(PayBreakdownLine.IsTotal)), null);
        label.Bind(TextBlock.TextProperty, new Binding(nameof(PayBreakdownLine.Label)));

        var value = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(value, 1);
        value.Classes.Add("amount");
        value.BindClass("total", new Binding(nameof(PayBreakdownLine.IsTotal)), null);
        // Negative values reuse the debit class that adjustment amounts use.
        value.BindClass("debit", new Binding(nameof(PayBreakdownLine.IsNegative)), null);
        value.Bind(TextBlock.TextProperty, new Binding(nameof(PayBreakdownLine.Value)));

        var row = new Border { Child = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { label, value } } };
        row.Classes.Add("trow");
        return row;
    }
}

public sealed record PayDetailRow(string Label, string Value);

/// <summary>
/// The flags default to false, so an ordinary line needs only its label and value.
/// </summary>
public sealed record PayBreakdownLine(
    string Label,
    string Value,
    bool IsTotal = false,
    bool IsNegative = false);

/// <summary>
/// Month, Reason and Amount are required display strings; the flags default to false, which hides
/// the pill and adds neither amount class.
/// </summary>
public sealed class PayAdjustmentItem
{
    public required string Month { get; init; }
    public required string Reason { get; init; }
    public required string Amount { get; init; }
    public bool IsCredit { get; init; }
    public bool IsDebit { get; init; }
    public bool IsThisMonth { get; init; }
}
