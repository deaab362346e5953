/*
 * Adds keyboard shortcuts to the attendance admin view. While the view is in a visual tree, it
 * listens for key presses on the window that holds it and stops listening when the view is
 * removed. Ctrl or Cmd with S runs the view model's save command, and Escape runs its reset
 * command.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace ZalvoVo.Desktop.Features.Admin.Attendance;

public partial class AdminAttendanceView : UserControl
{
    /// <summary>
    /// The view keeps this reference so that detaching removes the handler from the same window it
    /// was added to.
    /// </summary>
    private TopLevel? _top;

    public AdminAttendanceView()
    {
        InitializeComponent();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        _top = TopLevel.GetTopLevel(this);
        // Tunnel routing lets this handler see keys before the focused child control, such as a
        // text box, can handle them.
        _top?.AddHandler(InputElement.KeyDownEvent, OnKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        _top?.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
        _top = null;
        base.OnDetachedFromVisualTree(e);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Handled || DataContext is not AdminAttendanceViewModel vm)
            return;

        // Ctrl/Cmd + S: save
        if ((e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
            && e.Key == Key.S)
        {
            if (vm.SaveCommand.CanExecute(null))
            {
                vm.SaveCommand.Execute(null);
                // The key is marked handled only after a save runs, so when saving is disabled
                // other controls still receive it.
                e.Handled = true;
            }
            return;
        }

        // Esc: cancel editing
        if (e.Key == Key.Escape && !vm.IsSaving && vm.ResetCommand.CanExecute(null))
        {
            // The check above blocks Escape during a save, so a reset cannot run while a save is
            // in progress.
            vm.ResetCommand.Execute(null);
            e.Handled = true;
        }
    }
}
