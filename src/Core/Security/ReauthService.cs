using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using ZalvoVo.Desktop.Core.Auth;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Settings;
using ZalvoVo.Desktop.ViewModels;

using AvaloniaWindow = Avalonia.Controls.Window;

namespace ZalvoVo.Desktop.Core.Security;

/// <summary>How the signed-in user proves it's them.</summary>
public enum ReauthMethod
{
    /// <summary>Ask Windows (Hello / PIN / password).</summary>
    WindowsSignIn,
    /// <summary>Windows isn't available: the app's own passphrase.</summary>
    AppPassphrase,
}

/// <summary>Which dialog a confirmation draws.</summary>
public enum ReauthPromptKind
{
    WindowsSignIn = 0,   // confirm through Windows
    Passphrase = 1,      // enter the passphrase and prove it
    CreatePassphrase = 2,// no passphrase set: type the new one twice
    NoPassphrase = 3,    // no passphrase set and none may be created here
}

public sealed class ReauthService
{
    /// <summary>How long a confirmation stays valid before the next gated action asks again.</summary>
    public static readonly TimeSpan GraceWindow = TimeSpan.FromMinutes(5);
    /// <summary>The wrong tries allowed in a row before the dialog has to wait out <see cref="LockoutDuration"/>.</summary>
    public const int MaxAttempts = 5;
    /// <summary>How long a dialog stays closed after <see cref="MaxAttempts"/> wrong tries.</summary>
    public static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(1);

    /// <summary>
    /// How long after a fresh sign-in a first passphrase may be set without further proof
    /// (see <see cref="CanSetPassphraseWithoutProof"/>).
    /// </summary>
    public static readonly TimeSpan FreshSignInWindow = TimeSpan.FromMinutes(10);

    /// <summary>The smallest gap between two stored last-activity times.</summary>
    static readonly TimeSpan HeartbeatEvery = TimeSpan.FromSeconds(30);

    /// <summary>Raised when the lock screen goes up.</summary>
    public event Action? Locked;
    /// <summary>Raised when the lock screen goes away.</summary>
    public event Action? Unlocked;

    /// <summary>Whether the lock screen is up.</summary>
    public bool IsLocked { get; private set; }
    /// <summary>Until when confirmation is paused after too many wrong tries.</summary>
    public DateTimeOffset? LockedOutUntil { get; private set; }
    readonly Dictionary<string, DateTimeOffset> _confirmedAt = new(StringComparer.Ordinal);
    readonly SemaphoreSlim _one = new(1, 1);

    int _failures;
    bool _windowsUnavailable;

    /// <summary>How this user proves it's them: Windows sign-in, unless that failed and a passphrase exists.</summary>
    public ReauthMethod Method => OperatingSystem.IsWindows() && !(_windowsUnavailable && HasPassphrase)
        ? ReauthMethod.WindowsSignIn
        : ReauthMethod.AppPassphrase;

    /// <summary>Whether the signed-in user has set an app passphrase.</summary>
    public bool HasPassphrase => PassphraseStore.Has(Svc.Auth?.UserId);

    /// <summary>Asks the user to confirm before a gated action, unless the same route was confirmed within <see cref="GraceWindow"/>.</summary>
    public Task<bool> RequireAsync(string routeId, string reason, bool alwaysRequire = false)
    {
        if (PageViewModel.DesignMode) return Task.FromResult(true);
        if (!alwaysRequire && WithinGrace(routeId)) return Task.FromResult(true);
        return RequireSlowAsync(routeId, reason, alwaysRequire);
    }

    /// <summary>
    /// Takes <see cref="_one"/> and checks the grace again, since another gated action may have confirmed meanwhile.
    /// Split out of <see cref="RequireAsync"/> so the common "already confirmed recently" / "design mode" path
    /// doesn't have to pay for an async state machine.
    /// </summary>
    async Task<bool> RequireSlowAsync(string routeId, string reason, bool alwaysRequire)
    {
        await _one.WaitAsync();
        try
        {
            // The check is repeated after waiting, because a confirmation that finished meanwhile
            // may cover this route.
            if (!alwaysRequire && WithinGrace(routeId)) return true;
            var ok = await ShowPromptAsync(reason, screenLock: false);
            // Only a success is remembered, keyed by the exact route id.
            if (ok) _confirmedAt[routeId] = DateTimeOffset.UtcNow;
            return ok;
        }
        finally { _one.Release(); }
    }

