using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace ZalvoVo.Desktop.Views.Shell;

public partial class ShellView : UserControl
{
    private ShellViewModel? _vm;

    public ShellView()
    {
        InitializeComponent();
        // Keyboard for the alert dialog. Handled at the top level with tunnel
        // routing; we only act when a dialog is actually open.
        AddHandler(InputElement.KeyDownEvent, OnDialogKeys, RoutingStrategies.Tunnel);
    }

    protected override void OnAttachedToLogicalTree(Avalonia.LogicalTree.LogicalTreeAttachmentEventArgs e)
    {
        base.OnAttachedToLogicalTree(e);
        // Built now, not at the first layout: a shell opened behind the restored lock screen is
        // hidden and never laid out, and the panic overlay in it must watch all the same.
        ApplyTemplate();
        Presenter?.ApplyTemplate();
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach from the previous view model first; otherwise it keeps calling OnVmChanged after
        // DataContext changes.
        if (_vm is not null) _vm.PropertyChanged -= OnVmChanged;
        _vm = DataContext as ShellViewModel;
        if (_vm is not null) _vm.PropertyChanged += OnVmChanged;
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ShellViewModel.Dialog)) return;
        // A dialog cleared to null needs no focus move.
        if (_vm?.Dialog is not { } d) return;
        // Move focus into the dialog (cancel if shown, otherwise confirm), so
        // keyboard input lands on a dialog button and not on the page beneath.
        Dispatcher.UIThread.Post(() =>
        {
            // Posted rather than run inline, so it runs after the current Dialog change is
            // processed. Confirm is the fallback because the cancel button is hidden when
            // ShowCancel is false.
            var target = d.ShowCancel ? DialogCancel : DialogConfirm;
            target?.Focus();
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Walks up the visual tree to the root; true when v is DialogLayer or anything inside it.
    /// </summary>
    private bool IsInDialog(Visual v)
    {
        for (var n = (Visual?)v; n is not null; n = n.GetVisualParent())
            if (ReferenceEquals(n, DialogLayer)) return true;
        return false;
    }

    private void OnDialogKeys(object? sender, KeyEventArgs e)
    {
        var d = _vm?.Dialog;
        if (d is null) return; // no dialog — leave everything alone

        if (e.Key == Key.Escape)
        {
            // Escape always means "got it": acknowledge without action.
            d.CancelCommand.Execute(null);
            // Handled in the tunnel phase, so nothing further along the route sees the key.
            e.Handled = true;
            return;
        }

        // Enter/Space activate a focused button. Pass them through ONLY to a
        // dialog button, so nothing beneath the dialog can be activated.
        if ((e.Key == Key.Enter || e.Key == Key.Space)
            && e.Source is Button btn && IsInDialog(btn))
            return;

        // Swallow every other key except Tab, so input can't reach the page.
        if (e.Key != Key.Tab) e.Handled = true;
    }
}
