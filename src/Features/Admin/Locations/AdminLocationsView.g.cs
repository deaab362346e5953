namespace ZalvoVo.Desktop.Features.Admin.Locations {
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Data.Converters;
    using Avalonia.Data.Core;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
    using Avalonia.Markup.Xaml.Templates;
    using Avalonia.Markup.Xaml.XamlIl.Runtime;
    using Avalonia.Media;
    using CompiledAvaloniaXaml;

    public partial class AdminLocationsView : global::Avalonia.Controls.UserControl {
        private static void InitializeComponent(AdminLocationsView a) {
            if (jnp != null) {
                jnp(a);
                return;
            }
            jns(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), a);
        }

        private partial class XamlClosure_5 {
            public static object Build_1(IServiceProvider serviceProvider) {
                XamlIlContext.Context<AdminLocationsView> context = CreateContext(serviceProvider);
                var panel = new StackPanel();
                context.IntermediateRoot = panel;
                context.PushParent(panel);
                panel.Orientation = Orientation.Horizontal;
                panel.Spacing = 8;

                var swatch = new Border();
                panel.Children.Add(swatch);
                context.PushParent(swatch);
                swatch.Width = 12;
                swatch.Height = 12;
                swatch.CornerRadius = new CornerRadius(3);
                swatch.VerticalAlignment = VerticalAlignment.Center;
                BindProperty(context, swatch, Border.BackgroundProperty, XamlIlHelpers.rqt());
                BindResource(context, swatch, Border.BorderBrushProperty, "EdgeBrush");
                swatch.BorderThickness = new Thickness(1);
                BindProperty(context, swatch, Visual.IsVisibleProperty, XamlIlHelpers.rqt(), ObjectConverters.IsNotNull);
                context.PopParent();

                var label = new TextBlock();
                panel.Children.Add(label);
                context.PushParent(label);
                BindProperty(context, label, TextBlock.TextProperty, XamlIlHelpers.rqv());
                label.TextWrapping = TextWrapping.NoWrap;
                label.TextTrimming = TextTrimming.CharacterEllipsis;
                label.VerticalAlignment = VerticalAlignment.Center;
                context.PopParent();

                context.PopParent();
                return panel;
            }

            public static XamlIlContext.Context<AdminLocationsView> CreateContext(IServiceProvider a) {
                XamlIlContext.Context<AdminLocationsView> ctx = new XamlIlContext.Context<AdminLocationsView>(a, new object[] { (object)CompiledAvaloniaXaml.ayx.azh.Singleton }, "avares://ZalvoVo/Features/Admin/Locations/AdminLocationsView.axaml");
                if (a != null) {
                    object service = a.GetService(typeof(global::Avalonia.Markup.Xaml.IRootObjectProvider));
                    if (service != null) {
                        service = ((global::Avalonia.Markup.Xaml.IRootObjectProvider)service).RootObject;
                        ctx.RootObject = (AdminLocationsView)service;
                    }
                }
                return ctx;
            }

            public static unsafe object Build_2(IServiceProvider serviceProvider) {
                XamlIlContext.Context<AdminLocationsView> context = CreateContext(serviceProvider);
                var section = new StackPanel();
                context.IntermediateRoot = section;
                context.PushParent(section);
                section.Margin = new Thickness(0, 0, 0, 18);

                var header = new Grid();
                section.Children.Add(header);
                context.PushParent(header);
                header.ColumnDefinitions = new ColumnDefinitions {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                };
                header.Margin = new Thickness(4, 0, 6, 8);

                var swatch = new Border();
                header.Children.Add(swatch);
                context.PushParent(swatch);
                swatch.Width = 14;
                swatch.Height = 14;
                swatch.CornerRadius = new CornerRadius(4);
                swatch.VerticalAlignment = VerticalAlignment.Center;
                BindProperty(context, swatch, Border.BackgroundProperty, XamlIlHelpers.rrs());
                BindResource(context, swatch, Border.BorderBrushProperty, "EdgeBrush");
                swatch.BorderThickness = new Thickness(1);
                context.PopParent();

                var title = new TextBlock();
                header.Children.Add(title);
                context.PushParent(title);
                Grid.SetColumn(title, 1);
                title.Classes.Add("h3");
                title.Margin = new Thickness(10, 0, 10, 0);
                title.VerticalAlignment = VerticalAlignment.Center;
                title.TextWrapping = TextWrapping.NoWrap;
                title.TextTrimming = TextTrimming.CharacterEllipsis;
                BindProperty(context, title, TextBlock.TextProperty, XamlIlHelpers.rru());
                context.PopParent();

                var count = new TextBlock();
                header.Children.Add(count);
                context.PushParent(count);
                Grid.SetColumn(count, 2);
                count.Classes.Add("caption");
                count.Classes.Add("muted");
                count.VerticalAlignment = VerticalAlignment.Center;
                count.TextWrapping = TextWrapping.NoWrap;
                BindProperty(context, count, TextBlock.TextProperty, XamlIlHelpers.rrw());
                context.PopParent();

                context.PopParent();

                var card = new Border();
                section.Children.Add(card);
                context.PushParent(card);
                card.Classes.Add("card");
                card.Padding = new Thickness(4);

                var cardContent = new StackPanel();
                card.Child = cardContent;
                context.PushParent(cardContent);

                var rows = new ItemsControl();
                cardContent.Children.Add(rows);
                context.PushParent(rows);
                BindProperty(context, rows, ItemsControl.ItemsSourceProperty, XamlIlHelpers.rry());
                var rowTemplate = new DataTemplate();
                context.PushParent(rowTemplate);
                rowTemplate.DataType = typeof(LocationRow);
                rowTemplate.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((IntPtr)(delegate*<IServiceProvider, object>)&Build_3, context);
                context.PopParent();
                rows.ItemTemplate = rowTemplate;
                context.PopParent();

                var emptyText = new TextBlock();
                cardContent.Children.Add(emptyText);
                context.PushParent(emptyText);
                emptyText.Classes.Add("body");
                emptyText.Classes.Add("muted");
                emptyText.Margin = new Thickness(14, 12, 14, 12);
                BindProperty(context, emptyText, Visual.IsVisibleProperty, XamlIlHelpers.rsv());
                BindProperty(context, emptyText, TextBlock.TextProperty, XamlIlHelpers.rsx());
                context.PopParent();

                context.PopParent();
                context.PopParent();
                context.PopParent();
                return section;
            }

            private static void BindProperty(XamlIlContext.Context<AdminLocationsView> context, AvaloniaObject target, AvaloniaProperty property, IPropertyInfo source, IValueConverter converter = null) {
                var binding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                    .Property(source, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                if (converter != null) {
                    binding.Converter = converter;
                }
                context.ProvideTargetProperty = property;
                IBinding provided = binding.ProvideValue(context);
                context.ProvideTargetProperty = null;
                target.Bind(property, provided);
            }

            private static void BindResource(XamlIlContext.Context<AdminLocationsView> context, AvaloniaObject target, AvaloniaProperty property, string resourceKey) {
                var resource = new DynamicResourceExtension(resourceKey);
                context.ProvideTargetProperty = property;
                IBinding provided = resource.ProvideValue(context);
                context.ProvideTargetProperty = null;
                target.Bind(property, provided);
            }
        }
    }
}
