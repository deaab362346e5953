/*
 * Builds the cells of an admin visitors grid, one static factory per column, each returning a new
 * control whose bindings name only a path, so they resolve against whatever row object becomes the
 * control's DataContext. Pill cells turn style classes on and off from boolean row flags, and
 * toggle cells pair a checked binding with an inverted read-only flag. Toggle tooltips are
 * localized once, at construction, through TExtension and the services passed in.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using ZalvoVo.Desktop.Core.Localization;
using System;

namespace ZalvoVo.Desktop.Features.Admin.Visitors
{
    public partial class AdminVisitorsView : UserControl
    {
        // Connection pill: teal, ok or err state class around the link text.
        private static Control BuildLinkCell(IServiceProvider services)
        {
            // The 14-left margin matches the other cells so the columns line up.
            var panel = new Panel
            {
                Margin = new Thickness(14, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var pill = new Border();
            pill.Classes.Add("pill");
            pill.Classes.Add("fixed");
            // Each BindClass adds its class while the bound flag is true; the three flags are not
            // made exclusive here, so two true flags give the pill both classes.
            pill.BindClass("teal", new Binding("IsHotspot"), null!);
            pill.BindClass("ok", new Binding("IsWlan"), null!);
            pill.BindClass("err", new Binding("IsUnknownLink"), null!);

            // Ellipsis trimming keeps long link text inside the fixed-width pill.
            var text = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            text.Bind(TextBlock.TextProperty, new Binding("LinkText"));
            pill.Child = text;

            panel.Children.Add(pill);
            return panel;
        }

        // Switch for the device's status badges; disabled while the row is locked.
        private static Control BuildBadgesToggleCell(IServiceProvider services)
        {
            // Empty OnContent and OffContent hide the switch's own on/off labels, leaving only the
            // knob.
            var toggle = new ToggleSwitch
            {
                Margin = new Thickness(14, 0, 0, 0),
                OnContent = "",
                OffContent = "",
                VerticalAlignment = VerticalAlignment.Center
            };
            // IsChecked binds two-way by default in Avalonia, so flipping the switch writes back
            // to BadgesEnabled.
            toggle.Bind(ToggleSwitch.IsCheckedProperty, new Binding("BadgesEnabled"));
            // BoolConverters.Not inverts the flag: BadgesReadOnly true gives IsEnabled false, and
            // false gives true.
            toggle.Bind(InputElement.IsEnabledProperty, new Binding("BadgesReadOnly") { Converter = BoolConverters.Not });
            // The tip is a value fetched once when the cell is built, not a binding.
            ToolTip.SetTip(toggle, new TExtension("admin-visitors.badges.toggle_tip").ProvideValue(services));
            return toggle;
        }

        // Device name in bold with a one-line caption; the caption's full text is also its tooltip.
        private static Control BuildVisitorCell(IServiceProvider services)
        {
            var stack = new StackPanel
            {
                Margin = new Thickness(14, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2
            };

            var title = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            stack.Children.Add(title);

            // NoWrap keeps the caption to one line so the ellipsis trimming takes effect instead
            // of wrapping.
            var caption = new TextBlock
            {
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            caption.Classes.Add("caption");
            caption.Bind(TextBlock.TextProperty, new Binding("Detail"));
            caption.Bind(ToolTip.TipProperty, new Binding("Detail"));
            stack.Children.Add(caption);

            return stack;
        }

        // Overwatch pill: err or warn state class around the Overwatch label.
        private static Control BuildOverwatchCell(IServiceProvider services)
        {
            var panel = new Panel
            {
                Margin = new Thickness(14, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var pill = new Border();
            pill.Classes.Add("pill");
            pill.Classes.Add("fixed");
            // OwRunning and OwAlsoRunning are bound separately, so both true gives the pill both
            // err and warn.
            pill.BindClass("err", new Binding("OwRunning"), null!);
            pill.BindClass("warn", new Binding("OwAlsoRunning"), null!);

            // Unlike the link pill, this label has no trimming.
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("OwLabel"));
            pill.Child = text;

            panel.Children.Add(pill);
            return panel;
        }

        // Switch for actively re-checking the device; disabled while the row is locked.
        private static Control BuildWatchToggleCell(IServiceProvider services)
        {
            var toggle = new ToggleSwitch
            {
                Margin = new Thickness(14, 0, 0, 0),
                OnContent = "",
                OffContent = "",
                VerticalAlignment = VerticalAlignment.Center
            };
            // Works like the badges switch, writing WatchEnabled back through the default two-way
            // binding.
            toggle.Bind(ToggleSwitch.IsCheckedProperty, new Binding("WatchEnabled"));
            // WatchReadOnly true disables the switch through the same inverting converter.
            toggle.Bind(InputElement.IsEnabledProperty, new Binding("WatchReadOnly") { Converter = BoolConverters.Not });
            ToolTip.SetTip(toggle, new TExtension("admin-visitors.watch.toggle_tip").ProvideValue(services));
            return toggle;
        }
    }
}
