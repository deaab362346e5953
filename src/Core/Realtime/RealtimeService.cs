using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using ZalvoVo.Desktop.Core.Auth;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Core.Realtime;

/// <summary>
/// One shared realtime connection to Supabase, with <see cref="Subscription"/> tokens that pages
/// hold. A connection exists only while something is subscribed and is dropped a while after
/// the last subscriber goes away (<see cref="CloseIfStillIdleAsync"/>).
///
/// Threading:
///  * Everything mutable (the table map, the live socket reference, the tokens) is
///    guarded by <see cref="_gate"/>. Subscribe/Dispose, the supervisor task, the
///    receive/heartbeat tasks and the <c>NetworkChange</c> callbacks all meet there.
///  * Sends go through <see cref="_sendLock"/>: <c>ClientWebSocket.SendAsync</c> must
///    not be called concurrently.
///  * A topic counts as joined only once the server has answered its join.
/// </summary>
public sealed class RealtimeService
{
    // ----- tunables ------------------------------------------------------------

    /// <summary>
    /// Bursts of UPDATEs / tracking saves coalesce into one refresh per this
    /// window.
    /// </summary>
    internal static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Hard cap on how long a steady stream of events may keep a refresh
    /// deferred — a batch job updating rows back-to-back must not starve the UI.
    /// </summary>
    internal static readonly TimeSpan MaxDebounceWait = TimeSpan.FromMilliseconds(1500);

    /// <summary>Linger after the last subscriber goes before closing the socket.</summary>
    private static readonly TimeSpan IdleClose = TimeSpan.FromSeconds(20);

    /// <summary>Phoenix heartbeat cadence.</summary>
    private static readonly TimeSpan HeartbeatEvery = TimeSpan.FromSeconds(25);

    /// <summary>How long a connect attempt may take.</summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);

    /// <summary>Caps how long a single outbound frame may occupy the socket.</summary>
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Reconnect backoff ceiling.</summary>
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Hard cap on one inbound frame. A peer claiming a multi-gigabyte frame would otherwise
    /// grow the receive buffer without bound; oversized frames are skipped, not buffered.
    /// </summary>
    private const int MaxFrameBytes = 8 * 1024 * 1024;

    // ----- state ---------------------------------------------------------------

    /// <summary>Per-table state, present from first subscribe until the last leaves.</summary>
    private sealed class Topic(string table)
    {
        public string Table { get; } = table;
        public string Name { get; } = PhoenixMessage.TopicFor(table);
        public List<Subscription> Subs { get; } = [];

        /// <summary>
        /// Ref of the outstanding or acknowledged join, or null when this topic is not
        /// joined. Under <see cref="_gate"/>.
        /// </summary>
        public string JoinRef;

        /// <summary>True once the server has acknowledged the join.</summary>
        public bool Joined;

        /// <summary>
        /// The topic lost its channel while joined, so the next successful join
        /// bumps once to catch up on what was missed.
        /// </summary>
        public bool NeedsCatchUp;

        /// <summary>Failed-join/backoff streak for this topic; reset on a good join.</summary>
        public int JoinFailures;

        /// <summary>True while a debounce window is collecting events for this topic.</summary>
        public bool FlushScheduled;

        /// <summary>First event of the current window (brake for <see cref="MaxDebounceWait"/>).</summary>
        public DateTime FirstEventUtc;

        /// <summary>Most recent event of the current window.</summary>
        public DateTime LastEventUtc;
    }

    /// <summary>One page's stake in a topic. Dispose removes it.</summary>
    private sealed class Subscription(RealtimeService owner, string table, Action onChange) : IDisposable
    {
        public string Table { get; } = table;
        public Action OnChange { get; } = onChange;
        private int _disposed;

        public bool Disposed => Volatile.Read(ref _disposed) != 0;

        public void Dispose()
        {
            // Only the first Dispose reaches Unsubscribe, so repeated disposes cannot start extra
            // idle-close checks.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            owner.Unsubscribe(this);
        }
    }

    /// <summary>Returned for unusable subscribes (blank table): nothing to undo.</summary>
    private sealed class Nop : IDisposable
    {
        public static readonly Nop Instance = new();
        public void Dispose() { }
    }

    /// <summary>
    /// Single guard for the table map, the live socket and the tokens. Held only
    /// for dictionary work: never across an await or a socket operation, and
    /// never while touching UI.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>Topic state keyed by table (ordinal). Under <see cref="_gate"/>.</summary>
    private readonly Dictionary<string, Topic> _topics = new(StringComparer.Ordinal);

    /// <summary>Wakes the supervisor (first subscribe, token change). Bounded at 4.</summary>
    private readonly SemaphoreSlim _wake = new(0);

