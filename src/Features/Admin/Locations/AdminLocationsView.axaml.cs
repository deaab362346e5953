using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace ZalvoVo.Desktop.Features.Admin.Locations;

public partial class AdminLocationsView : UserControl
{
    // Enter on edit inputs → commit (when the save command can run)
    private void SubmitEdit(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not AdminLocationsViewModel vm) return;
        if (vm.IsEditing && vm.SaveCommand.CanExecute(null)) vm.SaveCommand.Execute(null);
        // Enter is consumed even when nothing is committed, so it never reaches other key handlers
        // while the view model is present.
        e.Handled = true;
    }

    // Enter on create inputs → submit
    private void SubmitCreate(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not AdminLocationsViewModel vm) return;
        if (vm.IsCreating && vm.CreateCommand.CanExecute(null)) vm.CreateCommand.Execute(null);
        e.Handled = true;
    }

    // Ctrl+F focuses and selects the search box; Ctrl+N opens the create panel.
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not AdminLocationsViewModel vm) return;

        if (e.Key == Key.F && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.N && e.KeyModifiers.HasFlag(KeyModifiers.Control) && vm.HasRows)
        {
            vm.StartCreateCommand.Execute(null);
            NewStreetBox.Focus();
            e.Handled = true;
        }
        // Escape: close the panel → back to idle. Once idle, focus the search box,
        // or clear focus when it is disabled.
        else if (e.Key == Key.Escape && !vm.IsIdle)
        {
            vm.ClosePanelCommand.Execute(null);
            // Checked again because closing the panel may leave the view not idle; focus is moved
            // only once it is.
            if (vm.IsIdle)
            {
                if (SearchBox.IsEffectivelyEnabled) SearchBox.Focus();
                else TopLevel.GetTopLevel(this)?.FocusManager?.ClearFocus();
            }
            e.Handled = true;
        }
    }

    // Escape on the filter input clears it.
    private void OnFilterKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not AdminLocationsViewModel vm) return;
        // With no query, Escape stays unhandled and can reach other key handlers, such as the
        // panel-closing one.
        if (e.Key == Key.Escape && vm.HasQuery)
        {
            vm.ClearSearchCommand.Execute(null);
            e.Handled = true;
        }
    }
}
