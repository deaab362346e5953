using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Data;
using global::Avalonia.Layout;
namespace ZalvoVo.Desktop.Features.Support.Mine {
    public partial class SupportMineView : global::Avalonia.Controls.UserControl
    {
        private class DayHeaderTemplate
        {
            public static Control Build()
            {
                var root = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                        new ColumnDefinition(GridLength.Auto),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                    },
                    Margin = new Thickness(0, 20, 0, 4)
                };

                var leftDivider = new Border
                {
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                Grid.SetColumn(leftDivider, 0);
                leftDivider.Classes.Add("divider");
                root.Children.Add(leftDivider);

                var dayLabel = new TextBlock();
                Grid.SetColumn(dayLabel, 1);
                dayLabel.Classes.Add("daylabel");
                dayLabel.Bind(TextBlock.TextProperty, new Binding("Key"));
                root.Children.Add(dayLabel);

                var rightDivider = new Border
                {
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                Grid.SetColumn(rightDivider, 2);
                rightDivider.Classes.Add("divider");
                root.Children.Add(rightDivider);

                return root;
            }
        }
    }
}
