using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;
using ZalvoVo.Desktop.Core;

namespace ZalvoVo.Desktop.Features.Auth.SecondStep;

/// <summary>
/// First-run enrolment. The one thing the view owns is copying the manual
/// setup key to the clipboard, since clipboard is a UI primitive; the QR
/// bitmap, the code box and the commands are bound.
/// </summary>
public partial class MfaEnrolView : UserControl
{
    public MfaEnrolView() => InitializeComponent();

    private async void OnCopyClick(object? sender, RoutedEventArgs e)
    {
        var vm = DataContext as MfaEnrolViewModel;
        var enrolment = vm?.Enrolment;
        if (enrolment is null) return;
        // An exception escaping an async void handler would be raised on the UI dispatcher, so
        // every failure is caught here.
        try
        {
            var clip = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clip is not null)
            {
                await clip.SetTextAsync(enrolment.Secret);
                // Only after the write succeeds, so the copied state is never shown for a failed
                // copy.
                vm!.MarkCopied();
            }
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, never the key.
            Log.Warn($"could not copy the setup key: {ex.GetType().Name}");
        }
    }
}
