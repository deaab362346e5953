/*
 * Builds a clickable tile: a Button whose content is a vertical stack of five parts. The first is
 * a header row with an icon, the caption "THIS TERM" and a trailing icon. The second is a
 * 112-by-112 area with a ring chart, a bound headline and the caption "attended" centered over it.
 * Then come two wrapping text lines and a list of WeekDot items laid out in one row. Build_4
 * creates the whole tree at once and connects the command, accessible name, chart slices, texts
 * and list source to the data context through compiled bindings. Build_5 and Build_6 are not
 * called here; their addresses are wrapped in deferred factories for the list's panel and item
 * template. Every PushParent on the shared context is matched by a PopParent in reverse order.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZalvoVo.Desktop.Features.ParentHome;

public partial class ParentHomePageView : UserControl
{
    private partial class XamlClosure_50
    {
        /// <summary>
        /// Returns the finished Button as object, the same instance stored in
        /// context.IntermediateRoot. Each control follows one sequence: construct it, call
        /// BeginInit, attach it to its parent (Content or Children.Add), set classes and
        /// properties, bind, then call EndInit. A control is already part of the tree while its
        /// properties are set, but its EndInit comes only after all of its own children have been
        /// added and ended.
        /// </summary>
        public unsafe static object Build_4(System.IServiceProvider a)
        {
            // This context is the provider passed to every ProvideValue call and to both deferred
            // factories below, so all bindings and templates in the tile resolve against the same
            // context.
            CompiledAvaloniaXaml.XamlIlContext.Context<ParentHomePageView> context = CreateContext(a);
            // The root is stored on the context before anything else is created, so it is in place
            // for the whole build and is what the method finally returns.
            context.IntermediateRoot = new global::Avalonia.Controls.Button();
            object obj = context.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)obj).BeginInit();
            global::Avalonia.Controls.Button button = (global::Avalonia.Controls.Button)obj;
            // The button is the first parent pushed and is popped last, at the end of the method.
            // This keeps the context's parent stack matched to the nesting of the tree being
            // built.
            context.PushParent(button);
            object obj2 = obj;
            global::Avalonia.Controls.Button button2 = button;
            ((global::Avalonia.StyledElement)button2).Classes.Add("tile");
            global::Avalonia.Controls.Button button3 = button2;
            global::Avalonia.StyledProperty<global::System.Windows.Input.ICommand> commandProperty = global::Avalonia.Controls.Button.CommandProperty;
            // The compiled path has a single step: the property described by XamlIlHelpers.yjw().
            // It is read through an accessor from CreateInpcPropertyAccessor, which holds the
            // source in a WeakReference and updates the target when the source raises
            // property-change notifications.
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.yjw(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<ParentHomePageView> obj3 = context;
            // ProvideTargetProperty is set only around the ProvideValue call, so the extension
            // knows it is resolving for Command. It is cleared right after, so a later extension
            // never sees a stale target. Every binding below repeats this set, provide, clear
            // sequence.
            context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension markupExtension = compiledBindingExtension.ProvideValue((global::System.IServiceProvider)obj3);
            context.ProvideTargetProperty = null;
            // Attaches the resolved binding to the button's Command. The final null argument
            // passes no anchor object.
            global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)button3, (global::Avalonia.AvaloniaProperty)commandProperty, (global::Avalonia.Data.IBinding)markupExtension, (object)null);
            global::Avalonia.Controls.Button button4 = button2;
            global::Avalonia.AttachedProperty<string> nameProperty = global::Avalonia.Automation.AutomationProperties.NameProperty;
            // The second binding on the button reads the property described by XamlIlHelpers.yjz()
            // and feeds AutomationProperties.Name, the name exposed to accessibility tools.
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension2 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.yjz(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<ParentHomePageView> obj4 = context;
            context.ProvideTargetProperty = global::Avalonia.Automation.AutomationProperties.NameProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension markupExtension2 = compiledBindingExtension2.ProvideValue((global::System.IServiceProvider)obj4);
            context.ProvideTargetProperty = null;
            global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)button4, (global::Avalonia.AvaloniaProperty)nameProperty, (global::Avalonia.Data.IBinding)markupExtension2, (object)null);
            global::Avalonia.Controls.Button button5 = button2;
            // The stack panel becomes the button's only Content. It is assigned before any of its
            // own children exist and ended only near the end of the method.
            global::Avalonia.Controls.StackPanel stackPanel = new global::Avalonia.Controls.StackPanel();
            global::Avalonia.Controls.StackPanel stackPanel2 = stackPanel;
            ((global::System.ComponentModel.ISupportInitialize)stackPanel).BeginInit();
            ((global::Avalonia.Controls.ContentControl)button5).Content = (object)stackPanel;
            global::Avalonia.Controls.StackPanel stackPanel3 = stackPanel2;
            global::Avalonia.Controls.StackPanel stackPanel4 = stackPanel3;
            // The outer stack is pushed because its descendants carry bindings and templates.
            // Elements without any, such as the header grid, are never pushed.
            context.PushParent(stackPanel4);
            // A spacing of 10 is added between neighbouring children. The stack has five children
            // (header grid, chart panel, two text lines, items list), so there are four gaps, or
            // 40 units of spacing in total.
            stackPanel4.Spacing = 10d;
            global::Avalonia.Controls.StackPanel stackPanel5 = stackPanel4;
            global::Avalonia.Controls.StackPanel stackPanel6 = stackPanel4;
            global::Avalonia.Controls.Controls children = ((global::Avalonia.Controls.Panel)stackPanel4).Children;
            global::Avalonia.Controls.Grid grid = new global::Avalonia.Controls.Grid();
            global::Avalonia.Controls.Grid grid2 = grid;
            ((global::System.ComponentModel.ISupportInitialize)grid).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children).Add((global::Avalonia.Controls.Control)grid);
            global::Avalonia.Controls.Grid grid3 = grid2;
            global::Avalonia.Controls.Grid grid4 = grid2;
            ((global::Avalonia.StyledElement)grid4).Classes.Add("tilehead");
            global::Avalonia.Controls.Grid grid5 = grid4;
            // Three columns: Auto, 1*, Auto. The two outer columns size to their icons and the
            // middle column gets the rest. For example, with a 300-wide grid and 24-wide icons,
            // the caption column receives 300 − 24 − 24 = 252. Capacity 3 matches the three Add
            // calls.
            global::Avalonia.Controls.ColumnDefinitions columnDefinitions = new global::Avalonia.Controls.ColumnDefinitions();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)columnDefinitions).Capacity = 3;
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)columnDefinitions).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)));
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)columnDefinitions).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1, global::Avalonia.Controls.GridUnitType.Star)));
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)columnDefinitions).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)));
            grid5.ColumnDefinitions = columnDefinitions;
            global::Avalonia.Controls.Controls children2 = ((global::Avalonia.Controls.Panel)grid4).Children;
            global::Material.Icons.Avalonia.MaterialIcon materialIcon = new global::Material.Icons.Avalonia.MaterialIcon();
            global::Material.Icons.Avalonia.MaterialIcon materialIcon2 = materialIcon;
            ((global::System.ComponentModel.ISupportInitialize)materialIcon).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children2).Add((global::Avalonia.Controls.Control)materialIcon);
            // The first icon never calls Grid.SetColumn, so it stays in the default column 0. Its
            // Kind is set from a numeric enum value.
            materialIcon2.Kind = (global::Material.Icons.MaterialIconKind)1266;
            ((global::System.ComponentModel.ISupportInitialize)materialIcon2).EndInit();
            global::Avalonia.Controls.Controls children3 = ((global::Avalonia.Controls.Panel)grid4).Children;
            global::Avalonia.Controls.TextBlock textBlock = new global::Avalonia.Controls.TextBlock();
            global::Avalonia.Controls.TextBlock textBlock2 = textBlock;
            ((global::System.ComponentModel.ISupportInitialize)textBlock).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children3).Add((global::Avalonia.Controls.Control)textBlock);
            global::Avalonia.Controls.TextBlock textBlock3 = textBlock2;
            // Column 1 is the star column, so the caption takes whatever width the two icons leave
            // free.
            global::Avalonia.Controls.Grid.SetColumn((global::Avalonia.Controls.Control)textBlock2, 1);
            textBlock2.Text = "THIS TERM";
            ((global::System.ComponentModel.ISupportInitialize)textBlock3).EndInit();
            global::Avalonia.Controls.Controls children4 = ((global::Avalonia.Controls.Panel)grid4).Children;
            global::Material.Icons.Avalonia.MaterialIcon materialIcon3 = new global::Material.Icons.Avalonia.MaterialIcon();
            global::Material.Icons.Avalonia.MaterialIcon materialIcon4 = materialIcon3;
            ((global::System.ComponentModel.ISupportInitialize)materialIcon3).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children4).Add((global::Avalonia.Controls.Control)materialIcon3);
            global::Material.Icons.Avalonia.MaterialIcon materialIcon5 = materialIcon4;
            // Column 2 puts this icon at the far right of the header. The "chev" class lets styles
            // target it apart from the leading icon.
            global::Avalonia.Controls.Grid.SetColumn((global::Avalonia.Controls.Control)materialIcon4, 2);
            materialIcon5.Classes.Add("chev");
            materialIcon5.Kind = (global::Material.Icons.MaterialIconKind)1724;
            ((global::System.ComponentModel.ISupportInitialize)materialIcon4).EndInit();
            ((global::System.ComponentModel.ISupportInitialize)grid3).EndInit();
            global::Avalonia.Controls.Controls children5 = ((global::Avalonia.Controls.Panel)stackPanel5).Children;
            // A plain Panel is used here because Panel lays out every child over the full panel
            // area. The ring chart and the inner stack therefore overlap, and the text appears
            // inside the ring.
            global::Avalonia.Controls.Panel panel = new global::Avalonia.Controls.Panel();
            global::Avalonia.Controls.Panel panel2 = panel;
            ((global::System.ComponentModel.ISupportInitialize)panel).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children5).Add((global::Avalonia.Controls.Control)panel);
            global::Avalonia.Controls.Panel panel3 = panel2;
            global::Avalonia.Controls.Panel panel4 = panel3;
            context.PushParent(panel4);
            ((global::Avalonia.Layout.Layoutable)panel4).Width = 112d;
            ((global::Avalonia.Layout.Layoutable)panel4).Height = 112d;
            ((global::Avalonia.Layout.Layoutable)panel4).HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center;
            global::Avalonia.Controls.Panel panel5 = panel4;
            global::Avalonia.Controls.Panel panel6 = panel4;
            global::Avalonia.Controls.Controls children6 = ((global::Avalonia.Controls.Panel)panel4).Children;
            RingChart ringChart = new RingChart();
            RingChart ringChart2 = ringChart;
            ((global::System.ComponentModel.ISupportInitialize)ringChart).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children6).Add((global::Avalonia.Controls.Control)ringChart);
            RingChart ringChart3 = ringChart2;
            RingChart ringChart4 = ringChart2;
            // The chart is pushed only while its Slices binding is resolved and popped right
            // after, before its EndInit.
            context.PushParent(ringChart4);
            RingChart ringChart5 = ringChart4;
            RingChart ringChart6 = ringChart4;
            global::Avalonia.StyledProperty<global::System.Collections.Generic.IReadOnlyList<ChartSlice>> slicesProperty = RingChart.SlicesProperty;
            // The path is the property described by XamlIlHelpers.ynl(). Its value must fit
            // RingChart.SlicesProperty, an IReadOnlyList<ChartSlice>.
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension3 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.ynl(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<ParentHomePageView> obj5 = context;
            context.ProvideTargetProperty = RingChart.SlicesProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension markupExtension3 = compiledBindingExtension3.ProvideValue((global::System.IServiceProvider)obj5);
            context.ProvideTargetProperty = null;
            global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)ringChart6, (global::Avalonia.AvaloniaProperty)slicesProperty, (global::Avalonia.Data.IBinding)markupExtension3, (object)null);
            // InnerRatio is a constant 0.72 assigned after the binding, so it does not depend on
            // the data context.
            ringChart5.InnerRatio = 0.72;
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)ringChart3).EndInit();
            global::Avalonia.Controls.Controls children7 = ((global::Avalonia.Controls.Panel)panel6).Children;
            global::Avalonia.Controls.StackPanel stackPanel7 = new global::Avalonia.Controls.StackPanel();
            global::Avalonia.Controls.StackPanel stackPanel8 = stackPanel7;
            ((global::System.ComponentModel.ISupportInitialize)stackPanel7).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children7).Add((global::Avalonia.Controls.Control)stackPanel7);
            global::Avalonia.Controls.StackPanel stackPanel9 = stackPanel8;
            // stackPanel4 is reused here for the inner stack. From now on the outer stack is
            // reached only through stackPanel5 (for adding children) and stackPanel3 (for its
            // EndInit). Using stackPanel4 for the outer stack after this line would target the
            // wrong panel.
            stackPanel4 = stackPanel9;
            context.PushParent(stackPanel4);
            ((global::Avalonia.Layout.Layoutable)stackPanel4).HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center;
            ((global::Avalonia.Layout.Layoutable)stackPanel4).VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            global::Avalonia.Controls.StackPanel stackPanel10 = stackPanel4;
            global::Avalonia.Controls.StackPanel stackPanel11 = stackPanel4;
            global::Avalonia.Controls.Controls children8 = ((global::Avalonia.Controls.Panel)stackPanel4).Children;
            global::Avalonia.Controls.TextBlock textBlock4 = new global::Avalonia.Controls.TextBlock();
            global::Avalonia.Controls.TextBlock textBlock5 = textBlock4;
            ((global::System.ComponentModel.ISupportInitialize)textBlock4).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children8).Add((global::Avalonia.Controls.Control)textBlock4);
            global::Avalonia.Controls.TextBlock textBlock6 = textBlock5;
            global::Avalonia.Controls.TextBlock textBlock7 = textBlock5;
            // The headline is pushed because it carries a binding. It is popped before its
            // EndInit.
            context.PushParent(textBlock7);
            global::Avalonia.Controls.TextBlock textBlock8 = textBlock7;
            ((global::Avalonia.StyledElement)textBlock8).Classes.Add("headline");
            // FontSize 24 is set as a local value. In Avalonia a local value outranks style
            // setters, so the "headline" class cannot change this size.
            textBlock8.FontSize = 24d;
            ((global::Avalonia.Layout.Layoutable)textBlock8).HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center;
            global::Avalonia.StyledProperty<string> textProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            // The headline text comes from the property described by XamlIlHelpers.yno().
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension4 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.yno(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<ParentHomePageView> obj6 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension markupExtension4 = compiledBindingExtension4.ProvideValue((global::System.IServiceProvider)obj6);
            context.ProvideTargetProperty = null;
            global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)textBlock8, (global::Avalonia.AvaloniaProperty)textProperty, (global::Avalonia.Data.IBinding)markupExtension4, (object)null);
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)textBlock7).EndInit();
            // stackPanel10 holds the inner stack, so the "attended" caption goes directly under
            // the headline inside the ring rather than into the outer stack.
            global::Avalonia.Controls.Controls children9 = ((global::Avalonia.Controls.Panel)stackPanel10).Children;
            global::Avalonia.Controls.TextBlock textBlock9 = new global::Avalonia.Controls.TextBlock();
            global::Avalonia.Controls.TextBlock textBlock10 = textBlock9;
            ((global::System.ComponentModel.ISupportInitialize)textBlock9).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children9).Add((global::Avalonia.Controls.Control)textBlock9);
            global::Avalonia.Controls.TextBlock textBlock11 = textBlock10;
            global::Avalonia.Controls.TextBlock textBlock12 = textBlock10;
            ((global::Avalonia.StyledElement)textBlock12).Classes.Add("sub");
            // The integer 10 is converted to the double FontSize, giving a smaller caption than
            // the 24-unit headline above it.
            textBlock12.FontSize = 10;
            textBlock12.FontWeight = global::Avalonia.Media.FontWeight.SemiBold;
            ((global::Avalonia.Layout.Layoutable)textBlock12).HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center;
            // This caption is a fixed literal with no binding, so unlike the headline it is never
            // pushed as a parent.
            textBlock12.Text = "attended";
            ((global::System.ComponentModel.ISupportInitialize)textBlock11).EndInit();
            // The first pop closes the inner stack and the pop two lines later closes the chart
            // panel. Each comes just before that element's EndInit, unwinding the parent stack to
            // the outer stack.
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)stackPanel7).EndInit();
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)panel2).EndInit();
            // stackPanel5 is the outer stack, so this label comes after the chart panel at the top
            // level of the tile.
            global::Avalonia.Controls.Controls children10 = ((global::Avalonia.Controls.Panel)stackPanel5).Children;
            global::Avalonia.Controls.TextBlock textBlock13 = new global::Avalonia.Controls.TextBlock();
            global::Avalonia.Controls.TextBlock textBlock14 = textBlock13;
            ((global::System.ComponentModel.ISupportInitialize)textBlock13).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children10).Add((global::Avalonia.Controls.Control)textBlock13);
            global::Avalonia.Controls.TextBlock textBlock15 = textBlock14;
            global::Avalonia.Controls.TextBlock textBlock16 = textBlock14;
            context.PushParent(textBlock16);
            global::Avalonia.Controls.TextBlock textBlock17 = textBlock16;
            ((global::Avalonia.StyledElement)textBlock17).Classes.Add("label");
            textBlock17.FontSize = 12;
            textBlock17.FontWeight = global::Avalonia.Media.FontWeight.SemiBold;
            global::Avalonia.Controls.TextBlock textBlock18 = textBlock17;
            global::Avalonia.StyledProperty<string> textProperty2 = global::Avalonia.Controls.TextBlock.TextProperty;
            // The label text comes from the property described by XamlIlHelpers.ynr().
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension5 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.ynr(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<ParentHomePageView> obj7 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension markupExtension5 = compiledBindingExtension5.ProvideValue((global::System.IServiceProvider)obj7);
            context.ProvideTargetProperty = null;
            global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)textBlock18, (global::Avalonia.AvaloniaProperty)textProperty2, (global::Avalonia.Data.IBinding)markupExtension5, (object)null);
            // Wrap lets long bound text break over several lines within the tile's width. It is
            // set after Bind and does not depend on it.
            textBlock17.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)textBlock16).EndInit();
            global::Avalonia.Controls.Controls children11 = ((global::Avalonia.Controls.Panel)stackPanel5).Children;
            global::Avalonia.Controls.TextBlock textBlock19 = new global::Avalonia.Controls.TextBlock();
            global::Avalonia.Controls.TextBlock textBlock20 = textBlock19;
            ((global::System.ComponentModel.ISupportInitialize)textBlock19).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children11).Add((global::Avalonia.Controls.Control)textBlock19);
            global::Avalonia.Controls.TextBlock textBlock21 = textBlock20;
            global::Avalonia.Controls.TextBlock textBlock22 = textBlock20;
            // This second text line follows the same build order as the label but uses the "sub"
            // class and a normal weight.
            context.PushParent(textBlock22);
            global::Avalonia.Controls.TextBlock textBlock23 = textBlock22;
            ((global::Avalonia.StyledElement)textBlock23).Classes.Add("sub");
            textBlock23.FontSize = 12;
            global::Avalonia.Controls.TextBlock textBlock24 = textBlock23;
            global::Avalonia.StyledProperty<string> textProperty3 = global::Avalonia.Controls.TextBlock.TextProperty;
            // Its text comes from the property described by XamlIlHelpers.ynu().
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension6 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.ynu(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<ParentHomePageView> obj8 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension markupExtension6 = compiledBindingExtension6.ProvideValue((global::System.IServiceProvider)obj8);
            context.ProvideTargetProperty = null;
            global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)textBlock24, (global::Avalonia.AvaloniaProperty)textProperty3, (global::Avalonia.Data.IBinding)markupExtension6, (object)null);
            // Wrapping is enabled here too, so both bound lines can grow taller instead of wider.
            textBlock23.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)textBlock22).EndInit();
            global::Avalonia.Controls.Controls children12 = ((global::Avalonia.Controls.Panel)stackPanel5).Children;
            global::Avalonia.Controls.ItemsControl itemsControl = new global::Avalonia.Controls.ItemsControl();
            global::Avalonia.Controls.ItemsControl itemsControl2 = itemsControl;
            ((global::System.ComponentModel.ISupportInitialize)itemsControl).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children12).Add((global::Avalonia.Controls.Control)itemsControl);
            global::Avalonia.Controls.ItemsControl itemsControl3 = itemsControl2;
            global::Avalonia.Controls.ItemsControl itemsControl4 = itemsControl2;
            // The list is pushed while its binding, panel and item template are set, and popped
            // before its EndInit.
            context.PushParent(itemsControl4);
            global::Avalonia.Controls.ItemsControl itemsControl5 = itemsControl4;
            global::Avalonia.Controls.ItemsControl itemsControl6 = itemsControl4;
            global::Avalonia.StyledProperty<global::System.Collections.IEnumerable> itemsSourceProperty = global::Avalonia.Controls.ItemsControl.ItemsSourceProperty;
            // ItemsSource is bound to the property described by XamlIlHelpers.ynx(). An empty or
            // null source simply produces no item visuals.
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension7 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.ynx(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<ParentHomePageView> obj9 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.ItemsControl.ItemsSourceProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension markupExtension7 = compiledBindingExtension7.ProvideValue((global::System.IServiceProvider)obj9);
            context.ProvideTargetProperty = null;
            global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)itemsControl6, (global::Avalonia.AvaloniaProperty)itemsSourceProperty, (global::Avalonia.Data.IBinding)markupExtension7, (object)null);
            ((global::Avalonia.Layout.Layoutable)itemsControl5).Margin = new global::Avalonia.Thickness(0d, 2d, 0d, 0d);
            // The panel template holds a factory built from Build_5's address and this context,
            // rather than a finished control. Each call to Build_5 returns a new UniformGrid, so
            // separate instances of the list never share a panel.
            itemsControl5.ItemsPanel = (global::Avalonia.Controls.ITemplate<global::Avalonia.Controls.Panel>)new global::Avalonia.Markup.Xaml.Templates.ItemsPanelTemplate
            {
                Content = (object)global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint)(delegate*<global::System.IServiceProvider, object>) (&Build_5), (global::System.IServiceProvider)context)
            };
            global::Avalonia.Controls.ItemsControl itemsControl7 = itemsControl5;
            global::Avalonia.Markup.Xaml.Templates.DataTemplate dataTemplate = new global::Avalonia.Markup.Xaml.Templates.DataTemplate();
            global::Avalonia.Markup.Xaml.Templates.DataTemplate dataTemplate2 = dataTemplate;
            // The template is pushed only while its DataType and Content are set. It has no
            // BeginInit or EndInit, so only the pop closes it.
            context.PushParent(dataTemplate2);
            // DataType WeekDot limits this template to items of that type.
            dataTemplate2.DataType = typeof(WeekDot);
            // The template content is a deferred factory over Build_6 with the same context. Item
            // visuals are therefore created later, when items are shown, not during this build.
            dataTemplate2.Content = (object)global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint)(delegate*<global::System.IServiceProvider, object>) (&Build_6), (global::System.IServiceProvider)context);
            context.PopParent();
            itemsControl7.ItemTemplate = (global::Avalonia.Controls.Templates.IDataTemplate)dataTemplate;
            // Pops the list, then the outer stack, then the button. Each pop is followed by that
            // element's EndInit, unwinding the remaining three parents in reverse order of their
            // pushes.
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)itemsControl3).EndInit();
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)stackPanel3).EndInit();
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)obj2).EndInit();
            // The returned object is the Button set up as IntermediateRoot, now holding the whole
            // tile.
            return obj;
        }

        /// <summary>
        /// Builds the list's items panel: a UniformGrid with Rows fixed to 1. All items then share
        /// one row with equal-width cells. For example, 7 WeekDot items yield 7 cells, each one
        /// seventh of the available width.
        /// </summary>
        public static object Build_5(System.IServiceProvider a)
        {
            // Build_5 creates its own context from the provider it is given and does not reuse the
            // context from Build_4.
            CompiledAvaloniaXaml.XamlIlContext.Context<ParentHomePageView> context = CreateContext(a);
            context.IntermediateRoot = new global::Avalonia.Controls.Primitives.UniformGrid();
            object obj = context.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)obj).BeginInit();
            ((global::Avalonia.AvaloniaObject)obj).SetValue<int>(global::Avalonia.Controls.Primitives.UniformGrid.RowsProperty, 1, global::Avalonia.Data.BindingPriority.Template);
            ((global::System.ComponentModel.ISupportInitialize)obj).EndInit();
            return obj;
        }
    }
}