    /// <summary>Connects the service to the main window and starts watching for idle time.</summary>
    public void AttachTo(AvaloniaWindow window)
    {
        _window = window;
        HookAuth();
        // Attaching again replaces the previous idle watcher instead of running two.
        _autoLock?.Dispose();
        _autoLock = new AutoLockMonitor(this, window);
    }

    /// <summary>
    /// Brings the lock screen back for a restored session when the stored record says it was locked, can't be read,
    /// or the session was idle longer than the auto-lock limit.
    /// </summary>
    public Task RestoreLockIfNeeded()
    {
        if (PageViewModel.DesignMode || IsLocked) return Task.CompletedTask;
        // Lock state and the dialogs are touched only on the UI thread, so other threads hop
        // there.
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.InvokeAsync(new Func<Task>(RestoreLockIfNeeded));

        HookAuth();
        var userId = Svc.Auth?.UserId;
        if (userId == null || !IsSessionActive(Svc.Auth!.State)) return Task.CompletedTask;

        bool restore;
        lock (_gate)
        {
            // The idle check runs only on the first call in this process. Later calls lock only
            // for an unreadable or locked record.
            var firstCheck = !_startChecked;
            _startChecked = true;
            var (status, rec) = LockStateStore.Read();
            var mine = status == LockStateStore.ReadStatus.Ok && string.Equals(rec.UserId, userId, StringComparison.Ordinal) ? rec : null;
            if (mine != null) AdoptLocked(mine);
            var justSignedIn = _freshSignIn is { } f && string.Equals(f.UserId, userId, StringComparison.Ordinal);

            // An unreadable record is treated as locked.
            if (status == LockStateStore.ReadStatus.Unreadable || mine?.Locked == true)
                restore = true;
            else if (firstCheck && !justSignedIn && AutoLockApplies(out var limit))
            {
                // With no stored record or no last-activity time, the idle time counts as
                // unlimited, so an enabled auto-lock always locks on the first check.
                var idle = mine?.LastActiveAt is { } last ? DateTimeOffset.UtcNow - last : TimeSpan.MaxValue;
                // A stored last-activity time more than two minutes in the future, such as after
                // the clock was set back, also brings the lock back. With a 15-minute limit, a
                // last activity 20 minutes ago locks and one 10 minutes ago does not.
                restore = idle >= limit || idle < TimeSpan.FromMinutes(-2);
            }
            else
                restore = false;
        }

        if (!restore) return Task.CompletedTask;
        Log.Info("screen lock: restoring the lock screen for a restored session");
        return ShowLockScreenAsync("security-reauth.lock.reason_restart");
    }

    /// <summary>Locks the screen at the user's request.</summary>
    public void LockNow()
    {
        if (PageViewModel.DesignMode) return;
        Dispatcher.UIThread.Post(async () => await ShowLockScreenAsync("security-reauth.lock.reason_manual"));
    }

    /// <summary>Tells the idle watcher the user is active.</summary>
    public void NoteActivity() => _autoLock?.NoteActivity();

    /// <summary>Forgets all confirmations and wrong tries.</summary>
    public void ClearGrace()
    {
        _confirmedAt.Clear();
        lock (_gate)
        {
            _failures = 0;
            LockedOutUntil = null;
            if (_state != null)
            {
                _state.Failures = 0;
                _state.LockedOutUntil = null;
                LockStateStore.Write(_state);
            }
            // Dropping the record makes the next access read it from disk again.
            _state = null;
        }
    }

    /// <summary>True within <see cref="FreshSignInWindow"/> of the current user's last real sign-in.</summary>
    public bool CanSetPassphraseWithoutProof
    {
        get
        {
            var userId = Svc.Auth?.UserId;
            (string UserId, DateTimeOffset At)? at;
            lock (_gate) at = _freshSignIn;
            if (userId == null || at is not { } f || !string.Equals(f.UserId, userId, StringComparison.Ordinal)) return false;
            var age = DateTimeOffset.UtcNow - f.At;
            // A negative age, as after the clock moved back, does not count as fresh.
            return age >= TimeSpan.Zero && age < FreshSignInWindow;
        }
    }

