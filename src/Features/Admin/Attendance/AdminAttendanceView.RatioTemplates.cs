/*
 * Builds Avalonia controls in code for an attendance ratio grid. A header cell per day shows a
 * label, a "today" marker and AM/PM captions. A row per brand shows its name, a breach pill and a
 * strip of day items. Bindings resolve against whatever DataContext the host gives each control,
 * so the bound names (IsToday, Label, Name, HasBreach, BreachText, Days) must exist on those
 * items. Localized strings go from TExtension through SetLocalizedText.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Admin.Attendance;

public partial class AdminAttendanceView : UserControl
{
    private partial class RatioTemplates
    {
        public static Control BuildDayHeader(IServiceProvider serviceProvider)
        {
            Border border = new Border
            {
                Classes = { "daycell" },
                Padding = new Thickness(4.0, 6.0, 4.0, 6.0),
                CornerRadius = new CornerRadius(8.0, 8.0, 0.0, 0.0)
            };
            // The "today" style class is added while IsToday is true and removed otherwise, so
            // styles can set apart the current day's header.
            border.BindClass("today", new Binding("IsToday"), null);

            StackPanel stackPanel = new StackPanel
            {
                Spacing = 4.0
            };
            border.Child = stackPanel;

            TextBlock todayText = new TextBlock
            {
                Classes = { "label", "accent" },
                [!Visual.IsVisibleProperty] = new Binding("IsToday")
            };
            // ProvideValue may return a binding or a plain value, so the result goes through
            // SetLocalizedText rather than straight into Text.
            SetLocalizedText(todayText, new TExtension("admin-attendance.ratios.today").ProvideValue(serviceProvider));

            stackPanel.Children.Add(new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 6.0,
                    Children =
                    {
                        new TextBlock
                        {
                            Classes = { "label" },
                            [!TextBlock.TextProperty] = new Binding("Label")
                        },
                        todayText
                    }
                });

            // Two equal star columns split the header width in half, with the AM caption in column
            // 0 and PM in column 1.
            Grid grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*")
            };
            stackPanel.Children.Add(grid);

            TextBlock amText = new TextBlock
            {
                Classes = { "caption", "faint" },
                HorizontalAlignment = HorizontalAlignment.Center
            };
            SetLocalizedText(amText, new TExtension("admin-attendance.ratios.am").ProvideValue(serviceProvider));
            grid.Children.Add(amText);

            TextBlock pmText = new TextBlock
            {
                Classes = { "caption", "faint" },
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // Without this both captions would default to column 0 and overlap.
            Grid.SetColumn(pmText, 1);
            SetLocalizedText(pmText, new TExtension("admin-attendance.ratios.pm").ProvideValue(serviceProvider));
            grid.Children.Add(pmText);

            return border;
        }

        public static Control BuildBrandRatioRow(IServiceProvider serviceProvider)
        {
            Border border = new Border
            {
                Classes = { "tablerow" }
            };

            // Star weights 1.5 and 5 give the name column 1.5/6.5, about 23% of the row, and the
            // days about 77%.
            Grid grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("1.5*,5*")
            };
            border.Child = grid;

            StackPanel stackPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 4.0,
                Margin = new Thickness(0.0, 10.0, 10.0, 10.0)
            };
            grid.Children.Add(stackPanel);

            stackPanel.Children.Add(new TextBlock
                {
                    Classes = { "body" },
                    FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    [!TextBlock.TextProperty] = new Binding("Name"),
                    [!ToolTip.TipProperty] = new Binding("Name")
                });
            // The error pill stays hidden unless HasBreach is true, and its text never wraps.
            stackPanel.Children.Add(new Border
                {
                    Classes = { "pill", "err" },
                    HorizontalAlignment = HorizontalAlignment.Left,
                    [!Visual.IsVisibleProperty] = new Binding("HasBreach"),
                    Child = new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("BreachText"),
                        TextWrapping = TextWrapping.NoWrap
                    }
                });

            // The item template ignores both of its arguments, so each cell takes its RatioDay
            // only through the DataContext the ItemsControl assigns.
            ItemsControl itemsControl = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("Days"),
                ItemsPanel = new FuncTemplate<Panel?>(() => BuildDaysPanel(serviceProvider)),
                ItemTemplate = new FuncDataTemplate<RatioDay>((_, _) => BuildDayCell())
            };
            // The day strip fills the wider second column.
            Grid.SetColumn(itemsControl, 1);
            grid.Children.Add(itemsControl);

            return border;
        }

        public static Panel BuildDaysPanel(IServiceProvider serviceProvider)
        {
            UniformGrid uniformGrid = new UniformGrid();
            // Fixing Rows at 1 keeps every day in one row, and UniformGrid derives the columns
            // from the child count: 7 days give 7 columns, each 1/7 of the width. Template
            // priority lets local values or styles override this.
            uniformGrid.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
            return uniformGrid;
        }

        private static void SetLocalizedText(TextBlock textBlock, object value)
        {
            // A binding is attached so the text follows its source. Any other value is converted
            // once with ToString, and null leaves Text null.
            if (value is IBinding binding)
            {
                textBlock.Bind(TextBlock.TextProperty, binding);
            }
            else
            {
                textBlock.Text = value?.ToString();
            }
        }
    }
}