    /// <summary>Serializes socket writes: <c>SendAsync</c> must not run concurrently.</summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    /// <summary>Phoenix message-ref counter, only for correlation.</summary>
    private long _refCounter;

    /// <summary>Ref of the outstanding heartbeat, or null. Volatile: read by the loop.</summary>
    private volatile string _pendingHeartbeat;

    /// <summary>Completed by a network-change notification to shortcut reconnect backoff.</summary>
    private TaskCompletionSource _retryNow = new(TaskCreationOptions.RunContinuationsAsynchronously);

    // ----- infrastructure ------------------------------------------------------

    /// <summary>
    /// Injected source of the connection's access token; null means the token
    /// comes from the session of Svc.Api.
    /// </summary>
    private readonly Func<string> _tokenSource;

    /// <summary>1 once the supervisor task has been launched (one per process).</summary>
    private int _started;

    /// <summary>1 once we are subscribed to the session's SessionChanged event.</summary>
    private int _sessionHooked;

    /// <summary>User id of the session the last seen token belonged to.</summary>
    private string _userId;

    /// <summary>Last access token seen on a session snapshot.</summary>
    private string _lastToken;

    /// <summary>The live socket, or null while disconnected.</summary>
    private ClientWebSocket _ws;

    /// <summary>Cancels the current connection; null outside one. Replaced by the supervisor.</summary>
    private CancellationTokenSource _connCts;

    public RealtimeService() { }

    /// <summary>
    /// Test seam: hands the state machine a fixed token without a session or Svc.Api.
    /// </summary>
    internal RealtimeService(Func<string> tokenSource) => _tokenSource = tokenSource;

    // ----- API -----------------------------------------------------------------

    /// <summary>True while the socket is connected.</summary>
    public bool IsConnected { get; private set; }

    /// <summary>Live link state for the shell's connected/disconnected indicator.</summary>
    public event Action<bool> ConnectionChanged;

    /// <summary>Tables with at least one live subscription.</summary>
    public IReadOnlyList<string> Tables
    {
        // Returns a copy so callers can iterate without the gate.
        get { lock (_gate) return _topics.Keys.ToArray(); }
    }

    /// <summary>Tables whose join the server has acknowledged.</summary>
    public IReadOnlyList<string> JoinedTables
    {
        get { lock (_gate) return _topics.Values.Where(t => t.Joined).Select(t => t.Table).ToArray(); }
    }

    /// <summary>
    /// Subscribes to changes of a public.* table. Returns a token whose Dispose
    /// unsubscribes — the page holds it for exactly as long as any of its live
    /// bindings is active.
    /// </summary>
    /// <param name="onChange">
    /// Invoked on the UI thread, at most once per <see cref="Debounce"/> window
    /// per table, only while this subscription is live.
    /// </param>
    public IDisposable Subscribe(string table, Action onChange)
    {
        try
        {
            // A blank table or a null callback gets the shared no-op token, which can be disposed
            // any number of times.
            if (string.IsNullOrWhiteSpace(table) || onChange == null) return Nop.Instance;

            // Trimmed so padded names share a topic. Keys are ordinal, so names that differ only
            // in case stay separate topics.
            table = table.Trim();
            var sub = new Subscription(this, table, onChange);
            Topic created = null;

            lock (_gate)
            {
                if (!_topics.TryGetValue(table, out var topic))
                {
                    topic = new Topic(table);
                    _topics[table] = topic;
                    created = topic;   // needs a join once connected
                }
                topic.Subs.Add(sub);
            }

            EnsureStarted();
            // If no socket is open yet, this returns without sending, and the join pass after
            // connecting covers the topic.
            if (created != null) _ = JoinAsync(created);
            // Wakes the supervisor if it is parked for lack of subscribers.
            Kick();

            return sub;
        }
        catch (Exception e)
        {
            Log.Error("realtime: subscribe " + table + " failed", e);
            return Nop.Instance;
        }
    }

    /// <summary>Removes a subscription; tears the topic down at zero subscribers.</summary>
    private void Unsubscribe(Subscription sub)
    {
        try
        {
            Topic toLeave = null;
            bool lastTopic;

            lock (_gate)
            {
                if (_topics.TryGetValue(sub.Table, out var topic) &&
                    topic.Subs.Remove(sub) && topic.Subs.Count == 0)
                {
                    _topics.Remove(sub.Table);
                    // Only a topic whose join was sent has anything on the server to leave.
                    if (topic.JoinRef != null) toLeave = topic;
                }
                lastTopic = _topics.Count == 0;
            }

            // Tell the server we left so it does not stream a dead channel.
            if (toLeave != null) _ = LeaveAsync(toLeave);

            // Each time the map empties, a separate delayed check starts. A subscribe within
            // IdleClose keeps the socket.
            if (lastTopic) _ = CloseIfStillIdleAsync();
        }
        catch (Exception e)
        {
            Log.Error("realtime: unsubscribe failed", e);
        }
    }

