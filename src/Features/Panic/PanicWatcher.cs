using Avalonia.Threading;
using ZalvoVo.Desktop.Core;

namespace ZalvoVo.Desktop.Features.Panic;

/// <summary>
/// Keeps the overlay in step with the open alarms: polls <c>admin_open_panics</c> every
/// <see cref="PollInterval"/>, and at once when realtime reports a change to <c>panic_alerts</c>.
/// Each answer goes to <see cref="PanicOverlayViewModel.Apply"/>; a failed poll to
/// <see cref="PanicOverlayViewModel.MarkWatchFailing"/>.
/// </summary>
public sealed class PanicWatcher
{
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(15);

    public static PanicWatcher Current { get; } = new();

    /// <summary>The roles that receive alarms: those that resolve them (the history's roles).</summary>
    public static bool AppliesToCurrentUser => Svc.Auth is { UserId: not null } a && a.HasAny("admin", "support");

    private DispatcherTimer? _timer;
    private IDisposable? _live;

    private PanicWatcher() => Overlay.Recheck = CheckNowAsync;

    public PanicOverlayViewModel Overlay { get; } = new();

    public bool IsRunning => _timer is not null;

    /// <summary>The user the watch was started for.</summary>
    public string? WatchingUserId { get; private set; }

    public void Start()
    {
        if (IsRunning) return;
        WatchingUserId = Svc.Auth?.UserId;
        _timer = new DispatcherTimer(PollInterval, DispatcherPriority.Background, (_, _) => _ = CheckNowAsync());
        _timer.Start();
        _live = Svc.Realtime.Subscribe("panic_alerts", () => _ = CheckNowAsync());
        _ = CheckNowAsync();
    }

    public void Stop()
    {
        _timer?.Stop();
        _timer = null;
        _live?.Dispose();
        _live = null;
        WatchingUserId = null;
        Overlay.Clear();
    }

    /// <summary>Reads the open alarms once and hands them to the overlay.</summary>
    public async Task CheckNowAsync()
    {
        if (!IsRunning) return;
        var res = await PanicApi.OpenAsync();
        // An answer landing after Stop belongs to a watch that has ended.
        if (!IsRunning) return;
        if (res.ValueOrDefault is { } rows && res.IsOk) Overlay.Apply(rows);
        else Overlay.MarkWatchFailing();
    }
}
