using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using ZalvoVo.Desktop.Core.Settings;

namespace ZalvoVo.Desktop.Core.Security;

/// <summary>
/// Inactivity auto-lock. Watches input events on the main window; a single 15-second timer compares the
/// idle time with the configured threshold and shows the lock screen once it is reached.
/// </summary>
internal sealed class AutoLockMonitor : IDisposable
{
    private readonly ReauthService _svc;
    private readonly Avalonia.Controls.Window _window;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Starts at construction, so the idle clock runs from the moment the monitor is created.
    /// </summary>
    private DateTimeOffset _lastInput = DateTimeOffset.UtcNow;

    public AutoLockMonitor(ReauthService svc, Avalonia.Controls.Window window)
    {
        _svc = svc;
        _window = window;

        // Tunnelling + handledEventsToo so we see input even if a child marks it handled.
        window.AddHandler(Avalonia.Input.InputElement.KeyDownEvent,           OnInput, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        window.AddHandler(Avalonia.Input.InputElement.PointerMovedEvent,      OnInput, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        window.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent,    OnInput, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        window.AddHandler(Avalonia.Input.InputElement.PointerWheelChangedEvent, OnInput, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);

        // With a 15-second tick the lock fires up to 15 s late. At 10 minutes it locks somewhere
        // between 10:00 and 10:15 of idle time.
        _timer = new DispatcherTimer(TimeSpan.FromSeconds(15), DispatcherPriority.Background, (_, _) => Check());
        _timer.Start();
    }

    /// <summary>
    /// For activity not seen as window input. Unlike OnInput, it updates even while locked.
    /// </summary>
    public void NoteActivity() => _lastInput = DateTimeOffset.UtcNow;

    private void OnInput(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!_svc.IsLocked) _lastInput = DateTimeOffset.UtcNow; // while locked, ignore — the modal owns the window
    }

    private void Check()
    {
        // Record the last activity so a restarted app knows when the person was last active.
        // Skipped while locked.
        if (!_svc.IsLocked) _svc.Heartbeat(_lastInput);

        var settings = Svc.Settings;
        // The heartbeat above runs before this check, so last activity is still recorded when
        // auto-lock is off or settings are missing.
        if (settings is null || !settings.AutoLockEnabled || settings.AutoLockMinutes <= 0 || _svc.IsLocked) return;

        // While something asks to hold off the auto-lock, count that as activity.
        if (_svc.SuppressAutoLock?.Invoke() == true) { _lastInput = DateTimeOffset.UtcNow; return; }

        var idle = DateTimeOffset.UtcNow - _lastInput;

        // Defensive: never lock on a negative gap (clock skew / out-of-order tick) — only forward idle.
        if (idle < TimeSpan.Zero) { _lastInput = DateTimeOffset.UtcNow; return; }

        // The threshold is inclusive. The returned task is not awaited; each later tick repeats
        // the call for as long as IsLocked stays false.
        if (idle >= TimeSpan.FromMinutes(settings.AutoLockMinutes))
            _ = _svc.ShowLockScreenAsync("security-reauth.lock.reason");
    }

    public void Dispose()
    {
        // The timer stops first, so no Check runs once the input handlers are gone.
        _timer.Stop();
        _window.RemoveHandler(Avalonia.Input.InputElement.KeyDownEvent,           OnInput);
        _window.RemoveHandler(Avalonia.Input.InputElement.PointerMovedEvent,      OnInput);
        _window.RemoveHandler(Avalonia.Input.InputElement.PointerPressedEvent,    OnInput);
        _window.RemoveHandler(Avalonia.Input.InputElement.PointerWheelChangedEvent, OnInput);
    }
}