    /// <summary>
    /// One more row-change notice for a table. The first change of a quiet
    /// period opens the topic's pending refresh; changes inside it only extend it
    /// — until <see cref="MaxDebounceWait"/> since the window opened, which
    /// caps how long a continuous stream may defer the refresh.
    /// </summary>
    private void Bump(Topic t)
    {
        var now = DateTime.UtcNow;

        lock (_gate)
        {
            t.LastEventUtc = now;
            // Later events in an open window only move LastEventUtc, so exactly one
            // FlushLaterAsync runs per window.
            if (t.FlushScheduled) return;

            t.FlushScheduled = true;
            t.FirstEventUtc = now;
        }

        _ = FlushLaterAsync(t);
    }

    /// <summary>
    /// Waits out quiet <see cref="Debounce"/>s — re-checking whether newer
    /// events arrived in the meantime, and flushing anyway once
    /// <see cref="MaxDebounceWait"/> has passed since the window opened —
    /// then takes the window's target snapshot (closing it under the gate so
    /// changes during delivery open a fresh window) and posts the callbacks
    /// for the UI thread. Each callback re-checks whether its subscription
    /// was disposed in the meantime.
    /// </summary>
    private async Task FlushLaterAsync(Topic t)
    {
        try
        {
            Subscription[] targets;

            while (true)
            {
                await Task.Delay(Debounce).ConfigureAwait(false);

                DateTime now = DateTime.UtcNow;
                lock (_gate)
                {
                    // Example: a single event at 0 ms flushes at the 300 ms check. Events every
                    // 200 ms keep this true at 300, 600, 900 and 1200 ms, and at the 1500 ms check
                    // the brake fires regardless.
                    if (now - t.LastEventUtc < Debounce && now - t.FirstEventUtc < MaxDebounceWait)
                        continue;   // still collecting (or brake not reached): wait again

                    // Reset in the same lock as the snapshot, so an event landing right after this
                    // opens a new window instead of being folded into one already delivered.
                    t.FlushScheduled = false;   // close the window: later changes open a new one
                    targets = t.Subs.ToArray();
                    break;
                }
            }

            if (targets.Length == 0) return;

            Dispatcher.UIThread.Post(() =>
            {
                foreach (var s in targets)
                {
                    // Subscriptions disposed between the snapshot and this post are skipped. Each
                    // callback is isolated, so one throwing does not starve the rest.
                    if (s.Disposed) continue;
                    try { s.OnChange(); }
                    catch (Exception e) { Log.Error("realtime: " + t.Table + " callback threw", e); }
                }
            });
        }
        catch (Exception e)
        {
            Log.Error("realtime: flush failed", e);
        }
    }

    /// <summary>Sets the link state and tells the UI — change events only, never per heartbeat.</summary>
    private void SetConnected(bool connected)
    {
        if (IsConnected == connected) return;
        IsConnected = connected;

        try
        {
            Dispatcher.UIThread.Post(() =>
            {
                try { ConnectionChanged?.Invoke(connected); }
                catch (Exception e) { Log.Error("realtime: ConnectionChanged handler threw", e); }
            });
        }
        catch { /* no dispatcher yet: IsConnected still records the state */ }
    }

    // ----- lifecycle -----------------------------------------------------------

    /// <summary>
    /// Hooks the session and, on the first call only, registers for network-change
    /// notifications and launches the supervisor.
    /// </summary>
    private void EnsureStarted()
    {
        // Later calls only retry HookSession, because Svc.Api may have been null on the first
        // call.
        if (Interlocked.Exchange(ref _started, 1) == 1)
        {
            // Already started: the session may not have existed on the first call.
            HookSession();
            return;
        }

        HookSession();

        // Network changes shortcut the backoff sleep.
        try
        {
            // The handlers are never removed; _started keeps them to one registration per process.
            NetworkChange.NetworkAvailabilityChanged += (_, e) => { if (e.IsAvailable) RetryNow(); };
            NetworkChange.NetworkAddressChanged     += (_, __) => RetryNow();
        }
        catch (Exception e)
        {
            Log.Warn("realtime: no network-change notifications (" + e.GetType().Name + ")");
        }

        // Task.Run keeps the supervisor's synchronous start off the subscribing thread.
        _ = Task.Run(RunAsync);
    }

    /// <summary>
    /// Subscribe to session changes so a refreshed token reaches the live
    /// connection (and a logout drops it). Idempotent; a no-op for an injected token
    /// or while Svc.Api is still null.
    /// </summary>
    private void HookSession()
    {
        if (_tokenSource != null) return;                       // injected token → no session
        var api = Svc.Api;
        if (api == null) return;
        // Checked after the null checks, so an early call without Svc.Api does not use up the
        // one-time hook.
        if (Interlocked.Exchange(ref _sessionHooked, 1) == 1) return;

        _userId = api.Session?.User?.Id;
        _lastToken = api.Session?.AccessToken;
        api.SessionChanged += OnSessionChanged;
    }

