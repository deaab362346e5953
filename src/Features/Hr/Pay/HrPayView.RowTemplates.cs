/*
 * Builds, in code, the controls for the pay screen's grid cells, amount rows and plain list items.
 * Each method returns a new control tree whose text and state come from bindings on properties of
 * whatever data context the control receives, so nothing is shared between calls. Visual styling
 * comes from style classes and theme resources rather than fixed colors.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZalvoVo.Desktop.Features.Hr.Pay;

public partial class HrPayView : UserControl
{
    // Conteúdo dos templates de linha/célula da tela de pagamentos.
    private static class RowTemplates
    {
        // Célula numérica da grade.
        public static Control BuildNumberCell()
        {
            var cell = new TextBlock
            {
                Classes = { "cell", "num" },
                Margin  = new Thickness(14, 0, 12, 0),
            };
            // Value is shown without a converter or string format, so any formatting must already
            // be done by the bound object.
            cell.Bind(TextBlock.TextProperty, new Binding("Value"));
            return cell;
        }

        // Linha com nome, detalhe e valor (classe "minus" quando o valor reduz o total).
        public static Control BuildAmountRow()
        {
            var row = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding         = new Thickness(0, 10, 0, 10),
            };
            // Looking the brush up as a resource observable lets the bottom divider follow changes
            // to EdgeSoftBrush, such as a theme switch, instead of copying one brush value once.
            row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("EdgeSoftBrush"));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            };
            row.Child = grid;

            var texts = new StackPanel
            {
                Spacing = 2,
                Margin  = new Thickness(0, 0, 12, 0),
            };
            grid.Children.Add(texts);

            var title = new TextBlock
            {
                Classes    = { "body" },
                FontWeight = FontWeight.SemiBold,
            };
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            texts.Children.Add(title);

            var caption = new TextBlock
            {
                Classes      = { "caption", "muted" },
                TextWrapping = TextWrapping.Wrap,
            };
            caption.Bind(TextBlock.TextProperty, new Binding("Detail"));
            texts.Children.Add(caption);

            var amount = new TextBlock
            {
                Classes           = { "amount" },
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Column 1 is Auto and column 0 is star, so the amount keeps its own width while name
            // and detail take the rest, and a long detail wraps instead of pushing the amount
            // aside.
            Grid.SetColumn(amount, 1);
            // The minus class is added while IsMinus is true and removed when it turns false.
            amount.BindClass("minus", new Binding("IsMinus"), null);
            amount.Bind(TextBlock.TextProperty, new Binding("AmountText"));
            grid.Children.Add(amount);

            return row;
        }

        // Item de texto simples.
        public static Control BuildTextItem()
        {
            var item = new TextBlock();
            item.Bind(TextBlock.TextProperty, new Binding("Text"));
            return item;
        }
    }
}
