/*
 * Builds small Avalonia control trees in code. Each static method takes a service provider and
 * returns a freshly created root object. Text, checked state and automation names are wired
 * through Binding paths, so what the controls show depends on the data context they later receive.
 * Only the radio-button builder uses the service provider, to look up a theme resource. The
 * methods share no state and can be called in any order.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace ZalvoVo.Desktop.Features.Settings
{
    public partial class SettingsPageView : UserControl
    {
        private partial class XamlClosure_55
        {
            public static object Build_17(IServiceProvider serviceProvider)
            {
                // The "*,Auto" columns let the description column size to its own text while the
                // header takes whatever width is left, with its text held on one line.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto")
                };

                var header = new TextBlock();
                grid.Children.Add(header);
                header.Bind(TextBlock.TextProperty, new Binding("Header"));
                header.FontWeight = FontWeight.SemiBold;
                header.VerticalAlignment = VerticalAlignment.Center;
                header.TextWrapping = TextWrapping.NoWrap;

                var description = new TextBlock();
                grid.Children.Add(description);
                // Without this column index the description would stay in column 0 and draw on top
                // of the header.
                Grid.SetColumn(description, 1);
                description.Classes.Add("caption");
                description.Classes.Add("mono");
                // The 8-unit left margin is the only gap between the two columns, since the grid
                // sets no column spacing.
                description.Margin = new Thickness(8, 0, 0, 0);
                description.VerticalAlignment = VerticalAlignment.Center;
                description.TextWrapping = TextWrapping.NoWrap;
                description.Bind(TextBlock.TextProperty, new Binding("ActiveSchemeDescription"));

                return grid;
            }

            public static object Build_18(IServiceProvider serviceProvider)
            {
                var textBlock = new TextBlock();
                textBlock.Bind(TextBlock.TextProperty, new Binding("Header"));
                return textBlock;
            }

            public static object Build_19(IServiceProvider serviceProvider)
            {
                var border = new Border();
                border.Classes.Add("rowline");

                var row = new SettingRow();
                border.Child = row;
                row.Bind(SettingRow.TitleProperty, new Binding("Name"));
                row.Bind(SettingRow.DescriptionProperty, new Binding("Description"));

                var toggle = new ToggleSwitch();
                row.Content = toggle;
                toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsActive"));
                // The automation name reuses the Name path, so assistive tools announce the same
                // title that the row displays.
                toggle.Bind(AutomationProperties.NameProperty, new Binding("Name"));

                return border;
            }

            public static object Build_20(IServiceProvider serviceProvider)
            {
                var textBlock = new TextBlock();
                textBlock.Bind(TextBlock.TextProperty, new Binding("Header"));
                return textBlock;
            }

            public static object Build_21(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel();
                // Orientation and spacing go in at template priority rather than as local values,
                // so a local value set on this panel still overrides them.
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                panel.SetValue(StackPanel.SpacingProperty, 2d, BindingPriority.Template);
                return panel;
            }

            public static object Build_22(IServiceProvider serviceProvider)
            {
                var radio = new RadioButton();
                // The radio takes the resolved resource as its theme only when it is a
                // ControlTheme; otherwise it keeps its default look.
                if (new StaticResourceExtension("SegmentRadio").ProvideValue(serviceProvider) is ControlTheme theme)
                {
                    radio.Theme = theme;
                }

                // Radios that bind to the same GroupName value are mutually exclusive, so checking
                // one unchecks the others in that group.
                radio.Bind(RadioButton.GroupNameProperty, new Binding("GroupName"));
                radio.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked"));
                radio.Bind(AutomationProperties.NameProperty, new Binding("Header"));

                var label = new TextBlock();
                radio.Content = label;
                label.Bind(TextBlock.TextProperty, new Binding("Header"));
                label.FontSize = 13;
                label.FontWeight = FontWeight.SemiBold;
                // The label copies the Foreground of the nearest RadioButton above it, so it
                // follows whatever colour the radio's theme applies in each state.
                label.Bind(TextBlock.ForegroundProperty, new Binding("Foreground")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(RadioButton)
                    }
                });

                return radio;
            }
        }
    }
}