    /// <summary>
    /// Reacts to a session change: logout drops the socket, a new user reconnects
    /// with the new token, and a plain token refresh is pushed to the channels.
    /// Runs on whatever thread fires SessionChanged — it only flips state and
    /// signals, never blocks.
    /// </summary>
    private void OnSessionChanged()
    {
        try
        {
            var session = Svc.Api?.Session;
            var token = session?.AccessToken;
            var newUid = session?.User?.Id;
            var oldUid = _userId;
            _userId = newUid;

            if (string.IsNullOrEmpty(token))
            {
                _lastToken = null;
                // With no token, ShouldConnect is false, so the supervisor parks instead of
                // reconnecting.
                CancelConnection();                 // logged out → drop the socket
                return;
            }
            // Requires both ids. Going from no known user to a user takes the token-push path
            // below, not a reconnect.
            if (oldUid != null && newUid != null && newUid != oldUid)
            {
                // different user → fresh connection with the new token
                _lastToken = token;
                // The supervisor sees the connection end, resets attempt to 0 and reconnects after
                // about 1 to 1.2 s.
                CancelConnection();
                Kick();
                return;
            }
            if (token != _lastToken)
            {
                _lastToken = token;
                _ = PushTokenAsync(token);          // access_token per channel
            }
            Kick();                                 // re-check whether the loop should connect
        }
        catch (Exception e)
        {
            Log.Error("realtime: session change handling failed", e);
        }
    }

    /// <summary>
    /// The socket outlives its last page by <see cref="IdleClose"/>: opening a
    /// different page inside that window reuses the connection instead of
    /// churning it.
    /// </summary>
    private async Task CloseIfStillIdleAsync()
    {
        try
        {
            await Task.Delay(IdleClose).ConfigureAwait(false);

            bool idle;
            lock (_gate) { idle = _topics.Count == 0; }

            if (idle) CancelConnection();   // supervisor + receive/heartbeat loops unwind
        }
        catch { /* nothing to close */ }
    }

    // ----- URL -----------------------------------------------------------------

    /// <summary>
    /// The Phoenix WebSocket URI for a project: https://ref.supabase.co →
    /// wss://ref.supabase.co/realtime/v1/websocket?apikey=..&amp;vsn=1.0.0. No
    /// bearer parameter — the access token travels as a channel payload.
    /// </summary>
    internal static Uri SocketUri(string url = null, string anonKey = null)
    {
        var http = new Uri(url ?? Config.BackendConfig.Url);
        // Plain http maps to ws; every other scheme maps to wss.
        var scheme = http.Scheme == "http" ? "ws" : "wss";

        return new Uri(
            $"{scheme}://{http.Authority}/realtime/v1/websocket" +
            $"?apikey={Uri.EscapeDataString(anonKey ?? Config.BackendConfig.AnonKey)}&vsn=1.0.0");
    }

    // ----- plumbing ------------------------------------------------------------

    /// <summary>Next Phoenix message ref (decimal text).</summary>
    private string NextRef() => Interlocked.Increment(ref _refCounter).ToString(CultureInfo.InvariantCulture);

    /// <summary>Releases one wakeup (at most 4 pending, so a burst of subscribes does not over-release).</summary>
    private void Kick()
    {
        try { if (_wake.CurrentCount < 4) _wake.Release(); }
        catch { /* disposed at shutdown */ }
    }

