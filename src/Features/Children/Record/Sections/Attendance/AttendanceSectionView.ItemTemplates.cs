/*
 * Builds, in code rather than XAML, the Avalonia item templates and items-panel templates for the
 * attendance timeline, plus a small observer that forwards bounds changes to a callback. Each data
 * template binds by property name to whatever item it receives, so row, dot, chip and header items
 * only need matching properties. Style classes are switched by boolean bindings, so the look comes
 * from styles keyed on "att-dot", "att-chip" and "att-colhead". Day cells and column headers both
 * sit in one-row uniform grids, so equal item counts at equal widths give matching columns.
 */
using Avalonia;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Material.Icons;
using System;
using ZalvoVo.Desktop.Features.Children.Record.Sections.Attendance;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Attendance;

/// <summary>
/// Children Hub / Attendance — a read-only timeline of days x planned daily sessions.
/// Status dots carry present / late / absent / no record / quiet classes and a "today" highlight;
/// session chips carry ok / warn / err classes with a value and a label, each with a tooltip.
/// </summary>
public partial class AttendanceSectionView : UserControl
{
    /// <summary>
    /// Adapts a lambda to IObserver&lt;Rect&gt; so a bounds stream can be subscribed to with a
    /// plain callback; completion and errors are ignored, and only OnNext reaches the handler.
    /// </summary>
    private sealed class BoundsObserver : IObserver<Rect>
    {
        private readonly Action<Rect> handler;
        public BoundsObserver(Action<Rect> onNext) => this.handler = onNext;
        public void OnCompleted() { }
        public void OnError(Exception error) { }
        public void OnNext(Rect value) => this.handler(value);
    }

    private static partial class Templates
    {
        /// <summary>
        /// Shows the item's Label on one line, cut off with an ellipsis rather than wrapped when
        /// the cell is narrow.
        /// </summary>
        public static readonly FuncDataTemplate<object> CellText = new FuncDataTemplate<object>((_, _) =>
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Label"));
            text.TextWrapping = TextWrapping.NoWrap;
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            return text;
        });

        public static readonly FuncTemplate<Panel?> DayColumnsPanel =
            new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1 });

        public static readonly FuncDataTemplate<object> Dot = new FuncDataTemplate<object>((_, _) =>
        {
            var panel = new StackPanel();
            panel.Classes.Add("att-dot");
            // Each flag toggles its own class independently; nothing here stops several from being
            // true at once, so the styles decide which one wins.
            panel.BindClass("present", new Binding("IsPresent"), null);
            panel.BindClass("late", new Binding("IsLate"), null);
            panel.BindClass("absent", new Binding("IsAbsent"), null);
            panel.BindClass("norecord", new Binding("IsNoRecord"), null);
            panel.BindClass("quiet", new Binding("IsQuiet"), null);
            panel.BindClass("today", new Binding("IsToday"), null);
            // A fully transparent fill (alpha byte zero) makes the whole panel hit-testable, so
            // the tooltip appears over its empty space and not only over the text.
            panel.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
            panel.Bind(ToolTip.TipProperty, new Binding("Tooltip"));

            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            panel.Children.Add(label);
            // The empty Border has no bindings or content and is left for att-dot styles to shape.
            panel.Children.Add(new Border());
            return panel;
        });

        /// <summary>
        /// Chips flow left to right and wrap onto new lines when they no longer fit the available
        /// width.
        /// </summary>
        public static readonly FuncTemplate<Panel?> ChipsPanel =
            new FuncTemplate<Panel?>(() => new WrapPanel());

        /// <summary>
        /// Places Value before Label, 6 px apart; the "v" class lets styles set the value apart
        /// from its label.
        /// </summary>
        public static readonly FuncDataTemplate<object> Chip = new FuncDataTemplate<object>((_, _) =>
        {
            var chip = new Border();
            chip.Classes.Add("att-chip");
            chip.BindClass("ok", new Binding("IsOk"), null);
            chip.BindClass("warn", new Binding("IsWarn"), null);
            chip.BindClass("err", new Binding("IsErr"), null);
            chip.Bind(ToolTip.TipProperty, new Binding("Tooltip"));

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6d,
            };
            chip.Child = row;

            var value = new TextBlock();
            value.Classes.Add("v");
            value.Bind(TextBlock.TextProperty, new Binding("Value"));
            row.Children.Add(value);

            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            row.Children.Add(label);
            return chip;
        });

        public static readonly FuncTemplate<Panel?> HeaderColumnsPanel =
            new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1 });

        public static readonly FuncDataTemplate<object> ColumnHeader = new FuncDataTemplate<object>((_, _) =>
        {
            var header = new TextBlock();
            header.Classes.Add("att-colhead");
            // A Binding with no path binds to the DataContext itself, so each header item is
            // displayed directly, for example a plain string.
            header.Bind(TextBlock.TextProperty, new Binding());
            return header;
        });
    }
}
