/*
 * Builds three small control trees for the settings page, each returned as an object from a static
 * Build method that takes a service provider. Every data binding is made through BindTo, which
 * wraps one property from XamlIlHelpers and resolves it against the control's DataContext. One
 * builder makes a themed segment radio button. The other two lay out a name beside a caption: one
 * in a grid with an extra pill, one in a dock panel.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Styling;
using CompiledAvaloniaXaml;
using System;

namespace ZalvoVo.Desktop.Features.Settings
{
    public partial class SettingsPageView : UserControl
    {
        private partial class XamlClosure_55
        {
            /// <summary>
            /// Makes a one-step compiled path with an INotifyPropertyChanged accessor, so the
            /// target updates when the source raises a change for that property.
            /// </summary>
            private static CompiledBindingExtension BindTo(IPropertyInfo property)
            {
                return new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
            }

            public static object Build_14(IServiceProvider serviceProvider)
            {
                var radioButton = new RadioButton();
                // The theme is resolved as a static resource through the passed service provider,
                // and the cast throws if the resource is not a ControlTheme.
                radioButton.Theme = (ControlTheme)new StaticResourceExtension("SegmentRadio").ProvideValue(serviceProvider);
                // Radio buttons sharing the same bound group name uncheck each other, so this
                // value decides which buttons form one choice.
                radioButton.Bind(RadioButton.GroupNameProperty, BindTo(XamlIlHelpers.zpy()));
                radioButton.Bind(ToggleButton.IsCheckedProperty, BindTo(XamlIlHelpers.zpk()));
                // Uses the same zpm property as the label text below, so the automation name
                // matches the visible text.
                radioButton.Bind(AutomationProperties.NameProperty, BindTo(XamlIlHelpers.zpm()));

                var label = new TextBlock();
                radioButton.Content = label;
                label.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.zpm()));
                label.FontSize = 13.0;
                label.FontWeight = FontWeight.SemiBold;
                // Foreground comes from the nearest RadioButton ancestor (level 0), not from the
                // DataContext, so the text colour follows whatever Foreground the button's theme
                // sets.
                label.Bind(TextBlock.ForegroundProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                    .Ancestor(typeof(RadioButton), 0)
                    .Property(TemplatedControl.ForegroundProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .Build()));

                return radioButton;
            }

            public static object Build_15(IServiceProvider serviceProvider)
            {
                var grid = new Grid();
                // Auto, Star, Auto: the name and the pill take their natural width and the caption
                // gets what is left. That is why only the caption trims.
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
                };

                var nameText = new TextBlock();
                // No Grid.Column is set, so the name stays in column 0.
                grid.Children.Add(nameText);
                nameText.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.zpm()));
                nameText.FontWeight = FontWeight.SemiBold;
                nameText.VerticalAlignment = VerticalAlignment.Center;
                nameText.TextWrapping = TextWrapping.NoWrap;

                var captionText = new TextBlock();
                grid.Children.Add(captionText);
                Grid.SetColumn(captionText, 1);
                captionText.Classes.Add("caption");
                captionText.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);
                captionText.VerticalAlignment = VerticalAlignment.Center;
                captionText.TextWrapping = TextWrapping.NoWrap;
                captionText.TextTrimming = TextTrimming.CharacterEllipsis;
                captionText.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.zpo()));
                // When zqq hides the caption, its star column stays but is empty, and the name and
                // pill keep their places.
                captionText.Bind(Visual.IsVisibleProperty, BindTo(XamlIlHelpers.zqq()));

                var pill = new Border();
                grid.Children.Add(pill);
                Grid.SetColumn(pill, 2);
                pill.Classes.Add("pill");
                pill.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);
                pill.Padding = new Thickness(8.0, 1.0, 8.0, 1.0);
                pill.VerticalAlignment = VerticalAlignment.Center;
                // A hidden pill is not measured, so its Auto column and its 8-unit margin shrink
                // to zero, and the caption column takes that width.
                pill.Bind(Visual.IsVisibleProperty, BindTo(XamlIlHelpers.zqs()));

                var pillText = new TextBlock();
                pill.Child = pillText;
                pillText.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.zqu()));
                pillText.FontSize = 11.0;

                return grid;
            }

            public static object Build_16(IServiceProvider serviceProvider)
            {
                var dockPanel = new DockPanel();

                var captionText = new TextBlock();
                // The caption must be added before the name. DockPanel docks children in order,
                // and with its default LastChildFill the last child, the name, fills whatever
                // space is left.
                dockPanel.Children.Add(captionText);
                DockPanel.SetDock(captionText, Dock.Right);
                captionText.Classes.Add("caption");
                captionText.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);
                // Caps the caption at 110 units plus its 8-unit margin, so a long caption cannot
                // squeeze the name out.
                captionText.MaxWidth = 110.0;
                captionText.VerticalAlignment = VerticalAlignment.Center;
                captionText.TextWrapping = TextWrapping.NoWrap;
                captionText.TextTrimming = TextTrimming.CharacterEllipsis;
                captionText.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.zpo()));
                captionText.Bind(Visual.IsVisibleProperty, BindTo(XamlIlHelpers.zqq()));

                var nameText = new TextBlock();
                dockPanel.Children.Add(nameText);
                nameText.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.zpm()));
                nameText.TextWrapping = TextWrapping.NoWrap;
                // With a long name, the caption still gets up to 110 units and the name is cut
                // with an ellipsis in the remaining space.
                nameText.TextTrimming = TextTrimming.CharacterEllipsis;
                nameText.VerticalAlignment = VerticalAlignment.Center;

                return dockPanel;
            }
        }
    }
}
