/*
 * Code-behind for a children list that sizes the DataGrid's columns to its own width, shrinks the
 * toolbar's search box when space runs short, and maps keyboard, right-click, double-tap and
 * context-menu input onto the view model's selection and commands. Two bounds observers feed Table
 * and Toolbar width changes into UpdateColumns and UpdateToolbar, and a DataContext change also
 * triggers UpdateColumns. Every handler reads the view model through Vm and does nothing when
 * DataContext is not a ChildrenListViewModel. Column indexes 0 to 6 are hard-coded, so the layout
 * code needs the grid to define at least seven columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Ui;
using Log = ZalvoVo.Desktop.Core.Log;

namespace ZalvoVo.Desktop.Features.Children.List;

public partial class ChildrenListView : UserControl
{
    // Layout threshold for the wide layout and fixed widths of the row bar, scroll bar,
    // narrow strip and search box.
    private const double NarrowWidth = 900;
    private const double RowBar = 3;
    private const double ScrollBar = 14;
    private const double StripWidth = 96;
    private const double SearchWidth = 300;
    private const double SearchMinWidth = 220;

    private ChildrenListViewModel? Vm => DataContext as ChildrenListViewModel;

    public ChildrenListView()
    {
        InitializeComponent();

        // Skeleton rows of varying width.
        SkeletonRows.ItemsSource = new double[] { 1, 0.85, 0.7, 0.55, 0.4, 0.28 };

        // Tunnel routing lets this view see shortcut keys before the focused search box or grid
        // can consume them.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        // The trailing true also delivers presses already marked handled, so a right-press still
        // reaches the handler when the grid handles it.
        Table.AddHandler(PointerPressedEvent, OnTablePointerPressed, RoutingStrategies.Tunnel, true);
        Table.AddHandler(Avalonia.Input.Gestures.DoubleTappedEvent, OnTableDoubleTapped,
            RoutingStrategies.Bubble, true);
        Table.ContextRequested += OnTableContextRequested;
        // BoundsObserver skips width changes under half a pixel, so column widths are recomputed
        // only on real resizes.
        Table.GetObservable(BoundsProperty).Subscribe(new BoundsObserver(this));
        Toolbar.GetObservable(BoundsProperty).Subscribe(new ToolbarObserver(this));
        DataContextChanged += (_, _) => UpdateColumns();
    }

    private void UpdateColumns()
    {
        var vm = Vm;
        // Returns until the view model is set, the columns exist and the grid has a laid-out
        // width.
        if (vm is null || Table.Columns.Count < 7) return;
        double viewport = Table.Bounds.Width;
        if (viewport <= 0) return;

        bool wide = viewport >= NarrowWidth;
        // Sessions column only in the wide layout.
        int sessionsW = wide ? 108 : 0;
        int idW = wide ? 100 : 92;
        int actW = vm.IsAdmin ? 80 : 48;
        // Example: viewport 1000 for an admin is wide, so free = 1000 - 3 - 14 - 108 - 100 - 80 =
        // 695 for the fluid columns.
        double free = viewport - RowBar - ScrollBar - sessionsW - idW - actW;

        var cols = Columns(true);
        var w = Distribute(cols, free);
        // The last entry is column 3; with free 695 it gets 228 after Distribute, so the layout
        // stays non-compact.
        bool narrow = w[^1] < 200; // fluid space < 200px → compact layout
        if (narrow)
        {
            // In compact mode column 3 leaves the fluid set and becomes a fixed strip, so its
            // width is taken out of the shared space.
            cols = Columns(false);
            w = Distribute(cols, free - StripWidth);
        }
        for (int i = 0; i < cols.Count; i++)
            SetColumn(cols[i].Index, w[i], cols[i].Min, true);
        // Non-admins get column 2 hidden, matching its absence from Columns.
        if (!vm.IsAdmin) SetColumn(2, 0, 0, false);
        if (narrow) SetColumn(3, StripWidth, StripWidth, true);
        // Hidden in a narrow viewport, where sessionsW is 0; compact mode depends on fluid space,
        // so a wide viewport can still be compact.
        SetColumn(4, sessionsW, sessionsW, wide);// order [Sessions][ID][Actions], fixed
        SetColumn(5, idW, idW, true);
        SetColumn(6, actW, actW, true);
        // Exposes the compact state to styles through the narrow class.
        Table.Classes.Set("narrow", narrow);

        // (index, weight, minimum width) per fluid column; column 2 only for admins
        List<(int Index, double Weight, double Min)> Columns(bool withSessions)
        {
            var list = new List<(int Index, double Weight, double Min)> { (0, 1.5, 170), (1, 1.35, 100) };
            if (vm.IsAdmin) list.Add((2, 1.30, 100));
            if (withSessions) list.Add((3, 2.05, 150));
            return list;
        }
    }

    // DataGrid column solver: proportional split; columns below their minimum are
    // fixed at the minimum and the remainder is shared, re-solving until stable.
    private static double[] Distribute(List<(int Index, double Weight, double Min)> cols, double free)
    {
        var w = new double[cols.Count];
        var fixedAtMin = new bool[cols.Count];
        bool changed;
        do
        {
            // Only columns not yet pinned share the weight.
            double totalWeight = cols.Where((_, i) => !fixedAtMin[i]).Sum(c => c.Weight);
            // Pinned columns consume exactly their minimum, leaving the rest to the flexible ones.
            double freeInFlex = free - cols.Where((_, i) => fixedAtMin[i]).Sum(c => c.Min);
            changed = false;
            for (int i = 0; i < cols.Count; i++)
            {
                if (fixedAtMin[i]) { w[i] = cols[i].Min; continue; }
                // floor(): widths sum to ≤ free, so the DataGrid never exceeds the viewport
                w[i] = totalWeight > 0 ? Math.Floor(freeInFlex * cols[i].Weight / totalWeight) : cols[i].Min;
                // Pinning a column changes the shares of the others, so another pass runs; each
                // extra pass pins at least one more column, and when all are pinned totalWeight is
                // 0 and every width is its minimum. With free 695, column 0 gets floor(695 * 1.5 /
                // 6.2) = 168, below 170, so it is pinned and the others split 525.
                if (w[i] < cols[i].Min) { fixedAtMin[i] = true; changed = true; }
            }
        } while (changed);
        return w;
    }

    private void SetColumn(int index, double width, double min, bool visible)
    {
        var column = Table.Columns[index];
        column.IsVisible = visible;
        if (!visible) return;
        // Width uses the larger of the two values, so a column is never set narrower than min;
        // MinWidth is capped at width.
        column.MinWidth = Math.Min(min, width);
        column.Width = new DataGridLength(Math.Max(width, min));
    }

    private void UpdateToolbar(double pageWidth)
    {
        if (pageWidth <= 0) return;
        // Sums the desired widths of the visible toolbar siblings; hidden ones count as zero.
        double rest = Width(Segmented) + Width(BrandFilter) + Width(AddButton) + 4;
        double free = pageWidth - rest - 10;
        bool compact = free < SearchMinWidth;
        // Example: page 800 with rest 400 gives free 390 and width 300; page 600 gives free 190,
        // below 220, so the box switches to automatic width and the toolbar goes compact.
        SearchBox.Width = compact ? double.NaN : Math.Min(SearchWidth, free);
        Toolbar.Classes.Set("narrow", compact);

        static double Width(Control c) => c.IsVisible ? c.DesiredSize.Width : 0;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        var vm = Vm;
        if (vm is null) return;

        // Control or Meta are both accepted as the accelerator.
        bool accel = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        if (accel && e.Key == Key.F && SearchBox.IsVisible)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
        else if (accel && e.Key == Key.N && vm.CanAddChild)
        {
            vm.AddChildCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.F5 || (accel && e.Key == Key.R))
        {
            // The key is handled even while loading, so a refresh request never reaches other
            // handlers.
            if (!vm.IsLoading) vm.RefreshCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && SearchBox.IsKeyboardFocusWithin && !string.IsNullOrEmpty(vm.Search))
        {
            vm.Search = "";
            e.Handled = true;
        }
        else if (e.Key == Key.Down && SearchBox.IsKeyboardFocusWithin && vm.ShowTable)
        {
            // Moving down from the search box selects the first row when none is selected, then
            // focuses the grid on it.
            vm.Selected ??= vm.Rows.Cast<ChildRow>().FirstOrDefault();
            Table.Focus();
            if (vm.Selected is { } first) Table.ScrollIntoView(first, null);
            e.Handled = true;
        }
        else if (IsInTable(e.Source) && e.Source is not Button
                 && vm.Selected is not null && !e.KeyModifiers.HasFlag(KeyModifiers.Alt))
        {
            if (e.Key == Key.Enter)
            {
                vm.OpenSelectedCommand.Execute(null);
                e.Handled = true;
            }
            else if (e.Key == Key.Delete && vm.IsAdmin)
            {
                vm.DeleteSelectedCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    private bool IsInTable(object? source) =>
        source is Visual v && (v == Table || v.GetVisualAncestors().Contains(Table));

    // Right-click selects the row first: the shared context menu acts on Selected.
    private void OnTablePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(Table).Properties.IsRightButtonPressed) return;
        // Only a press on a row with a ChildRow context changes Selected; presses elsewhere keep
        // the current selection.
        if (RowOf(e.Source) is { DataContext: ChildRow row } && Vm is { } vm) vm.Selected = row;
    }

    // Double-click opens the child's detail.
    private void OnTableDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (RowOf(e.Source) is { DataContext: ChildRow row } && Vm is { } vm)
        {
            vm.Selected = row;
            vm.OpenSelectedCommand.Execute(null);
        }
    }

    // Context menu on a row selects that row; outside a row the menu is suppressed.
    private void OnTableContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (RowOf(e.Source) is not { DataContext: ChildRow row } || Vm is not { } vm)
        {
            // Marking the request handled stops the menu from opening outside a row.
            e.Handled = true;
            return;
        }
        vm.Selected = row;
    }

    /// <summary>
    /// Walks up from the event source to the enclosing row, if any.
    /// </summary>
    private static DataGridRow? RowOf(object? source) =>
        source as DataGridRow
        ?? (source as Visual)?.GetVisualAncestors().OfType<DataGridRow>().FirstOrDefault();

    // Context menu: copy the selected child's name.
    private async void OnCopyName(object? sender, RoutedEventArgs e)
    {
        if (Vm?.Selected is not { } row) return;
        // The handler is async void, so failures are caught and logged here, as no caller can
        // observe them.
        try
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null)
            {
                await clipboard.SetTextAsync(row.Name);
                ZalvoVo.Desktop.Core.Svc.Toast.Show(Loc.T("children-list.row.copied"), ToastKind.Success);
            }
        }
        catch (Exception ex) { Log.Warn($"children-list: copy failed: {ex.Message}"); }
    }

    // The bounds observers that drive the column and toolbar layout.
    private sealed class ToolbarObserver : System.IObserver<Avalonia.Rect>
    {
        private readonly ChildrenListView _view;
        public ToolbarObserver(ChildrenListView view) { _view = view; }
        public void OnNext(Avalonia.Rect r) => _view.UpdateToolbar(r.Width);
        /// <summary>
        /// Errors and completion of the bounds stream are ignored.
        /// </summary>
        public void OnError(System.Exception error) { }
        public void OnCompleted() { }
    }

    private sealed class BoundsObserver : System.IObserver<Avalonia.Rect>
    {
        private readonly ChildrenListView _view;
        /// <summary>
        /// Starts at -1 so the first reported width always passes the change check.
        /// </summary>
        private double _last;

        public BoundsObserver(ChildrenListView view) { _view = view; _last = -1; }

        public void OnNext(Avalonia.Rect r)
        {
            if (System.Math.Abs(r.Width - _last) < 0.5) return;
            _last = r.Width;
            _view.UpdateColumns();
        }

        public void OnError(System.Exception error) { }
        public void OnCompleted() { }
    }
}
