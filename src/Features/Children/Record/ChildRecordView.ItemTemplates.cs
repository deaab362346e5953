/*
 * Builds in code the controls that ChildRecordView uses as item templates and item panels: day
 * cells with a morning and an afternoon slot, guardian cells with an avatar and text, and the
 * panels and card hosts around them. Each public factory takes the service provider and returns a
 * new control whose bindings resolve against the item set as its data context. Localized texts
 * come from TExtension keys resolved through that provider, and SetOrBind applies the result
 * whether it is a binding or a plain value.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Children.Record;

public partial class ChildRecordView : UserControl
{
    private partial class ItemTemplates
    {
        /// <summary>
        /// Builds one day cell from a DaySlots item (Label, Am, Pm): the day label, then the
        /// morning slot above the afternoon slot.
        /// </summary>
        public static object AttendDayCell(IServiceProvider serviceProvider)
        {
            var stackPanel = new StackPanel
            {
                Spacing = 4
            };

            var dayText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                FontWeight = FontWeight.SemiBold
            };
            stackPanel.Children.Add(dayText);
            dayText.Classes.Add("caption");
            // The path is resolved against the day item, so each cell shows its own label.
            dayText.Bind(TextBlock.TextProperty, new Binding("Label"));

            // Morning is added before afternoon, so it sits above it. Each slot takes a short key
            // for its visible text and a full key for its tooltip.
            stackPanel.Children.Add(CreateSlot(serviceProvider, "Am", "child-record.slot.am_short", "child-record.slot.am"));
            stackPanel.Children.Add(CreateSlot(serviceProvider, "Pm", "child-record.slot.pm_short", "child-record.slot.pm"));

            return stackPanel;
        }

        /// <summary>The days of the week the child attends, side by side.</summary>
        public static object AttendDaysPanel(IServiceProvider serviceProvider)
        {
            return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        }

        public static object GuardiansPanel(IServiceProvider serviceProvider)
        {
            return new WrapPanel();
        }

        public static object GuardianCell(IServiceProvider serviceProvider)
        {
            // The Auto column fits the avatar and the star column gives the text the rest of the
            // width. The right and bottom margins space cells apart inside the wrapping guardian
            // panel.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Margin = new Thickness(0, 0, 24, 10),
                MinWidth = 200
            };

            var avatar = new Border();
            grid.Children.Add(avatar);
            avatar.Classes.Add("avatar");
            // The "external" class is added while IsExternal is true and removed when it is false.
            avatar.BindClass("external", new Binding("IsExternal"), null);

            var initialsText = new TextBlock();
            avatar.Child = initialsText;
            initialsText.Bind(TextBlock.TextProperty, new Binding("Initials"));

            var infoPanel = new StackPanel();
            grid.Children.Add(infoPanel);
            // Column 1 places the name and relation text to the right of the avatar.
            Grid.SetColumn(infoPanel, 1);
            infoPanel.Margin = new Thickness(10, 0, 0, 0);
            infoPanel.VerticalAlignment = VerticalAlignment.Center;
            infoPanel.Spacing = 1;

            var nameText = new TextBlock();
            infoPanel.Children.Add(nameText);
            nameText.Classes.Add("strong");
            nameText.Classes.Add("oneline");
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));

            var captionText = new TextBlock();
            infoPanel.Children.Add(captionText);
            captionText.Classes.Add("caption");
            captionText.Bind(TextBlock.TextProperty, new Binding("RelationLabel"));

            return grid;
        }

        public static object SectionsPanel(IServiceProvider serviceProvider)
        {
            return CreateSpacedPanel();
        }

        public static object SectionCardHost(IServiceProvider serviceProvider)
        {
            return CreateSlotCardHost(serviceProvider);
        }

        private static Border CreateSlot(IServiceProvider serviceProvider, string onPath, string textKey, string tipKey)
        {
            var slot = new Border();
            slot.Classes.Add("slot");
            // The slot carries the "on" class while the flag at onPath, such as "Am", is true.
            slot.BindClass("on", new Binding(onPath), null);

            var label = new TextBlock();
            slot.Child = label;
            // ProvideValue may give either a binding or a fixed value, so SetOrBind applies it
            // instead of a direct assignment.
            SetOrBind(label, TextBlock.TextProperty, new TExtension(textKey).ProvideValue(serviceProvider));
            SetOrBind(label, ToolTip.TipProperty, new TExtension(tipKey).ProvideValue(serviceProvider));

            return slot;
        }

        private static StackPanel CreateSpacedPanel()
        {
            var panel = new StackPanel();
            // At Template priority, a local value set directly on the panel takes precedence over
            // this 16.
            panel.SetValue(StackPanel.SpacingProperty, 16d, BindingPriority.Template);
            return panel;
        }

        private static ContentControl CreateSlotCardHost(IServiceProvider serviceProvider)
        {
            var host = new ContentControl();
            // A binding with no path uses the whole data context, so the host's content is the
            // section item itself.
            host.Bind(ContentControl.ContentProperty, new Binding());
            // The "SlotCard" resource is looked up from where the host sits in the view.
            SetOrBind(host, ContentControl.ContentTemplateProperty, new DynamicResourceExtension("SlotCard"));
            return host;
        }

        private static void SetOrBind(AvaloniaObject target, AvaloniaProperty property, object value)
        {
            // A binding keeps the property updated as its source changes, while any other value is
            // assigned once.
            if (value is IBinding binding)
            {
                target.Bind(property, binding);
            }
            else
            {
                target.SetValue(property, value);
            }
        }
    }
}
