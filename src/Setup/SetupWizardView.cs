/*
 * Builds a wizard section panel in code: a header row with a title and a status pill, then a list
 * of steps. Each control is attached to its parent, and its visibility, text and style classes are
 * bound by property name to the data context. The step list takes its items from Steps, and
 * Build_2 builds each item.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using ZalvoVo.Desktop.Setup.Engine;

namespace ZalvoVo.Desktop.Setup
{
    public partial class SetupWizardView : UserControl
    {
        private partial class XamlClosure_76
        {
            public static object Build_1(IServiceProvider serviceProvider)
            {
                var root = new StackPanel();
                // The whole panel, step list included, is hidden whenever CanNext is false.
                root.Bind(Visual.IsVisibleProperty, new Binding("CanNext", BindingMode.OneWay));
                root.Margin = new Thickness(0, 0, 6, 4);

                // The star column gives the title all the width that is left, and the Auto column
                // fits the pill.
                var header = new Grid
                {
                    Height = 34,
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(1, GridUnitType.Star),
                        new ColumnDefinition(GridLength.Auto)
                    },
                    Margin = new Thickness(6, 0, 0, 0)
                };
                root.Children.Add(header);

                var title = new TextBlock();
                header.Children.Add(title);
                title.Classes.Add("section");
                // CanBack toggles the accent class, so the title's styling follows that flag and
                // not its text.
                title.BindClass("accent", new Binding("CanBack", BindingMode.OneWay), null);
                title.VerticalAlignment = VerticalAlignment.Center;
                title.Bind(TextBlock.TextProperty, new Binding("Title", BindingMode.OneWay));

                var pill = new Border();
                header.Children.Add(pill);
                Grid.SetColumn(pill, 1);
                pill.Classes.Add("pill");
                // The ok class is applied only when StepLabel is a non-null, non-empty string.
                pill.BindClass("ok", new Binding("StepLabel", BindingMode.OneWay) { Converter = StringConverters.IsNotNullOrEmpty }, null);
                pill.Padding = new Thickness(8, 1, 8, 1);
                pill.VerticalAlignment = VerticalAlignment.Center;
                pill.Bind(Visual.IsVisibleProperty, new Binding("VisitValid", BindingMode.OneWay));

                var detail = new TextBlock { FontSize = 10.5 };
                pill.Child = detail;
                detail.Bind(TextBlock.TextProperty, new Binding("VisitDetail", BindingMode.OneWay));

                var steps = new ItemsControl();
                root.Children.Add(steps);
                steps.Bind(ItemsControl.ItemsSourceProperty, new Binding("Steps", BindingMode.OneWay));
                steps.Bind(Visual.IsVisibleProperty, new Binding("IsCurrentStep", BindingMode.OneWay));
                // Each item gets the control from Build_2 with the same service provider, and the
                // entry and scope arguments are not passed on.
                steps.ItemTemplate = new FuncDataTemplate<SetupStepEntry>((entry, scope) => (Control)Build_2(serviceProvider));

                return root;
            }
        }
    }
}
