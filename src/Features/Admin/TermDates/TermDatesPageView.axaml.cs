using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace ZalvoVo.Desktop.Features.Admin.TermDates;

public partial class TermDatesPageView : UserControl
{
    public TermDatesPageView() => InitializeComponent();

    // Keyboard shortcuts: Escape leaves edit mode, Ctrl+N adds a term.
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Without the expected view model, keys pass through unhandled.
        if (DataContext is not TermDatesPageViewModel vm) return;

        // Escape: cancels the current edit and clears keyboard focus.
        if (e.Key == Key.Escape && vm.IsEditing)
        {
            vm.CancelEditCommand.Execute(null);
            // Focus is left alone when the view has no top level.
            TopLevel.GetTopLevel(this)?.FocusManager?.ClearFocus();
            e.Handled = true;
            return;
        }

        // Ctrl+N: add new term row. Only when editing is allowed and no
        // edit session is already open.
        if (e.Key == Key.N && e.KeyModifiers == KeyModifiers.Control
            && vm.CanEdit && !vm.IsEditing)
        {
            // Exact modifier match: Ctrl+Shift+N does not add a term.
            vm.AddTermCommand.Execute(null);
            e.Handled = true;
        }
    }
}
