/*
 * Code-behind for a pay view that routes keyboard and pointer input to the view model's editing
 * commands. Ctrl+F jumps to the search box except while editing. When the data context becomes the
 * view model, it restores a preferred grid selection after layout and focuses the rate box
 * whenever editing begins.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace ZalvoVo.Desktop.Features.Hr.Pay;

public partial class HrPayView : UserControl
{
    public HrPayView()
    {
        InitializeComponent();

        // Tunnel routing lets this handler see Ctrl+F before any focused child control can consume
        // it.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.F && e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                if (DataContext is HrPayViewModel vm && !vm.IsEditing)
                {
                    SearchBox.Focus();
                    SearchBox.SelectAll();
                    e.Handled = true;
                }
            }
        }, RoutingStrategies.Tunnel);
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is not HrPayViewModel vm) { return; }

        // Selection can land while the DataGrid is still materializing its columns
        // from the DataContext. Post to the next Loaded tick so the grid has columns to highlight.
        Dispatcher.UIThread.Post(() =>
        {
            // An existing selection is kept, and the preferred item is applied only when nothing
            // is selected yet.
            if (PayGrid.SelectedItem is null && vm.PreferredSelection is { } sel)
            {
                PayGrid.SelectedItem = sel;
            }
        }, DispatcherPriority.Loaded);

        vm.PropertyChanged += (_, a) =>
        {
            if (a.PropertyName == nameof(HrPayViewModel.IsEditing) && vm.IsEditing)
            {
                // Posting defers focus until after the IsEditing change notification has finished.
                Dispatcher.UIThread.Post(() => { RateBox.Focus(); RateBox.SelectAll(); });
            }
        };
    }

    private void OnEditKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not HrPayViewModel vm) { return; }
        if (e.Key == Key.Escape)
        {
            vm.CancelEditCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Return && e.Source is TextBox)
        {
            vm.SaveCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnScrimPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is HrPayViewModel vm)
        {
            vm.CancelEditCommand.Execute(null);
        }
    }
}
