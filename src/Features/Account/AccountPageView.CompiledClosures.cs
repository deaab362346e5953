/*
 * Builds, in code, the control trees for an account page's tags and detail rows: a wrap panel, a
 * bordered text pill per tag, and a bordered three-column row per detail. Every data-driven value
 * comes from CreateBinding, which turns one property from XamlIlHelpers into a compiled binding
 * against the current data context. Each builder ignores its service provider and returns a new
 * tree on every call, so no two items share controls.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Account;

public partial class AccountPageView : UserControl
{
    private partial class XamlClosure_2
    {
        /// <summary>
        /// The path has a single step read through an INotifyPropertyChanged-aware accessor, so
        /// bound targets refresh whenever that property raises a change notification.
        /// </summary>
        private static CompiledBindingExtension CreateBinding(IPropertyInfo property) =>
            new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());

        public static object BuildTagsPanel(IServiceProvider serviceProvider)
        {
            return new WrapPanel();
        }

        public static object BuildTagPill(IServiceProvider serviceProvider)
        {
            var pill = new Border();
            pill.Classes.Add("pill");
            pill.Classes.Add("fixed");
            // BindClass adds the class while the bound value is true and removes it otherwise;
            // "teal" and "warn" are independent and can both apply, while "pill" and "fixed" are
            // always present.
            pill.BindClass("teal", CreateBinding(XamlIlHelpers.rcp()), null);
            pill.BindClass("warn", CreateBinding(XamlIlHelpers.rcr()), null);
            // Only the right and bottom margins are set, so neighbouring pills are spaced apart
            // without indenting the first one.
            pill.Margin = new Thickness(0, 0, 6, 6);

            var label = new TextBlock();
            pill.Child = label;
            label.Bind(TextBlock.TextProperty, CreateBinding(XamlIlHelpers.rct()));

            return pill;
        }

        public static object BuildDetailRow(IServiceProvider serviceProvider)
        {
            var row = new Border();
            row.Classes.Add("detail");
            row.BindClass("last", CreateBinding(XamlIlHelpers.rdh()), null);

            var grid = new Grid();
            row.Child = grid;
            // The icon has no Grid.SetColumn call and so stays in the Auto column 0, the label
            // gets a fixed 112 units, and the value stack takes the rest.
            grid.ColumnDefinitions = new ColumnDefinitions("Auto,112,*");

            var icon = new MaterialIcon();
            grid.Children.Add(icon);
            icon.Bind(MaterialIcon.KindProperty, CreateBinding(XamlIlHelpers.rdj()));
            icon.Width = 18;
            icon.Height = 18;
            icon.VerticalAlignment = VerticalAlignment.Top;
            icon.Margin = new Thickness(0, 1, 12, 0);
            // A dynamic resource lookup re-reads "FaintBrush" whenever that resource changes at
            // runtime.
            icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FaintBrush"));

            var label = new TextBlock();
            grid.Children.Add(label);
            Grid.SetColumn(label, 1);
            label.Classes.Add("body");
            label.Classes.Add("muted");
            label.Bind(TextBlock.TextProperty, CreateBinding(XamlIlHelpers.rdl()));

            var values = new StackPanel();
            grid.Children.Add(values);
            Grid.SetColumn(values, 2);
            values.Spacing = 1;

            var value = new TextBlock();
            values.Children.Add(value);
            value.Classes.Add("body");
            value.BindClass("faint", CreateBinding(XamlIlHelpers.rdn()), null);
            value.FontWeight = FontWeight.SemiBold;
            value.Bind(TextBlock.TextProperty, CreateBinding(XamlIlHelpers.rdp()));

            var caption = new TextBlock();
            values.Children.Add(caption);
            caption.Classes.Add("caption");
            caption.Bind(TextBlock.TextProperty, CreateBinding(XamlIlHelpers.rdr()));
            // While the bound value is false the caption is hidden and takes no space in the
            // stack.
            caption.Bind(Visual.IsVisibleProperty, CreateBinding(XamlIlHelpers.rdt()));

            return row;
        }
    }
}
