/*
 * Builds one row of a PD-day list in code: a star-width text cell bound to the item's Text and an
 * auto-width close-icon button that removes that item, taking its command from the page's data
 * context and passing the row's own item as parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using ZalvoVo.Desktop.Core.Localization;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Admin.TermDates
{
    public partial class TermDatesPageView : UserControl
    {
        private static Control BuildPdDayRow(IServiceProvider serviceProvider)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                },
                Margin = new Thickness(0, 1, 0, 1)
            };

            var text = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            text.Classes.Add("body");
            text.Bind(TextBlock.TextProperty, new Binding("Text"));
            grid.Children.Add(text);

            var removeButton = new Button();
            Grid.SetColumn(removeButton, 1);
            removeButton.Classes.Add("icon");

            // The tooltip value may come back either as a binding or as a plain value, so both
            // cases are handled below.
            var tip = new TExtension("admin-term-dates.pd.remove").ProvideValue(serviceProvider);
            if (tip is IBinding tipBinding)
            {
                removeButton.Bind(ToolTip.TipProperty, tipBinding);
            }
            else
            {
                ToolTip.SetTip(removeButton, tip);
            }

            // The row's DataContext is the list item, so the command is looked up on the nearest
            // UserControl ancestor's DataContext instead.
            removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemovePdDayCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // A path-less Binding yields the row's whole DataContext, so the command receives the
            // item to remove.
            removeButton.Bind(Button.CommandParameterProperty, new Binding());

            removeButton.Content = new MaterialIcon
            {
                Kind = MaterialIconKind.Close,
                Width = 16,
                Height = 16
            };
            grid.Children.Add(removeButton);

            return grid;
        }
    }
}
