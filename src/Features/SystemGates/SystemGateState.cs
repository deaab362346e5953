using System.Collections.Concurrent;
using System.Text.Json;
using Avalonia.Threading;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.SystemGates;

/// <summary>The settings-backed state both gates read. Fail-open everywhere.</summary>
public sealed record SystemGateState(
    bool MaintenanceMode,
    bool LaunchLockEnabled,
    string? LaunchTitle,
    string? LaunchSubtitle,
    DateTimeOffset? UnlockAt,
    string? MaintenanceMessage)
{
    public static readonly SystemGateState Open = new(false, false, null, null, null, null);

    /// <summary>Lock on AND no unlock time ever set ⇒ locked until someone opens it deliberately.</summary>
    public bool IsLaunchLocked =>
        LaunchLockEnabled && (UnlockAt is not { } at || at > DateTimeOffset.UtcNow);
}

/// <summary>What's stopping the app right now, if anything.</summary>
public enum GateKind { None, LaunchLock, Maintenance }

/// <summary>
/// Reads both system gates and evaluates them. The single source of truth for every gate
/// surface: the two full-screen panels, the offline banner, and the three action guards.
/// Fail-open: an unreadable setting counts as disabled.
/// </summary>
public static class SystemGate
{
    /// <summary>Roles that get into the app at all. A profile with none of these
    /// ("user", or a fresh signup racing ahead of its profile) is a RoleProblem, not a crash.</summary>
    public static readonly string[] UsableRoles = { "admin", "support", "hr", "staff", "parent", "external" };

    /// <summary>
    /// Starts Open, so nothing is gated until the first successful read.
    /// </summary>
    public static SystemGateState Current { get; private set; } = SystemGateState.Open;

    public static event Action? Changed;

    // ── who is exempt ──────────────────────────────────────────────────────────────────────
    // Admin rides the launch lock; admin + support ride maintenance (support is diagnosing
    // through the very failure maintenance mode announces).

    public static bool BypassesLaunchLock => Svc.Auth.Has("admin");
    public static bool BypassesMaintenance => Svc.Auth.HasAny("admin", "support");
    /// <summary>
    /// Role names match case-insensitively, so "Admin" counts as "admin".
    /// </summary>
    public static bool HasUsableRole => Svc.Auth.Roles.Any(r => UsableRoles.Contains(r, StringComparer.OrdinalIgnoreCase));

    // ── evaluation ─────────────────────────────────────────────────────────────────────────

    /// <summary>Fetches both flags, updates <see cref="Current"/>, raises <see cref="Changed"/> on change.</summary>
    public static async Task<SystemGateState> RefreshAsync(CancellationToken ct = default)
    {
        if (PageViewModel.DesignMode) return Current;                  // figma frames never hit network
        var result = await SystemSettingsApi.ReadAsync(
            new[] { SystemSettingsApi.MaintenanceMode, SystemSettingsApi.LaunchLock }, ct);
        var flags = result.ValueOrDefault;
        if (flags is null)
        {
            Log.Warn("system gate: read failed (" + result.ErrorMessage + ")");
            // A failed read changes nothing and raises no Changed event.
            return Current;    // keep the last known state; unreachable is not an emergency
        }

        // A missing key leaves its variable null, and that null is still handed to the readers
        // below.
        flags.TryGetValue(SystemSettingsApi.MaintenanceMode, out var mm);
        flags.TryGetValue(SystemSettingsApi.LaunchLock, out var ll);
        var next = new SystemGateState(
            SystemSettingsApi.Bool(mm, "enabled"),
            SystemSettingsApi.Bool(ll, "enabled"),
            SystemSettingsApi.Str(ll, "title"),
            SystemSettingsApi.Str(ll, "subtitle"),
            SystemSettingsApi.Time(ll, "unlock_at"),
            SystemSettingsApi.Str(mm, "message"));
        Set(next);
        return Current;
    }

    /// <summary>Design frames force a state without a backend.</summary>
    public static void SetForDesign(SystemGateState s) => Current = s;

    private static void Set(SystemGateState s)
    {
        // Records compare by value, so a re-read with identical settings raises nothing. Changed
        // is posted to the UI thread because the watcher refreshes from a pool thread.
        var changed = s != Current;
        Current = s;
        if (changed) Dispatcher.UIThread.Post(() => Changed?.Invoke());
    }

    /// <summary>
    /// Which gate, if any, should cover the app — applied at the route level:
    /// launch lock outranks maintenance, and maintenance outranks the workspace.
    /// Staff sign-in is always reachable (it lives on the lock screen too), which is how an
    /// admin gets in to flip the setting back.
    /// </summary>
    public static GateKind Evaluate(bool signedIn, bool staffSignInRevealed)
    {
        var s = Current;
        if (s.IsLaunchLocked)
        {
            // When signed out with staff sign-in revealed, evaluation falls through so the sign-in
            // form is reachable. Maintenance then does not apply, since it requires signedIn.
            if (!signedIn && !staffSignInRevealed) return GateKind.LaunchLock;   // show a real sign-in to admins
            if (signedIn && !BypassesLaunchLock) return GateKind.LaunchLock;
        }
        // Maintenance covers only signed-in users; signed-out users still reach sign-in.
        if (signedIn && s.MaintenanceMode && !BypassesMaintenance) return GateKind.Maintenance;
        return GateKind.None;
    }

    // ── watching ───────────────────────────────────────────────────────────────────────────

    private static CancellationTokenSource? _watch;

    /// <summary>
    /// Re-reads both flags on a timer — the SAME interval as the presence heartbeat (~2 min),
    /// so watching adds no new load. This is what lets an open
    /// client notice a flip without waiting for its operator to notice a problem.
    /// </summary>
    public static void StartWatching(TimeSpan? every = null)
    {
        // A second call is a no-op until StopWatching clears _watch.
        if (_watch is not null || PageViewModel.DesignMode) return;
        var cts = _watch = new CancellationTokenSource();
        var period = every ?? TimeSpan.FromMinutes(2);     // = presence heartbeat
        _ = Task.Run(async () =>
        {
            // The first tick comes one full period after start, so there is no immediate read
            // here.
            using var timer = new PeriodicTimer(period);
            // Each refresh is awaited before the next wait, so reads never overlap.
            try { while (await timer.WaitForNextTickAsync(cts.Token)) await RefreshAsync(cts.Token); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Log.Warn("system gate watch stopped: " + ex.Message); }
        });
    }

    public static void StopWatching()
    {
        // Cancelling ends the loop through OperationCanceledException. Clearing _watch lets
        // StartWatching begin a new loop.
        _watch?.Cancel();
        _watch = null;
    }
}
