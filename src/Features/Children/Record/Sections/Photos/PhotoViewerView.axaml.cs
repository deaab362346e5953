/*
 * Code-behind for a photo viewer overlay that turns keyboard and pointer input into
 * PhotoViewerViewModel commands. A tunnel-routed key handler maps Escape, arrows, Page keys,
 * Home/End and Ctrl/Cmd+S to commands, checking CanExecute first except for close. Clicking the
 * scrim closes the viewer, and becoming visible posts a focus request so keys arrive.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Photos;

public partial class PhotoViewerView : UserControl
{
    public PhotoViewerView()
    {
        InitializeComponent();
        // Tunnel routing lets the viewer see keys before focused descendants can handle them.
        AddHandler(KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
        Scrim.PointerPressed += (_, e) =>
        {
            // Comparing Source skips presses that bubble up from elements inside the scrim.
            if (e.Source == Scrim && DataContext is PhotoViewerViewModel vm)
            {
                vm.CloseCommand.Execute(null);
                e.Handled = true;
            }
        };
        // Grab focus for keyboard nav when shown.
        PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty && IsVisible) FocusSelf();
        };
    }

    // Keyboard events only reach a *focused* control (they don't tunnel down from the
    // parent), so explicitly focus the viewer.
    public void FocusSelf() => Dispatcher.UIThread.Post(() => Focus(), DispatcherPriority.Input);

    private void OnKey(object? sender, KeyEventArgs e)
    {
        if (DataContext is not PhotoViewerViewModel vm) return;
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        switch (e.Key)
        {
            case Key.Escape: vm.CloseCommand.Execute(null); break;
            case Key.Left:
            // With Ctrl or Meta held, the key stays unhandled for other handlers.
            case Key.PageUp: if (ctrl) return; if (vm.PrevCommand.CanExecute(null)) vm.PrevCommand.Execute(null); break;
            case Key.Right:
            case Key.PageDown: if (ctrl) return; if (vm.NextCommand.CanExecute(null)) vm.NextCommand.Execute(null); break;
            case Key.Home: if (vm.FirstCommand.CanExecute(null)) vm.FirstCommand.Execute(null); break;
            case Key.End: if (vm.LastCommand.CanExecute(null)) vm.LastCommand.Execute(null); break;
            // Plain S passes through unhandled, so only Ctrl+S or Meta+S saves.
            case Key.S: if (!ctrl) return; if (vm.SaveCommand.CanExecute(null)) vm.SaveCommand.Execute(null); break;
            default: return;
        }
        // Only matched keys reach here, because every early return leaves the event unhandled.
        e.Handled = true;
    }
}
