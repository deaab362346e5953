/*
 * Builds, in code, the visuals for two kinds of list rows, a shift row and a pay-line row. Each is
 * a padded Border around a two-column grid whose left cell takes the remaining width and whose
 * right cell sizes to its content. Neither method sets any data itself: all text and style classes
 * come from bindings on the row's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZalvoVo.Desktop.Features.Staff.Pay
{
    public partial class MyPayPageView : UserControl
    {
        private static Control BuildShiftRow()
        {
            var row = new Border();
            row.Classes.Add("trow");
            row.Padding = new Thickness(18, 9, 18, 9);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            row.Child = grid;

            var when = new TextBlock();
            grid.Children.Add(when);
            when.Classes.Add("body");
            when.Classes.Add("muted");
            when.Bind(TextBlock.TextProperty, new Binding("When"));

            var shiftRange = new TextBlock();
            grid.Children.Add(shiftRange);
            // Column 1 is the Auto column, so the shift range hugs the right edge while the star
            // column absorbs the spare width.
            Grid.SetColumn(shiftRange, 1);
            shiftRange.Classes.Add("body");
            shiftRange.FontWeight = FontWeight.SemiBold;
            shiftRange.Bind(TextBlock.TextProperty, new Binding("ShiftRange"));

            return row;
        }

        private static Control BuildPayLineRow()
        {
            var row = new Border();
            row.Classes.Add("trow");
            row.Padding = new Thickness(18, 9, 18, 9);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            row.Child = grid;

            var description = new TextBlock();
            grid.Children.Add(description);
            description.Classes.Add("bline");
            // Both cells toggle "total" from the same IsTotal value, so styles can mark a total
            // line across the whole row; "debit" is set only on the amount.
            description.BindClass("total", new Binding("IsTotal"), null);
            description.TextWrapping = TextWrapping.Wrap;
            // Wrapping keeps long descriptions inside the star column, and the right margin leaves
            // a 16-unit gap before the amount.
            description.Margin = new Thickness(0, 0, 16, 0);
            description.VerticalAlignment = VerticalAlignment.Center;
            description.Bind(TextBlock.TextProperty, new Binding("Description"));

            var amount = new TextBlock();
            grid.Children.Add(amount);
            Grid.SetColumn(amount, 1);
            amount.Classes.Add("amount");
            amount.BindClass("total", new Binding("IsTotal"), null);
            amount.BindClass("debit", new Binding("IsDebit"), null);
            // Centring both cells keeps a one-line amount level with the middle of a description
            // that wraps onto several lines.
            amount.VerticalAlignment = VerticalAlignment.Center;
            amount.Bind(TextBlock.TextProperty, new Binding("AmountText"));

            return row;
        }
    }
}