    /// <summary>Offers to create a first passphrase right after a fresh sign-in, when the passphrase is the method.</summary>
    public async Task OfferPassphraseSetupAsync()
    {
        if (PageViewModel.DesignMode || Method != ReauthMethod.AppPassphrase || HasPassphrase) return;
        if (!CanSetPassphraseWithoutProof) return;
        await _one.WaitAsync();
        try
        {
            // The checks are repeated after waiting, since a passphrase may have been set
            // meanwhile.
            if (HasPassphrase || !CanSetPassphraseWithoutProof) return;
            await HostAsync(new ReauthPromptViewModel(this, Loc.T("security-reauth.setup.reason"), ReauthPromptKind.CreatePassphrase, false));
        }
        finally { _one.Release(); }
    }

    /// <summary>
    /// Changes the passphrase after proof of the current one, or creates a first one, which is only allowed
    /// within <see cref="FreshSignInWindow"/> of a sign-in.
    /// </summary>
    public async Task<bool> ChangePassphraseAsync()
    {
        if (PageViewModel.DesignMode || Svc.Auth?.UserId == null) return false;
        await _one.WaitAsync();
        try
        {
            if (HasPassphrase)
            {
                if (!await HostAsync(new ReauthPromptViewModel(this, Loc.T("security-reauth.change.reason"), ReauthPromptKind.Passphrase, false)))
                    return false;
                // The old passphrase was just proven, so the new one needs no further proof.
                return await HostAsync(new ReauthPromptViewModel(this, Loc.T("security-reauth.change.new_reason"), ReauthPromptKind.CreatePassphrase, false) { ProofGiven = true });
            }
            if (!CanSetPassphraseWithoutProof)
            {
                await HostAsync(new ReauthPromptViewModel(this, Loc.T("security-reauth.change.needs_signin"), ReauthPromptKind.NoPassphrase, false));
                return false;
            }
            return await HostAsync(new ReauthPromptViewModel(this, Loc.T("security-reauth.change.new_reason"), ReauthPromptKind.CreatePassphrase, false));
        }
        finally { _one.Release(); }
    }

