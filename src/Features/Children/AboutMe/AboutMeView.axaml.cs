using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalvoVo.Desktop.Core;

namespace ZalvoVo.Desktop.Features.Children.AboutMe;

/// Emergency "about me" profile. Code-behind handles the copy-number action; everything else is bound.
public partial class AboutMeView : UserControl
{
    public AboutMeView() => InitializeComponent();

    /// Put the parent's number on the clipboard so a staff member can grab it without a pen.
    private async void OnCopyNumber(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AboutMeViewModel vm || vm.EmergencyPhone is not { } phone) return;
        try
        {
            // Without a top level or clipboard, nothing is copied, confirmed or logged.
            var clipboard = global::Avalonia.Controls.TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null)
            {
                await clipboard.SetTextAsync(phone);
                // Confirm only after the clipboard write finishes without throwing, so a failed
                // copy never shows the confirmation.
                vm.NumberCopied();
            }
        }
        catch (System.Exception ex) { Log.Warn("about-me: copy failed: " + ex.GetType().Name); }
    }
}
