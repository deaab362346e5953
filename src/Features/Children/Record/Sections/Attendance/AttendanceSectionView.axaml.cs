using System;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Attendance;

public partial class AttendanceSectionView : UserControl
{
    // ── Layout breakpoints. ─────────────────────────────────────────────────
    private const double SideBySideDetail = 900d; // day detail beside the calendar, not under it
    private const double TwoSummaries = 600d;     // week and term total side by side
    private const double InlineTermBar = 700d;    // term bar shares the header row from here up
    private const double Compact = 640d;          // below this the section takes the compact class

    private AttendanceSectionViewModel? _watched;
    private bool _side;
    public AttendanceSectionView ()
    {
        InitializeComponent();

        // The rows, cells, dots and chips come from the code-built templates of the other pieces.
        Weeks.DataTemplates.Add(new FuncDataTemplate<WeekRow>((_, _) => BuildWeekRow()));
        Weeks.DataTemplates.Add(new FuncDataTemplate<BandRow>((_, _) => Templates.BuildWeekBand()));
        Weeks.DataTemplates.Add(new FuncDataTemplate<FooterRow>((_, _) => Templates.BuildWeekNote()));
        Headers.ItemsPanel = Templates.HeaderColumnsPanel;
        Headers.ItemTemplate = Templates.ColumnHeader;
        WeekDotsList.ItemsPanel = Templates.DayColumnsPanel;
        WeekDotsList.ItemTemplate = Templates.Dot;
        TermChipsList.ItemsPanel = Templates.ChipsPanel;
        TermChipsList.ItemTemplate = Templates.Chip;
        TermPicker.ItemTemplate = Templates.CellText;

        // The layout follows the measured width of the section.
        this.GetObservable(BoundsProperty).Subscribe(new BoundsObserver(b => Reflow(b.Width)));

        // Arrow keys reach the calendar on their way down to the cells and move the selected day.
        Weeks.AddHandler(KeyDownEvent, OnCalendarKey, RoutingStrategies.Tunnel);

        // Escape clears the note.
        NoteBox.KeyDown += OnNoteKey;

        // The day detail follows the selected cell while it sits beside the calendar.
        CalendarPane.SizeChanged += (_, _) => AlignDetail();
        DetailPane.SizeChanged += (_, _) => AlignDetail();
        // A missing settings service counts as motion allowed.
        if (Svc.Settings?.ReducedMotion != true && !PageViewModel.DesignMode)
            DetailPane.Transitions = [new ThicknessTransition { Property = MarginProperty,
                Duration = TimeSpan.FromMilliseconds(160) }];
    }

    private AttendanceSectionViewModel? Vm => DataContext as AttendanceSectionViewModel;

