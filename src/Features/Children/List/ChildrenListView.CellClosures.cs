/*
 * Builds the controls for cells in the children list in code rather than markup. Each static
 * method returns a new control tree whose properties bind by name to the row's data context, so
 * one builder serves every row. Each cell switches between showing a value and a placeholder using
 * HasValue or HasSessions. Build_5 uses Build_6 to make the panel for its week items and Build_7
 * to make each item, passing serviceProvider on to them; the other builders do not use it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Children.List;

public partial class ChildrenListView : UserControl {
    private partial class XamlClosure_17 {
        /// <summary>
        /// The icon sits in an auto-sized first column and the text fills the rest. When HasValue
        /// is false, the icon is hidden and the text gets the "none" class, but it still shows
        /// whatever Value holds.
        /// </summary>
        public static object Build_3(IServiceProvider serviceProvider) {
            var grid = new Grid();
            grid.ColumnDefinitions = new ColumnDefinitions {
                new ColumnDefinition(0, GridUnitType.Auto),
                new ColumnDefinition(1, GridUnitType.Star)
            };
            grid.Background = new ImmutableSolidColorBrush(16777215u);
            grid.Bind(ToolTip.TipProperty, new Binding("Value"));

            var icon = new MaterialIcon();
            grid.Children.Add(icon);
            icon.Classes.Add("cellicon");
            icon.Kind = MaterialIconKind.MapMarkerOutline;
            icon.Bind(Visual.IsVisibleProperty, new Binding("HasValue"));

            var text = new TextBlock();
            grid.Children.Add(text);
            Grid.SetColumn(text, 1);
            text.Classes.Add("cell");
            // The "!" in the path negates HasValue, so the class is added or removed whenever
            // HasValue changes.
            text.BindClass("none", new Binding("!HasValue"), null);
            text.Bind(TextBlock.TextProperty, new Binding("Value"));

            return grid;
        }

        /// <summary>
        /// The tag and the placeholder are bound to HasValue and its negation, so only one is
        /// visible at a time. Both show DisplayText; only the styling differs.
        /// </summary>
        public static object Build_4(IServiceProvider serviceProvider) {
            var panel = new Panel();

            var tag = new Border();
            panel.Children.Add(tag);
            tag.Classes.Add("tag");
            tag.Bind(Visual.IsVisibleProperty, new Binding("HasValue"));
            tag.Bind(ToolTip.TipProperty, new Binding("DisplayText"));

            var tagText = new TextBlock();
            tag.Child = tagText;
            tagText.Bind(TextBlock.TextProperty, new Binding("DisplayText"));

            var placeholder = new TextBlock();
            panel.Children.Add(placeholder);
            placeholder.Classes.Add("cell");
            placeholder.Classes.Add("none");
            placeholder.Bind(Visual.IsVisibleProperty, new Binding("!HasValue"));
            placeholder.Bind(TextBlock.TextProperty, new Binding("DisplayText"));

            return panel;
        }

        public static object Build_5(IServiceProvider serviceProvider) {
            var grid = new Grid();
            grid.ColumnDefinitions = new ColumnDefinitions {
                new ColumnDefinition(0, GridUnitType.Auto),
                new ColumnDefinition(1, GridUnitType.Star)
            };
            grid.Background = new ImmutableSolidColorBrush(16777215u);
            grid.Bind(ToolTip.TipProperty, new Binding("SessionsTooltip"));

            var weeks = new ItemsControl();
            grid.Children.Add(weeks);
            weeks.Bind(ItemsControl.ItemsSourceProperty, new Binding("WeekCells"));
            weeks.VerticalAlignment = VerticalAlignment.Center;
            // Avalonia calls this factory whenever the ItemsControl needs its panel, so every row
            // gets its own StackPanel.
            weeks.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)Build_6(serviceProvider));
            // Both lambda arguments are ignored; the built control takes its WeekCell from the
            // data context that the ItemsControl assigns.
            weeks.ItemTemplate = new FuncDataTemplate<WeekCell>((_, _) => (Control)Build_7(serviceProvider));

            var sessions = new TextBlock();
            grid.Children.Add(sessions);
            Grid.SetColumn(sessions, 1);
            sessions.Classes.Add("cell");
            sessions.Classes.Add("sessiontext");
            sessions.BindClass("none", new Binding("!HasSessions"), null);
            // The 12-unit left margin keeps the session text apart from the week cells in the
            // first column.
            sessions.Margin = new Thickness(12, 0, 0, 0);
            sessions.Bind(TextBlock.TextProperty, new Binding("SessionsText"));

            return grid;
        }

        public static object Build_6(IServiceProvider serviceProvider) {
            var panel = new StackPanel();
            // Template priority lets a local value set on this panel later take precedence over
            // these defaults.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 3d, BindingPriority.Template);
            return panel;
        }
    }
}