    /// <summary>
    /// Before AttachTo, this falls back to the desktop main window.
    /// </summary>
    internal AvaloniaWindow? OwnerWindow => _window ?? (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    internal bool IsLockedOut => LockedOutUntil is { } until && until > DateTimeOffset.UtcNow;

    /// <summary>
    /// The result never goes below zero.
    /// </summary>
    internal int AttemptsLeft => Math.Max(0, MaxAttempts - _failures);

    /// <summary>Counts a wrong try; returns true when it starts a lockout.</summary>
    internal bool RegisterFailure()
    {
        bool lockedOut;
        lock (_gate)
        {
            _failures++;
            lockedOut = _failures >= MaxAttempts;
            if (lockedOut)
            {
                // The counter restarts when a lockout begins, so the user gets the full
                // MaxAttempts again once the pause ends.
                _failures = 0;
                LockedOutUntil = DateTimeOffset.UtcNow + LockoutDuration;
            }
            SaveCounters();
        }
        if (lockedOut) Log.Warn("reauth: too many wrong attempts, confirmation paused for 1 minute");
        return lockedOut;
    }

    internal void RegisterSuccess()
    {
        lock (_gate)
        {
            _failures = 0;
            LockedOutUntil = null;
            SaveCounters();
        }
    }

    internal void MarkWindowsUnavailable() => _windowsUnavailable = true;

    internal async Task SignOutFromLockAsync()
    {
        // The passphrase is cleared before signing out, while the user id is still known.
        PassphraseStore.Clear(Svc.Auth?.UserId);
        ClearGrace();
        try
        {
            if (Svc.Auth != null) await Svc.Auth.SignOutAsync();
        }
        catch (Exception ex)
        {
            Log.Error("sign-out from lock screen failed", ex);
        }
    }

    internal async Task ShowLockScreenAsync(string reasonKey = "security-reauth.lock.reason")
    {
        if (IsLocked || PageViewModel.DesignMode) return;
        if (Svc.Auth == null || !IsSessionActive(Svc.Auth.State)) return;

        // This is set before the first await, so a second call returns at the check above instead
        // of drawing a second lock screen.
        IsLocked = true;
        var cover = PromptHost.Cover(OwnerWindow);
        try
        {
            // The record is marked locked before anything else, so a restart during the lock
            // brings the lock screen back.
            MarkLockedOnDisk();
            Locked?.Invoke();
            // An open ordinary prompt holds _one. Cancelling it lets that holder release _one, so
            // the lock prompt below does not wait on a dialog hidden behind the cover.
            if (_open is { ScreenLock: false } open) open.CancelForLock();
            await _one.WaitAsync();
            try
            {
                var ok = IsSessionActive(Svc.Auth.State);
                if (ok) ok = await ShowPromptAsync(Loc.T(reasonKey), screenLock: true);
                // Only a successful unlock clears the stored lock. If the prompt fails, the record
                // stays locked even though the in-memory lock ends below.
                if (ok) MarkUnlockedOnDisk();
            }
            finally { _one.Release(); }
        }
        finally
        {
            cover.Dispose();
            IsLocked = false;
            _autoLock?.NoteActivity();
            Unlocked?.Invoke();
        }
    }

    /// <summary>Stores the time of the last input, at most once per <see cref="HeartbeatEvery"/>.</summary>
    internal void Heartbeat(DateTimeOffset lastInput)
    {
        // Nothing is written before the start check, so an old last-activity time survives until
        // RestoreLockIfNeeded has compared it.
        if (IsLocked || !_startChecked) return;
        var userId = Svc.Auth?.UserId;
        if (userId == null || !IsSessionActive(Svc.Auth!.State)) return;
        lock (_gate)
        {
            var rec = StateFor(userId);
            // A locked record keeps its old activity time.
            if (rec.Locked) return;
            // This throttles disk writes. With the last stored time at 10:00:00, input at 10:00:20
            // is skipped and input at 10:00:31 is written.
            if (rec.LastActiveAt is { } last && lastInput - last < HeartbeatEvery) return;
            rec.LastActiveAt = lastInput;
            LockStateStore.Write(rec);
        }
    }

    bool WithinGrace(string routeId) =>
        _confirmedAt.TryGetValue(routeId, out var at) && DateTimeOffset.UtcNow - at < GraceWindow;

    static bool IsSessionActive(AuthState state) => state is AuthState.SignedIn or AuthState.Offline;

    Task<bool> ShowPromptAsync(string reason, bool screenLock)
    {
        var userId = Svc.Auth?.UserId;
        if (userId != null)
        {
            // This loads the stored counters first, so a lockout from a previous run applies to
            // this prompt.
            lock (_gate) StateFor(userId);
        }
        var kind = Method == ReauthMethod.WindowsSignIn ? ReauthPromptKind.WindowsSignIn
            : HasPassphrase ? ReauthPromptKind.Passphrase
            : !screenLock && CanSetPassphraseWithoutProof ? ReauthPromptKind.CreatePassphrase
            : ReauthPromptKind.NoPassphrase;
        return HostAsync(new ReauthPromptViewModel(this, reason, kind, screenLock));
    }

    async Task<bool> HostAsync(ReauthPromptViewModel vm)
    {
        // Ordinary prompts are refused while the lock screen is up.
        if (!vm.ScreenLock && IsLocked) return false;
        _open = vm;
        try
        {
            return await PromptHost.ShowAsync(vm, OwnerWindow);
        }
        finally
        {
            // _open is cleared only if no other prompt has replaced it meanwhile.
            if (ReferenceEquals(_open, vm)) _open = null;
        }
    }

    void HookAuth()
    {
        // This subscribes to the auth events only once, however often it is called.
        if (_authHooked || Svc.Auth == null) return;
        _authHooked = true;
        Svc.Auth.FreshSignIn += OnFreshSignIn;
        Svc.Auth.PropertyChanged += OnAuthChanged;
    }

    void OnFreshSignIn(string userId)
    {
        lock (_gate)
        {
            // A real sign-in resets the counters and writes a new unlocked record. Marking the
            // start as checked keeps the idle check from locking the new session.
            _freshSignIn = (userId, DateTimeOffset.UtcNow);
            _failures = 0;
            LockedOutUntil = null;
            _state = new LockStateStore.Record { UserId = userId, LastActiveAt = DateTimeOffset.UtcNow };
            _startChecked = true;
            LockStateStore.Write(_state);
        }
    }

    void OnAuthChanged(object? sender, PropertyChangedEventArgs e)
    {
        // _open is only read and set on the UI thread, so the cancellation is posted there.
        if (e.PropertyName != "State" || Svc.Auth!.State != AuthState.SignedOut) return;
        Dispatcher.UIThread.Post(() =>
        {
            if (_open is { ScreenLock: true } open) open.CancelForLock();
        }, DispatcherPriority.Background);
    }

    LockStateStore.Record StateFor(string userId)
    {
        if (_state != null && string.Equals(_state.UserId, userId, StringComparison.Ordinal)) return _state;
        var (status, rec) = LockStateStore.Read();
        if (status == LockStateStore.ReadStatus.Ok && string.Equals(rec.UserId, userId, StringComparison.Ordinal))
        {
            AdoptLocked(rec);
            return _state!;
        }
        _state = new LockStateStore.Record
        {
            UserId = userId,
            Locked = status == LockStateStore.ReadStatus.Unreadable && !_startChecked,
            Failures = _failures,
            LockedOutUntil = LockedOutUntil,
        };
        return _state;
    }

    /// <summary>Takes over a stored record, keeping the stricter of its counters and the ones in memory.</summary>
    void AdoptLocked(LockStateStore.Record rec)
    {
        var now = DateTimeOffset.UtcNow;
        var until = rec.LockedOutUntil;
        // A stored lockout end is capped at one LockoutDuration from now, so a far-future value on
        // disk cannot pause confirmation longer than that.
        if (until is { } u && u > now + LockoutDuration) until = now + LockoutDuration;
        // The stored count is clamped to 0..MaxAttempts-1 so it can never start a lockout by
        // itself, and the larger of the disk and memory counts wins. For example, stored 9 and
        // memory 2 give 4.
        _failures = Math.Max(_failures, Math.Clamp(rec.Failures, 0, MaxAttempts - 1));
        if (until is { } t && t > now && (LockedOutUntil is not { } current || t > current))
            LockedOutUntil = t;
        rec.Failures = _failures;
        rec.LockedOutUntil = LockedOutUntil;
        _state = rec;
    }

    void SaveCounters()
    {
        var userId = Svc.Auth?.UserId;
        if (userId == null) return;
        var rec = StateFor(userId);
        rec.Failures = _failures;
        rec.LockedOutUntil = LockedOutUntil;
        LockStateStore.Write(rec);
    }

    void MarkLockedOnDisk()
    {
        var userId = Svc.Auth?.UserId;
        if (userId == null) return;
        lock (_gate)
        {
            var rec = StateFor(userId);
            rec.Locked = true;
            rec.LockedAt = DateTimeOffset.UtcNow;
            rec.Failures = _failures;
            rec.LockedOutUntil = LockedOutUntil;
            LockStateStore.Write(rec);
        }
    }

    void MarkUnlockedOnDisk()
    {
        var userId = Svc.Auth?.UserId;
        if (userId == null) return;
        lock (_gate)
        {
            var rec = StateFor(userId);
            rec.Locked = false;
            rec.LockedAt = null;
            rec.LastActiveAt = DateTimeOffset.UtcNow;
            rec.Failures = _failures;
            rec.LockedOutUntil = LockedOutUntil;
            _startChecked = true;
            LockStateStore.Write(rec);
        }
    }

    static bool AutoLockApplies(out TimeSpan limit)
    {
        var settings = Svc.Settings;
        limit = settings != null && settings.AutoLockEnabled && settings.AutoLockMinutes > 0
            ? TimeSpan.FromMinutes(settings.AutoLockMinutes)
            : TimeSpan.Zero;
        // A disabled auto-lock or a limit of zero or fewer minutes means no auto-lock.
        return limit > TimeSpan.Zero;
    }

    AvaloniaWindow? _window;
    AutoLockMonitor? _autoLock;
    public Func<bool>? SuppressAutoLock { get; set; }
    ReauthPromptViewModel? _open;

    /// <summary>
    /// The stored record for the current user: lock, lockout counters and last activity. A record of another
    /// user is ignored.
    /// </summary>
    LockStateStore.Record? _state;
    bool _startChecked;
    bool _authHooked;
    (string UserId, DateTimeOffset At)? _freshSignIn;
    readonly object _gate = new();
}
