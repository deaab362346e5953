/*
 * Wires the children list grid so F5 runs the view model's refresh command when it can execute,
 * and copies the selected row's name to the clipboard.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ZalvoVo.Desktop.Core.Localization;
using System.Windows.Input;

namespace ZalvoVo.Desktop.Features.Children.List
{
    public partial class ChildrenListView : UserControl
    {
        public ChildrenListView()
        {
            InitializeComponent();

            // Needs the markup loaded first; with no grid found, F5 stays unbound.
            var table = this.FindControl<DataGrid>("Table");

            if (table != null)
            {
                table.KeyDown += Table_KeyDown;
            }
        }

        private void OnCopyName(object? sender, RoutedEventArgs e)
        {
            // Does nothing unless the selection is a ChildRow; the clipboard write is not awaited.
            if (this.FindControl<DataGrid>("Table") is { SelectedItem: ChildRow row })
                _ = TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync(row.Name);
        }

        private static void Table_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5 && sender is DataGrid grid && grid.DataContext is ChildrenListViewModel vm
                && vm.RefreshCommand!.CanExecute(null))
            {
                vm.RefreshCommand.Execute(null);
                // Stops F5 from reaching later handlers.
                e.Handled = true;
            }
        }
    }
}
