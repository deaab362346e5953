using System;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.SystemGates;

/// One cell of the countdown.
public sealed partial class CountdownUnit(string label) : ObservableObject
{
    public string Label { get; } = label;
    [ObservableProperty] private string _value = "00";
}

/// The "site closed" surface shown over a locked or hidden desktop app.
public sealed partial class SystemGateViewModel : ViewModelBase, IDisposable
{
    private readonly Action? _onCleared;
    private readonly Action? _onStaffSignIn;
    private readonly DispatcherTimer? _tick;
    /// <summary>
    /// Counting from construction, the first minute poll comes a minute after the gate appears.
    /// </summary>
    private DateTime _lastPoll = DateTime.UtcNow;

    [ObservableProperty] private GateKind _kind;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _body = "";

    /// Launch lock only.
    [ObservableProperty] private bool _hasCountdown;
    public CountdownUnit[] Countdown { get; } =
    [
        new(Loc.T("system-gates.countdown.days")),
        new(Loc.T("system-gates.countdown.hours")),
        new(Loc.T("system-gates.countdown.minutes")),
        new(Loc.T("system-gates.countdown.seconds")),
    ];

    [ObservableProperty] private bool _isChecking;
    [ObservableProperty] private string? _checkedNote;

    public bool IsLaunchLock => Kind == GateKind.LaunchLock;
    public bool IsMaintenance => Kind == GateKind.Maintenance;
    public bool IsSignedIn => Svc.Auth?.State == Core.Auth.AuthState.SignedIn;

    /// The launch lock's integrated staff sign-in reveal — the design's
    /// "Staff sign-in" link. Only a launch lock carries one: a maintenance
    /// lock keeps admins out, so there is no one to reveal, and a staff
    /// session simply lands on the gate in the staff surface.
    public bool CanRevealStaffSignIn => IsLaunchLock && !IsSignedIn && _onStaffSignIn is not null;

    /// "Signed in as …", shown on the gate, so someone waiting
    /// in maintenance who signs in as staff knows it worked.
    public string? SignedInAs => IsSignedIn
        ? Loc.T("system-gates.signed_in_as", Svc.Auth.Profile?.Email ?? "")
        : null;

    /// <param name="kind">Which gate to show; never <see cref="GateKind.None"/>.</param>
    /// <param name="onCleared">Called when the gate lifts — the host swaps back
    /// to the staff surface. Null for a lock-screen host that restarts instead.</param>
    /// <param name="onStaffSignIn">The launch lock's "Staff sign-in" reveal: the
    /// host drops the lock and opens its integrated sign-in form. Null means no
    /// reveal link — a lock screen run without the staff surface behind it has
    /// nowhere to land.</param>
    public SystemGateViewModel(
        GateKind kind, Action? onCleared = null, Action? onStaffSignIn = null)
    {
        _onCleared = onCleared;
        _onStaffSignIn = onStaffSignIn;
        Apply(kind);
        UpdateCountdown();

        // In design mode there is no timer, so _tick stays null and Dispose does nothing.
        if (PageViewModel.DesignMode) return;
        _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _tick.Tick += (_, _) => OnTick();
        _tick.Start();
    }

    private void Apply(GateKind kind)
    {
        Kind = kind;
        var gate = SystemGate.Current;
        if (kind == GateKind.LaunchLock)
        {
            // A server-supplied title or subtitle wins over the localized default.
            Title = gate.LaunchTitle ?? Loc.T("system-gates.lock.title");
            Body = gate.LaunchSubtitle ?? Loc.T("system-gates.lock.body");
        }
        else
        {
            Title = Loc.T("system-gates.maintenance.title");
            Body = gate.MaintenanceMessage ?? Loc.T("system-gates.maintenance.body");
        }
        // These are computed from Kind and auth state, so bindings learn of changes only through
        // these manual notifications.
        OnPropertyChanged(nameof(IsLaunchLock));
        OnPropertyChanged(nameof(IsMaintenance));
        OnPropertyChanged(nameof(CanRevealStaffSignIn));
        OnPropertyChanged(nameof(SignedInAs));
    }

    private void UpdateCountdown()
    {
        // Only a launch lock with an unlock time shows the countdown. Maintenance always hides it.
        var unlock = Kind == GateKind.LaunchLock ? SystemGate.Current.UnlockAt : null;
        HasCountdown = unlock is not null;
        if (unlock is null) return;

        var left = unlock.Value - DateTimeOffset.UtcNow;
        // Once the unlock time has passed, the cells hold at 00 until a recheck lifts the gate or
        // brings a new time.
        if (left < TimeSpan.Zero) left = TimeSpan.Zero; // the overlap: past zero, waiting to recheck

        // Days come from truncated TotalDays and are not capped, so 100.5 days shows "100". The
        // other cells are components: 1 day 2h 3m 4s shows 01 02 03 04.
        Countdown[0].Value = ((int)left.TotalDays).ToString("00");
        Countdown[1].Value = left.Hours.ToString("00");
        Countdown[2].Value = left.Minutes.ToString("00");
        Countdown[3].Value = left.Seconds.ToString("00");
    }

    private void OnTick()
    {
        UpdateCountdown();
        // At zero, and at least once a minute: the local clock might be wrong,
        // and the gate must lift within the minute it opens.
        var due = Kind == GateKind.LaunchLock
            && SystemGate.Current.UnlockAt is { } at && at <= DateTimeOffset.UtcNow;
        if (due || DateTime.UtcNow - _lastPoll > TimeSpan.FromMinutes(1)) _ = RecheckAsync(quiet: true);
    }

    /// The unlock path. The button's visible state is the feedback
    /// the design asks for: idle in, then neutral while the check runs, then
    /// back — with a line beside it that says what the check found.
    [RelayCommand]
    private Task TryAgain() => RecheckAsync(quiet: false);

    private async Task RecheckAsync(bool quiet)
    {
        // The timer ticks every second, so without this guard a slow refresh would start
        // overlapping checks. Past the unlock time `due` stays true, so while the server still
        // locks, a recheck starts on each tick that finds none running.
        if (IsChecking) return;
        IsChecking = true;
        // Stamped before the refresh, so a slow or failing check still pushes the next minute poll
        // a full minute out.
        _lastPoll = DateTime.UtcNow;
        try
        {
            // Refresh asks the server afresh — a stale settings row can never lift
            // the gate, and for staff the server re-checks their flags.
            await SystemGate.RefreshAsync();
            var kind = SystemGate.Evaluate(IsSignedIn, false);
            if (kind == GateKind.None)
            {
                // Stop the timer before handing off, so no later tick can start a recheck after
                // the host has swapped surfaces.
                Dispose();
                _onCleared?.Invoke();
                return;
            }
            Apply(kind);
            UpdateCountdown();
            // Only a user-started check writes the note. Quiet polls leave the last note as it
            // was.
            if (!quiet) CheckedNote = Loc.T("system-gates.still_closed", Formats.Time(DateTimeOffset.Now));
        }
        finally
        {
            IsChecking = false;
        }
    }

    /// Reveal the launch lock's integrated staff sign-in form — the host takes
    /// the gate down and resolves the sign-in surface behind it.
    [RelayCommand]
    private void StaffSignIn()
    {
        // The timer stops before the host takes the gate down.
        Dispose();
        _onStaffSignIn?.Invoke();
    }

    [RelayCommand]
    private async Task SignOut()
    {
        Dispose();
        await Svc.Auth.SignOutAsync();
    }

    public void Dispose() => _tick?.Stop();
}
