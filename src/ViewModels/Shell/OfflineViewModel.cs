using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Auth;
using static ZalvoVo.Desktop.Core.Svc;

namespace ZalvoVo.Desktop.ViewModels.Shell;

/// <summary>
/// Shell state: can't reach Eltador. The session is untouched.
/// </summary>
public sealed partial class OfflineViewModel : ViewModelBase
{
    /// <summary>
    /// Bound negated to the Retry button, so a manual retry can't start while one is running.
    /// </summary>
    [ObservableProperty] private bool _isRetrying;

    /// <summary>A quiet background loop retrying every 5s, 15s, 30s, then every 60s.</summary>
    private readonly CancellationTokenSource _cts = new();

    public OfflineViewModel()
    {
        // Quiet automatic retry on the schedule. Cancelled once back online or signed out.
        _ = AutoRetryAsync();
    }

    [RelayCommand]
    private async Task Retry()
    {
        IsRetrying = true;
        // The finally re-enables the button even when the identity load throws.
        try { await Auth.LoadIdentityAsync(offlineIsOk: true); }
        finally { IsRetrying = false; }
    }

    [RelayCommand]
    private async Task SignOut()
    {
        // Cancel first so the background loop stops before the sign-out changes state.
        _cts.Cancel();
        await Auth.SignOutAsync();
    }

    private async Task AutoRetryAsync()
    {
        // Index clamps at the last entry: tries 0,1,2 wait 5s, 15s, 30s, then every 60s.
        var delays = new[] { 5, 15, 30, 60 };
        var i = 0;
        while (!_cts.IsCancellationRequested)
        {
            // ContinueWith swallows the cancellation exception, so cancelling never faults the
            // discarded loop task.
            await Task.Delay(TimeSpan.FromSeconds(delays[Math.Min(i, delays.Length - 1)]), _cts.Token)
                      .ContinueWith(_ => { });
            // Leaving Offline by any route ends the loop for good.
            if (Auth.State != AuthState.Offline) { _cts.Cancel(); return; }
            // A failed attempt (still unreachable) keeps the loop going to the next scheduled try.
            try { await Retry(); }
            catch (Exception) { }
            i++;
        }
    }
}
