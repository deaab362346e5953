/*
 * Builds, in code, the control tree for one day of an attendance week row: a button wrapping a
 * bordered cell, a header of day number, today dot and icons, and two text lines. Every visual
 * fact comes from bindings by property name, so the same tree shows any day once a data context
 * with those names is set. Build only creates and wires controls; it holds no state, and
 * BuildDayCell just casts its result to Control.
 */
using System;
using Avalonia.Threading;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Material.Icons;
using Material.Icons.Avalonia;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Attendance;

public partial class AttendanceSectionView : UserControl
{
    /// <summary>One day of a week row (see BuildWeekRow).</summary>
    private static Control BuildDayCell() => (Control)DayCellTemplate.Build(null!);

    private partial class DayCellTemplate
    {
        /// <summary>
        /// Fixed icon kinds for the two flags; the status glyph instead takes its kind from the
        /// Glyph binding.
        /// </summary>
        private const MaterialIconKind WarningFlagKind = MaterialIconKind.ExitRun;
        private const MaterialIconKind NoteFlagKind = MaterialIconKind.NoteTextOutline;

        /// <summary>
        /// Builds the tree top-down and returns the outer button. All bindings resolve against the
        /// data context the caller supplies later.
        /// </summary>
        public static object Build(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("att-day");
            button.Bind(Button.CommandProperty, new Binding("SelectCommand"));
            // The binding negates IsBlank, so blank placeholder days take no pointer input while
            // other days still can.
            button.Bind(InputElement.IsHitTestVisibleProperty, new Binding("!IsBlank"));
            // Focus is bound separately from hit-testing, so a day can be clickable yet skipped by
            // keyboard focus when IsSelectable is false.
            button.Bind(InputElement.FocusableProperty, new Binding("IsSelectable"));
            button.Bind(AutomationProperties.NameProperty, new Binding("Tooltip"));
            button.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
            // Keeps the tooltip working when the button is disabled, for example when the bound
            // command cannot execute.
            ToolTip.SetShowOnDisabled(button, true);

            var cell = new Border();
            button.Content = cell;
            cell.Classes.Add("att-cell");
            // Each flag adds or removes its own class, so several can hold at once (say today plus
            // selected plus present) and styles decide how they combine.
            cell.BindClass("present", new Binding("IsPresent"), null);
            cell.BindClass("late", new Binding("IsLate"), null);
            cell.BindClass("absent", new Binding("IsAbsent"), null);
            cell.BindClass("expected", new Binding("IsExpected"), null);
            cell.BindClass("norecord", new Binding("IsNoRecord"), null);
            cell.BindClass("off", new Binding("IsOff"), null);
            cell.BindClass("closed", new Binding("IsClosed"), null);
            cell.BindClass("future", new Binding("IsFuture"), null);
            cell.BindClass("blank", new Binding("IsBlank"), null);
            cell.BindClass("today", new Binding("IsToday"), null);
            cell.BindClass("selected", new Binding("IsSelected"), null);

            var body = new StackPanel();
            cell.Child = body;

            var header = new Grid();
            body.Children.Add(header);
            var columns = new ColumnDefinitions();
            // Auto, Star, Auto: the day number and the flag icons take their own widths, and the
            // dot's column takes whatever is left between them.
            columns.Add(new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)));
            columns.Add(new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)));
            columns.Add(new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)));
            header.ColumnDefinitions = columns;

            var dayNumber = new TextBlock();
            header.Children.Add(dayNumber);
            dayNumber.Classes.Add("att-dnum");
            dayNumber.Bind(TextBlock.TextProperty, new Binding("DayNumber"));
            dayNumber.VerticalAlignment = VerticalAlignment.Center;

            var todayDot = new Ellipse();
            header.Children.Add(todayDot);
            Grid.SetColumn(todayDot, 1);
            todayDot.Classes.Add("att-today");
            todayDot.Margin = new Thickness(6.0, 0.0, 0.0, 0.0);
            // Left alignment keeps the dot next to the number instead of centered in the stretched
            // middle column.
            todayDot.HorizontalAlignment = HorizontalAlignment.Left;
            todayDot.Bind(Visual.IsVisibleProperty, new Binding("IsToday"));

            var flags = new StackPanel();
            header.Children.Add(flags);
            Grid.SetColumn(flags, 2);
            flags.Orientation = Orientation.Horizontal;
            flags.Spacing = 3.0;
            flags.VerticalAlignment = VerticalAlignment.Center;

            // Shown only when LeftEarly is true; the "warn" class sets it apart from the note
            // flag.
            var warningFlag = new MaterialIcon();
            flags.Children.Add(warningFlag);
            warningFlag.Classes.Add("att-flag");
            warningFlag.Classes.Add("warn");
            warningFlag.Kind = WarningFlagKind;
            warningFlag.Bind(Visual.IsVisibleProperty, new Binding("LeftEarly"));

            var noteFlag = new MaterialIcon();
            flags.Children.Add(noteFlag);
            noteFlag.Classes.Add("att-flag");
            noteFlag.Kind = NoteFlagKind;
            noteFlag.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));

            var glyph = new MaterialIcon();
            flags.Children.Add(glyph);
            glyph.Classes.Add("att-glyph");
            glyph.Bind(MaterialIcon.KindProperty, new Binding("Glyph"));
            // Visibility comes from ShowGlyph, not from Glyph, so a stale kind stays hidden.
            glyph.Bind(Visual.IsVisibleProperty, new Binding("ShowGlyph"));

            // Both text lines are always added; only the full and short classes tell them apart
            // for styling.
            var fullLine = new TextBlock();
            body.Children.Add(fullLine);
            fullLine.Classes.Add("att-line");
            fullLine.Classes.Add("full");
            fullLine.Bind(TextBlock.TextProperty, new Binding("Line"));

            var shortLine = new TextBlock();
            body.Children.Add(shortLine);
            shortLine.Classes.Add("att-line");
            shortLine.Classes.Add("short");
            shortLine.Bind(TextBlock.TextProperty, new Binding("ShortLine"));

            // The button is the root, so the command, tooltip and automation name cover the whole
            // cell.
            return button;
        }
    }
}
