using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Auth;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.SystemGates;

/// <summary>
/// The RoleProblem screen: signed in, but with no role this app understands — or
/// one whose profile hasn't propagated yet. Neither is a dead end: re-fetch identity once
/// (the common cause is a role granted minutes ago), and let them sign out and in as someone else.
/// </summary>
public sealed partial class RoleProblemViewModel : ViewModelBase
{
    private readonly Action _onResolved;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _stillNote;

    public RoleProblemViewModel(Action? onResolved = null) => _onResolved = onResolved!;

    /// <summary>
    /// Joins email and the first 8 characters of the user id with " · ". A 36-character id shows as
    /// its first 8, and an id of 8 or fewer shows whole. Null or blank parts are dropped, so no
    /// stray separator appears.
    /// </summary>
    public string Identity => string.Join(" · ", new[]
    {
        Svc.Auth?.Profile?.Email,
        Svc.Auth?.UserId is { Length: > 8 } id ? id[..8] : Svc.Auth?.UserId,
    }.Where(s => !string.IsNullOrWhiteSpace(s)));

    [RelayCommand]
    private async Task TryAgain()
    {
        // Ignores a second click while the identity fetch is still running.
        if (IsBusy) return;
        IsBusy = true;
        StillNote = null;
        try
        {
            await Svc.Auth.LoadIdentityAsync(offlineIsOk: true);
            if (Svc.Auth.State == AuthState.SignedIn && SystemGate.HasUsableRole) { _onResolved?.Invoke(); return; }
            if (Svc.Auth.State == AuthState.SignedIn) StillNote = Loc.T("system-gates.role.still");
            // Identity is computed, so raise its change after the refresh to show updated email
            // and id.
            OnPropertyChanged(nameof(Identity));
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task SignOut()
    {
        IsBusy = true;
        try { await Svc.Auth.SignOutAsync(); }
        finally { IsBusy = false; }
    }
}
