using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace ZalvoVo.Desktop.Features.Panic;

public partial class PanicOverlayView : UserControl
{
    private void OnSilencePress(object? s, RoutedEventArgs e)
    {
        // Read before the toggle so the target reflects whether a confirmation was showing at the
        // press.
        bool confirming = _vm?.IsConfirming ?? false;
        _vm?.ToggleSilenceCommand.Execute(null);
        var host = FocusHost();
        if (host is not null)
        {
            Avalonia.Controls.Control target = confirming ? host.ConfirmCancel : host.SilenceButton;
            // Hidden or disabled buttons keep focus where it is.
            if (target.IsEffectivelyVisible && target.IsEffectivelyEnabled)
            {
                target.Focus(NavigationMethod.Unspecified);
            }
        }
    }
}