    // One subscription at a time; the previous view-model is released.
    protected override void OnDataContextChanged (EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_watched is not null) _watched.PropertyChanged -= OnVmChanged;
        _watched = Vm;
        if (_watched is not null) _watched.PropertyChanged += OnVmChanged;
    }

    protected override void OnDetachedFromVisualTree (VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        if (_watched is not null) _watched.PropertyChanged -= OnVmChanged;
        _watched = null;
    }

    private void OnVmChanged (object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // After layout, so the cell being aligned to has its final position.
        if (e.PropertyName == nameof(AttendanceSectionViewModel.SelectedDay))
            Dispatcher.UIThread.Post(AlignDetail, DispatcherPriority.Loaded);
    }

    // ── Layout ─────────────────────────────────────────────────────────────

    private void AlignDetail ()
    {
        // In the stacked layout the margin is fixed by Reflow, so there is nothing to align.
        if (!_side) return;
        double top = 0;
        // With no selected day, or no matching cell, the detail rests at the top.
        if (Vm?.SelectedDay is { } day && FindDayButton(day) is { } cell)
        {
            var pin = cell.TranslatePoint(new Point(0, 0), CalendarPane);
            // TranslatePoint yields null when the cell and calendar share no visual tree; the
            // margin then falls back to the top.
            if (pin.HasValue)
            {
                // Floored at 0 because Math.Clamp throws when its minimum exceeds its maximum,
                // which happens when the detail is taller than the calendar.
                double room = Math.Max(0, CalendarPane.Bounds.Height - DetailPane.Bounds.Height);
                // Sets the detail 44 above the cell's top, kept within the calendar's height. A
                // cell at 300 in a 500-high calendar with a 400-high detail gives room 100, so top
                // is 100.
                top = Math.Clamp(pin.Value.Y - 44, 0, room);
            }
        }
        var margin = new Thickness(18, top, 0, 0);
        // Assigning only on a real change keeps repeated size events from re-setting the margin
        // while its transition runs.
        if (DetailPane.Margin != margin) DetailPane.Margin = margin;
    }

    // Cells are found by their data context inside the week rows.
    private Button? FindDayButton (DayCell day) =>
        Weeks.GetLogicalDescendantsOfType<Button>().FirstOrDefault(b => b.DataContext == day);

    private void Reflow (double width)
    {
        // Bounds report zero width before the first layout; acting on that would apply the
        // compact, stacked layout for no reason.
        if (width <= 0) return;

        Root.Classes.Set("compact", width < Compact);

        // Below this the day detail moves under the calendar.
        bool side = width >= SideBySideDetail;
        // Realignment is posted only on entering side-by-side, after the new grid placement has
        // been arranged.
        bool moved = side != _side;
        _side = side;
        Grid.SetColumn(DetailPane, side ? 1 : 0);
        Grid.SetRow(DetailPane, side ? 0 : 1);
        // NaN leaves the width automatic, so the stacked detail stretches across the column.
        DetailPane.Width = side ? 320 : double.NaN;
        if (!side)
            DetailPane.Margin = new Thickness(0, 16, 0, 0);
        else if (moved)
            Dispatcher.UIThread.Post(AlignDetail, DispatcherPriority.Loaded);

        // Week and term summaries side by side; under 600 the pair stacks.
        bool dual = width >= TwoSummaries;
        Grid.SetColumn(TermPane, dual ? 1 : 0);
        Grid.SetRow(TermPane, dual ? 0 : 1);
        Grid.SetColumnSpan(WeekPane, dual ? 1 : 2);
        Grid.SetColumnSpan(TermPane, dual ? 1 : 2);
        WeekPane.Margin = dual ? new Thickness(0, 0, 8, 0) : new Thickness(0);
        TermPane.Margin = dual ? new Thickness(8, 0, 0, 0) : new Thickness(0, 12, 0, 0);

        // The term bar sits at the right of the header row when wide enough,
        // otherwise on its own line below, aligned left.
        bool inline = width >= InlineTermBar;
        Grid.SetColumn(TermBar, inline ? 2 : 0);
        Grid.SetRow(TermBar, inline ? 0 : 1);
        Grid.SetColumnSpan(TermBar, inline ? 1 : 3);
        TermBar.Margin = inline ? new Thickness(0) : new Thickness(-4, 10, 0, 0);
        TermBar.HorizontalAlignment = inline ? Avalonia.Layout.HorizontalAlignment.Right
                                             : Avalonia.Layout.HorizontalAlignment.Left;
    }

    // ── Keyboard ───────────────────────────────────────────────────────────

    private void OnCalendarKey (object? sender, KeyEventArgs e)
    {
        // Only unmodified arrows move the selection; a row is seven days.
        if (Vm is not { } vm || e.KeyModifiers != KeyModifiers.None) return;
        int step = e.Key switch
        {
            Key.Left => -1, Key.Right => 1, Key.Up => -7, Key.Down => 7, _ => 0
        };
        // Keys other than arrows stay unhandled and reach the cells.
        if (step == 0) return;
        vm.Move(step);
        // Handling the arrow during tunnelling keeps the cells from acting on it as well.
        e.Handled = true;
        FocusSelected();
    }

    private void FocusSelected ()
    {
        if (Vm?.SelectedDay is { } day && FindDayButton(day) is { } cell)
        {
            cell.Focus(NavigationMethod.Directional);
            cell.BringIntoView();
        }
    }

    // Escape clears the note; other keys fall through to the edit.
    private void OnNoteKey (object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            NoteBox.Text = "";
            e.Handled = true;
        }
    }
}
