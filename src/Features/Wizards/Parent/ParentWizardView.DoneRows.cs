/*
 * Builds two row controls in code whose text comes from bindings against each row's data context
 * rather than from set values. Step rows put a number badge beside wrapping text in a two-column
 * grid. Summary rows stack a label above a value. Their look depends on the style classes they
 * add.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace ZalvoVo.Desktop.Features.Wizards.Parent;

public partial class ParentWizardView : UserControl
{
    private static partial class ItemTemplates
    {
        public static Control BuildStepRow()
        {
            // The Auto column sizes to the badge and the star column takes the remaining width, so
            // long step text wraps instead of widening the row.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                },
                Margin = new Thickness(0, 0, 0, 10)
            };

            var badge = new Border();
            badge.Classes.Add("pw-num");
            var number = new TextBlock();
            number.Bind(TextBlock.TextProperty, new Binding("Number"));
            badge.Child = number;
            grid.Children.Add(badge);

            var text = new TextBlock
            {
                Margin = new Thickness(12, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            text.Classes.Add("body");
            // Without this the text defaults to column 0 and overlaps the badge.
            Grid.SetColumn(text, 1);
            text.Bind(TextBlock.TextProperty, new Binding("Text"));
            grid.Children.Add(text);

            return grid;
        }

        /// <summary>
        /// Expects a data context exposing Label, Value and IsMuted; unresolved bindings just leave
        /// the text empty.
        /// </summary>
        public static Control BuildSummaryRow()
        {
            var panel = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 10),
                Spacing = 2
            };

            var label = new TextBlock();
            label.Classes.Add("pw-sumlabel");
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            panel.Children.Add(label);

            var value = new TextBlock();
            value.Classes.Add("pw-sumvalue");
            // Adds the "muted" class while IsMuted is true and removes it otherwise, so missing
            // answers get the dimmed style.
            value.BindClass("muted", new Binding("IsMuted"), null);
            value.TextWrapping = TextWrapping.Wrap;
            value.Bind(TextBlock.TextProperty, new Binding("Value"));
            panel.Children.Add(value);

            return panel;
        }
    }
}