    /// <summary>Skips the current backoff sleep and retries now (network came back).</summary>
    private void RetryNow()
    {
        // Swap in a fresh one BEFORE completing the old one: the supervisor
        // rereads the field for each backoff sleep.
        Interlocked.Exchange(ref _retryNow, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult();
        Kick();
    }

    /// <summary>Cancels the current connection (logout / idle / user change / send failure).</summary>
    private void CancelConnection()
    {
        try { _connCts?.Cancel(); }
        catch (ObjectDisposedException) { /* replaced between read and use */ }
        catch (Exception e) { Log.Warn("realtime: cancel failed (" + e.GetType().Name + ")"); }
    }

    /// <summary>
    /// Current access token, respecting <see cref="PageViewModel.DesignMode"/>
    /// (no connection in the design tools).
    /// </summary>
    private string CurrentToken()
    {
        // In design mode this returns null, so ShouldConnect is false and no connection is made.
        if (PageViewModel.DesignMode) return null;

        var token = _tokenSource != null ? _tokenSource() : Svc.Api?.Session?.AccessToken;
        // Empty is folded into null, so callers test only for null.
        return string.IsNullOrEmpty(token) ? null : token;
    }

    /// <summary>
    /// Whether a connection should exist right now: a usable token and at least
    /// one table subscribed. Takes <see cref="_gate"/> — never call while holding it.
    /// </summary>
    private bool ShouldConnect()
    {
        // The token is read outside the gate; only the map count needs it.
        if (CurrentToken() == null) return false;

        lock (_gate) return _topics.Count > 0;
    }

    // ----- supervisor & connection lifecycle ------------------------------------

    /// <summary>
    /// The connection state machine (one instance per process): waits until
    /// connecting makes sense (subscriber + token), runs one connection to
    /// failure or idle, and retries with jittered backoff. The backoff
    /// resets whenever a connection was actually established.
    /// </summary>
    private async Task RunAsync()
    {
        var attempt = 0;

        while (true)
        {
            try
            {
                // Retried every pass so a session that appears later still gets hooked.
                HookSession();

                // Park until there is something to connect for — a subscriber
                // and a token. Kick() wakes us for both edges.
                if (!ShouldConnect())
                {
                    await _wake.WaitAsync().ConfigureAwait(false);
                    while (_wake.CurrentCount > 0) _wake.Wait(0);  // coalesce the wakeups that caused this
                    continue;
                }

                // Resetting before the wait below means a connection that was up is retried after
                // Backoff(0), about 1 s.
                if (await ConnectOnceAsync().ConfigureAwait(false)) attempt = 0;

                // With no subscriber or no token, the loop skips backoff and parks on _wake.
                if (!ShouldConnect()) continue;                // subscribers gone: park again
                TimeSpan wait = Backoff(attempt++);
                Log.Info($"realtime: reconnecting in {wait.TotalSeconds:0.#}s");

                // Read once before waiting, so IsCompleted below tests the same instance that
                // could have ended the wait. RetryNow replaces the field before completing, so
                // later signals go to a new instance.
                var retryNow = Volatile.Read(ref _retryNow).Task;
                await Task.WhenAny(Task.Delay(wait), retryNow).ConfigureAwait(false);
                if (retryNow.IsCompleted) attempt = 0;         // network came back: no backoff tax
            }
            catch (Exception e)
            {
                Log.Error("realtime: connection loop", e);
                // The pause keeps an unexpected failure from spinning the loop.
                try { await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
                catch { }
            }
        }
    }

    /// <summary>Jittered exponential delay for the given attempt: 1 s…30 s cap, ±20 %.</summary>
    internal static TimeSpan Backoff(int attempt)
    {
        // The exponent is capped at 10 before Pow. With MaxBackoff at 30 s, attempts 0 to 4 give
        // 1, 2, 4, 8 and 16 s, and attempt 5 onward gives 30 s. Jitter is applied after that cap,
        // so 30 s becomes 24 to 36 s.
        var seconds = Math.Min(MaxBackoff.TotalSeconds, Math.Pow(2, Math.Min(attempt, 10)));
        var jitter = 0.8 + Random.Shared.NextDouble() * 0.4;    // ±20 %

        // Floors attempt 0's lower jitter (0.8 s) at 1 s.
        return TimeSpan.FromSeconds(Math.Max(1, seconds * jitter));
    }

    /// <summary>
    /// One connection attempt: connect, join every subscribed topic, pump
    /// frames until something stops us. Returns whether the connection was ever
    /// actually established — the supervisor resets backoff only in that case.
    /// </summary>
    private async Task<bool> ConnectOnceAsync()
    {
        using var gen = new CancellationTokenSource();
        using var ws = new ClientWebSocket();

        // Published before ConnectAsync, so a logout or idle close can cancel an attempt still
        // connecting.
        _connCts = gen;
        var established = false;

        try
        {
            // The client sends its own keep-alive frames every 20 s, independent of the 25 s
            // Phoenix heartbeat.
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);  // WebSocket keep-alive, on top of Phoenix heartbeats

            using (var connect = CancellationTokenSource.CreateLinkedTokenSource(gen.Token))
            {
                connect.CancelAfter(ConnectTimeout);
                await ws.ConnectAsync(SocketUri(), connect.Token).ConfigureAwait(false);
            }

            // Set as soon as the handshake succeeds. Even if every join later fails, the
            // supervisor resets its backoff.
            established = true;
            // A heartbeat ref left over from the previous connection would make the first tick of
            // this one report a dead link.
            _pendingHeartbeat = null;
            // Must happen before the join pass: JoinAsync and SendAsync return early while _ws is
            // null.
            _ws = ws;                   // publish for SendAsync

            SetConnected(true);
            Log.Info("realtime: connected");

            // (Re)join every subscribed table.
            Topic[] toJoin;
            // Snapshot under the gate, then join outside it, because the gate is never held across
            // an await.
            lock (_gate) toJoin = _topics.Values.ToArray();
            // The finally of the previous connection cleared every JoinRef, so each topic is
            // joined once here. A topic also being joined from Subscribe is skipped by the JoinRef
            // check.
            foreach (var t in toJoin) await JoinAsync(t).ConfigureAwait(false);

            var receive = ReceiveLoopAsync(ws, gen.Token);
            var heartbeat = HeartbeatLoopAsync(gen.Token);

            // Either loop ending means the connection is gone.
            await Task.WhenAny(receive, heartbeat).ConfigureAwait(false);
            // Both loops swallow their own exceptions and cancellation, so the WhenAll below
            // completes without throwing.
            gen.Cancel();                        // unwind the survivor
            await Task.WhenAll(receive, heartbeat).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { /* logout, idle close, user change, or connect timeout */ }
        catch (Exception e)
        {
            Log.Warn($"realtime: {(established ? "connection lost" : "could not connect")} ({e.GetType().Name}: {e.Message})");
        }
        finally
        {
            _ws = null;
            _connCts = null;

            lock (_gate)
            {
                // No topic is joined anymore.
                foreach (var t in _topics.Values)
                {
                    // Only topics that were joined are flagged, so the very first join of a table
                    // does not trigger a refresh.
                    if (t.Joined) t.NeedsCatchUp = true;   // catch up after reconnect
                    t.Joined = false;
                    t.JoinRef = null;
                }
            }

            // Failed attempts never reached SetConnected(true), so the indicator is not flipped
            // for them.
            if (established)
            {
                SetConnected(false);
                // Runs after _ws was cleared, so no new send can start on the socket being closed.
                await CloseQuietlyAsync(ws).ConfigureAwait(false);
                Log.Info("realtime: disconnected");
            }
        }

        return established;
    }

    /// <summary>Closes the outbound half if the socket is still open, bounded; aborts on failure.</summary>
    private static async Task CloseQuietlyAsync(ClientWebSocket ws)
    {
        try
        {
            if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                // Only sends our close frame; it does not wait for the server's reply, and the 2 s
                // token bounds it.
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", cts.Token).ConfigureAwait(false);
            }
        }
        catch { ws.Abort(); }   // graceful close failed: hard-drop the connection
    }

    /// <summary>
    /// Reassembles complete text frames and handles each decodable Phoenix
    /// message. Graceful remote Close (and a socket that can no longer receive)
    /// just end the task — the supervisor retries. Frames larger than
    /// <see cref="MaxFrameBytes"/> are skipped rather than buffered.
    /// </summary>
    private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var frame = new MemoryStream();

        try
        {
            while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                // Reuses the stream's capacity across messages instead of reallocating.
                frame.SetLength(0);
                bool tooBig = false;

                WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        Log.Info($"realtime: server closed ({r.CloseStatus})");
                        return;
                    }
                    // Once past the cap (8 * 1024 * 1024 bytes), later chunks are still read but
                    // not stored. The loop drains to EndOfMessage, so the next read starts on a
                    // message boundary.
                    if (frame.Length + r.Count > MaxFrameBytes) tooBig = true;
                    else frame.Write(buffer, 0, r.Count);
                }
                while (!r.EndOfMessage);

