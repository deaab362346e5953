/*
 * Puts the view model's preferred row into the grid once it loads, and moves focus into the rate
 * box with its text selected each time the view model switches into editing.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace ZalvoVo.Desktop.Features.Hr.Pay;

public partial class HrPayView : UserControl
{
    private void OnGridLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HrPayViewModel vm) return;
        // An existing selection is kept; the preferred row is only applied when the grid has none.
        if (PayGrid.SelectedItem is null && vm.PreferredSelection is { } row)
            PayGrid.SelectedItem = row;
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Focus and select-all are posted, so they run after this property-change handler returns
        // rather than inside it.
        if (e.PropertyName == nameof(HrPayViewModel.IsEditing) && DataContext is HrPayViewModel vm && vm.IsEditing)
            Dispatcher.UIThread.Post(() =>
            {
                RateBox.Focus();
                RateBox.SelectAll();
            });
    }
}