                // Uses the type of the last fragment; binary messages are drained but dropped.
                if (r.MessageType != WebSocketMessageType.Text) continue;   // ignore stray binary
                if (tooBig) { Log.Warn("realtime: oversized frame skipped"); continue; }

                // GetBuffer avoids a copy, but its capacity can exceed the written length, so the
                // span is cut to Length.
                var message = PhoenixMessage.Parse(frame.GetBuffer().AsSpan(0, (int)frame.Length));
                if (message != null) Handle(message);
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException e)
        {
            Log.Warn($"realtime: receive ended ({e.WebSocketErrorCode})");
        }
        catch (Exception e)
        {
            Log.Error("realtime: receive loop", e);
        }
    }

    /// <summary>
    /// Phoenix keep-alive: one <c>phoenix</c> heartbeat per cadence. If the
    /// previous one is still unanswered at the next tick the connection is
    /// dead — return and let the supervisor rebuild it. Also the token-refresh
    /// checkpoint (<see cref="KeepTokenFreshAsync"/>).
    /// </summary>
    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(HeartbeatEvery, ct).ConfigureAwait(false);

                // Example: the heartbeat sent at 25 s must be answered before the 50 s tick, so a
                // silent link is detected 25 to 50 s after it goes quiet.
                if (_pendingHeartbeat != null)
                {
                    Log.Warn("realtime: heartbeat not answered — reconnecting");
                    return;
                }

                var r = NextRef();
                // Set before sending, so a fast reply handled by the receive loop finds the
                // matching ref.
                _pendingHeartbeat = r;
                if (!await SendAsync(PhoenixMessage.Heartbeat(r)).ConfigureAwait(false)) return;

                // A cancellation thrown from here ends the loop through the catch below.
                await KeepTokenFreshAsync(ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            Log.Error("realtime: heartbeat loop", e);
        }
    }

    /// <summary>
    /// Refreshes the session when its access token expires within 90 seconds — called
    /// from the heartbeat loop, so a socket that has been open for a long time keeps a
    /// valid token. Best effort: a failed refresh is logged and retried on the next tick.
    /// </summary>
    private async Task KeepTokenFreshAsync(CancellationToken ct)
    {
        if (_tokenSource != null) return;                       // injected token → nothing to refresh

        try
        {
            var api = Svc.Api;
            var session = api?.Session;
            if (session != null && session.ExpiresWithin(TimeSpan.FromSeconds(90)))
                await api.RefreshAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { Log.Warn("realtime: token refresh attempt failed (" + e.GetType().Name + ")"); }
    }

    /// <summary>
    /// Dispatches one inbound Phoenix message: heartbeat and join replies,
    /// row changes, channel system notices, and channel close/error frames.
    /// </summary>
    private void Handle(PhoenixMessage m)
    {
        try
        {
            switch (m.Event)
            {
                case "phx_reply" when m.Topic == "phoenix":
                    // Only the reply to the outstanding heartbeat clears it; replies with other
                    // refs leave it pending.
                    if (m.Ref != null && m.Ref == _pendingHeartbeat) _pendingHeartbeat = null;
                    break;

                case "phx_reply":
                    OnReply(m);
                    break;

                case "postgres_changes":
                    // Changes for a topic no longer in the map are dropped.
                    if (FindTopic(m.Topic) is { } t) Bump(t);
                    break;

                case "system":
                    if (m.Status == "error")
                    {
                        Log.Warn("realtime: " + m.Topic + " system error: " + m.Reason);
                        if (m.Reason.Contains("expired", StringComparison.OrdinalIgnoreCase)) _ = RefreshAndPushAsync();
                    }
                    break;

                case "phx_close":
                case "phx_error":
                    OnChannelClosed(m);
                    break;
            }
        }
        catch (Exception e)
        {
            Log.Error("realtime: could not handle " + m.Event, e);
        }
    }

    private Topic FindTopic(string name)
    {
        lock (_gate)
            foreach (var t in _topics.Values)
                if (t.Name == name) return t;
        return null;
    }

    /// <summary>
    /// Join reply. OK → joined; catch up once if needed. A join the server
    /// refuses is retried with backoff while the topic stays subscribed.
    /// </summary>
    private void OnReply(PhoenixMessage m)
    {
        var topic = FindTopic(m.Topic);
        if (topic == null) return;

        bool ok;
        bool catchUp = false;
        int failures;

        lock (_gate)
        {
            // Replies to access-token pushes and leaves carry refs never stored as JoinRef, so
            // they also stop here.
            if (m.Ref == null || m.Ref != topic.JoinRef) return;   // stale reply for an older join

            ok = m.Status == "ok";
            if (ok)
            {
                topic.Joined = true;
                topic.JoinFailures = 0;
                catchUp = topic.NeedsCatchUp;
                topic.NeedsCatchUp = false;
            }
            else
            {
                topic.Joined = false;
                topic.JoinRef = null;
                topic.JoinFailures++;
            }
            failures = topic.JoinFailures;
        }

        if (ok)
        {
            // Called after the gate is released; Bump takes the gate itself.
            if (catchUp) Bump(topic);   // repair what was missed while not joined
            return;
        }

        Log.Warn("realtime: join " + topic.Table + " refused: " + m.Reason);
        // failures is at least 1 here, so the first retry waits about 2 s and later ones double up
        // to the cap.
        _ = RejoinLaterAsync(topic, Backoff(failures));
    }

    /// <summary>"phx_error" (channel crashed) and "phx_close" (left it) both mean the channel is gone.</summary>
    private void OnChannelClosed(PhoenixMessage m)
    {
        var topic = FindTopic(m.Topic);
        if (topic == null) return;

        lock (_gate)
        {
            // A close for an older join must not clear a fresh join's ref.
            if (m.Ref != null && topic.JoinRef != null && m.Ref != topic.JoinRef) return;

            if (topic.Joined) topic.NeedsCatchUp = true;
            topic.Joined = false;
            topic.JoinRef = null;
            topic.JoinFailures++;
        }

        Log.Info($"realtime: {topic.Table} channel {m.Event} — re-joining");
        _ = RejoinLaterAsync(topic, Backoff(topic.JoinFailures));
    }

    /// <summary>Waits, then re-joins if the topic is still subscribed and still unjoined.</summary>
    private async Task RejoinLaterAsync(Topic t, TimeSpan delay)
    {
        try
        {
            await Task.Delay(delay).ConfigureAwait(false);

            lock (_gate)
            {
                // Still the same registered topic object and still needing a join?
                if (!_topics.TryGetValue(t.Table, out var current) || current != t || t.JoinRef != null) return;
            }

            await JoinAsync(t).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Log.Error("realtime: rejoin failed", e);
        }
    }

    /// <summary>
    /// Sends one <c>phx_join</c> (initial join after a connect, or an immediate
    /// join for a table subscribed while connected). Skips — and leaves JoinRef
    /// clear — without a token or an open socket.
    /// </summary>
    private async Task JoinAsync(Topic t)
    {
        try
        {
            var token = CurrentToken();
            // Without a socket the JoinRef stays null, so the join pass after the next connect
            // picks this topic up.
            if (token == null || _ws == null) return;

            string r;
            lock (_gate)
            {
                // A table unsubscribed and subscribed again gets a new Topic object. The identity
                // check keeps the old object from sending a join for it.
                if (!_topics.TryGetValue(t.Table, out var current) || current != t) return; // left while we waited
                if (t.JoinRef != null) return;       // a join is already outstanding
                r = NextRef();
                t.JoinRef = r;
            }

            if (!await SendAsync(PhoenixMessage.Join(t.Table, token, r)).ConfigureAwait(false))
                lock (_gate) { if (t.JoinRef == r) t.JoinRef = null; }   // socket died between the checks and the send
        }
        catch (Exception e)
        {
            Log.Error("realtime: join " + t.Table, e);
        }
    }

    /// <summary>Sends <c>phx_leave</c> for a topic that lost its last subscriber.</summary>
    private async Task LeaveAsync(Topic t)
    {
        // The topic is already out of the map. If the socket is down, SendAsync just returns
        // false.
        try { await SendAsync(PhoenixMessage.Leave(t.Table, NextRef())).ConfigureAwait(false); }
        catch (Exception e) { Log.Warn($"realtime: leave {t.Table} failed ({e.GetType().Name})"); }
    }

    /// <summary>
    /// Sends the fresh access token to every topic with a join outstanding or
    /// acknowledged.
    /// </summary>
    private async Task PushTokenAsync(string token)
    {
        try
        {
            Topic[] joined;
            // Topics whose join is still outstanding are included, so a reply racing the refresh
            // does not miss the new token.
            lock (_gate) joined = _topics.Values.Where(t => t.JoinRef != null).ToArray();

            foreach (var t in joined)
                await SendAsync(PhoenixMessage.AccessToken(t.Table, token, NextRef())).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Log.Warn("realtime: token push failed (" + e.GetType().Name + ")");
        }
    }

    /// <summary>
    /// Refreshes the session's token after the server rejected ours, then
    /// pushes the current one to the joined channels.
    /// </summary>
    private async Task RefreshAndPushAsync()
    {
        try
        {
            var api = Svc.Api;
            if (api == null || _tokenSource != null) return;   // injected token cannot refresh

            await api.RefreshAsync().ConfigureAwait(false);
            var token = CurrentToken();
            if (token != null) await PushTokenAsync(token).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Log.Warn("realtime: refresh after expiry failed (" + e.GetType().Name + ")");
        }
    }

    /// <summary>
    /// The only place the socket is written to. Encodes to bytes BEFORE taking
    /// the send lock, bounds the whole attempt by <see cref="SendTimeout"/>, and
    /// treats any failure as connection death (<see cref="CancelConnection"/>) —
    /// a half-written frame makes the stream unusable anyway.
    /// </summary>
    private async Task<bool> SendAsync(string json)
    {
        // Snapshot once, since the supervisor may clear the field at any moment.
        var ws = _ws;
        if (ws == null || ws.State != WebSocketState.Open) return false;

        // Encoded before the lock so the lock is held only for the write itself.
        var bytes = System.Text.Encoding.UTF8.GetBytes(json);

        // One timeout covers both the wait for the lock and the send. A timeout while waiting
        // throws before the inner try, so Release only ever runs after a successful WaitAsync.
        using var cts = new CancellationTokenSource(SendTimeout);
        try
        {
            await _sendLock.WaitAsync(cts.Token).ConfigureAwait(false);
            try
            {
                // Re-checked after the lock wait, since the socket may have closed meanwhile.
                if (ws.State != WebSocketState.Open) return false;
                await ws.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, cts.Token).ConfigureAwait(false);
                return true;
            }
            finally { _sendLock.Release(); }
        }
        catch (Exception e)
        {
            Log.Warn("realtime: send failed (" + e.GetType().Name + ") — dropping the socket");
            // Also reached on a lock-wait timeout. The current connection is torn down either way.
            CancelConnection();   // unblocks the receive loop; the supervisor rebuilds
            return false;
        }
    }
}
