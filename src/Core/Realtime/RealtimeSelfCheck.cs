using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;

namespace ZalvoVo.Desktop.Core.Realtime;

/// <summary>Pre-release self-test of realtime: connects to Supabase's Phoenix
/// Channels, joins a channel (default <c>system_settings</c>), waits for the
/// subscription confirmation (<c>phx_reply</c> ok = join accepted,
/// <c>system</c> = the Realtime reply) and returns the result, which on failure
/// carries the reason. Writes nothing, does not touch the UI, stops on a hard
/// timeout (default 20 s) and returns a typed result. Checks only the
/// connection; does not diagnose the network.</summary>
public static class RealtimeSelfCheck
{
    private static string AnonKey => Config.BackendConfig.AnonKey;

    /// <summary>Runs the self-test. It finishes on its own (ok: join confirmed
    /// and no system error; failure: carries the reason) or aborts on the hard
    /// timeout. With no token given, it uses the client's public anon key.</summary>
    public static async Task<Result> RunAsync(
        string table = "system_settings",
        string? accessToken = null, TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        // Elapsed also covers the leave and close steps, not just the join.
        Stopwatch sw = Stopwatch.StartNew();
        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout ?? TimeSpan.FromSeconds(20));
        bool connected = false, hbOk = false;
        string? joinStatus = null, joinReason = null, sysStatus = null, sysMessage = null;
        using ClientWebSocket ws = new();
        try
        {
            await ws.ConnectAsync(
                    RealtimeService.SocketUri(),
                    cts.Token).ConfigureAwait(false);
            connected = true;
            // Joins the requested channel, with the access_token in the join payload.
            await Send(ws, PhoenixMessage.Join(table,
                accessToken ?? AnonKey,
                joinRef: "1"), cts.Token).ConfigureAwait(false);
            // The buffer is reused for every receive. Messages larger than 16 KB are still read
            // whole, because ReceiveOne joins the frames.
            byte[] buffer = new byte[16 * 1024];
            bool sentHeartbeat = false;
            DateTime? joinedAt = null;
            // After the join, waits up to 5 s for the system reply; then
            // sends the heartbeat once and stops when it is answered.
            // Each receive gets 6 s; the loop's ceiling is the global timeout.
            while (!cts.IsCancellationRequested)
            {
                // Once the join is confirmed and either the system reply has arrived or 5 s have
                // passed, the heartbeat is sent exactly once. If it was sent but not yet answered,
                // this block falls through to another receive. If it was answered, the loop ends.
                if (joinedAt is DateTime j && (sysStatus is not null
                    || DateTime.UtcNow - j > TimeSpan.FromSeconds(5)))
                {
                    if (hbOk || !sentHeartbeat)
                    {
                        if (sentHeartbeat) break;   // heartbeat answered
                        await Send(ws,
                                PhoenixMessage.Heartbeat("2"), cts.Token)
                            .ConfigureAwait(false);
                        sentHeartbeat = true;
                        continue;
                    }
                }
                using CancellationTokenSource recvCts =
                    CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
                // This token is linked to the global one, so the overall timeout still cuts a
                // pending receive short.
                recvCts.CancelAfter(TimeSpan.FromSeconds(6));
                PhoenixMessage? msg = await ReceiveOne(
                        ws, buffer, recvCts.Token)
                    .ConfigureAwait(false);
                // Receive timeouts and Close frames both arrive as null, not as exceptions. A join
                // that is never answered therefore ends with JoinStatus null and no reason.
                if (msg is null)
                {
                    // No message in the window: not joined or socket closed →
                    // stop; otherwise send the heartbeat once; already sent → stop.
                    if (joinedAt is null || ws.State != WebSocketState.Open)
                        break;
                    if (!sentHeartbeat)
                    {
                        await Send(ws,
                                PhoenixMessage.Heartbeat("2"), cts.Token)
                            .ConfigureAwait(false);
                        sentHeartbeat = true;
                        continue;
                    }
                    break;
                }
                // Replies are matched by the refs sent here: "1" for the join and "2" for the
                // heartbeat. Changing a ref in a Send call requires the same change here.
                if (msg.Event == "phx_reply" && msg.Ref == "1")
                {
                    joinStatus = msg.Status;
                    joinReason = msg.Status == "ok" ? null : msg.Reason;
                    joinedAt = DateTime.UtcNow;
                    // A refused join ends the loop.
                    if (msg.Status != "ok") break;
                }
                else if (msg.Event == "phx_reply" && msg.Topic == "phoenix" && msg.Ref == "2")
                    hbOk = true;
                else if (msg.Event == "system")
                {
                    sysStatus = msg.Status;
                    sysMessage = msg.Reason;
                }
            }
            // Clean shutdown: sends the channel leave before closing the
            // WebSocket, which has its own short deadline; if that fails, aborts.
            try
            {
                // CancellationToken.None lets the leave go out even after the global timeout has
                // fired. A failed leave is ignored.
                await Send(ws,
                        PhoenixMessage.Leave(table, "3"), CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch { }
            try
            {
                using CancellationTokenSource closeCts = new(TimeSpan.FromSeconds(2));
                // Only the client's close is sent and the server's close is not awaited. The 2 s
                // cap bounds this step, and any failure aborts the socket.
                await ws.CloseOutputAsync(
                        WebSocketCloseStatus.NormalClosure, "self-check",
                        closeCts.Token)
                    .ConfigureAwait(false);
            }
            catch { ws.Abort(); }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException
            or System.IO.IOException or HttpRequestException)
        {
            // ??= keeps a refusal reason already taken from the server instead of replacing it
            // with the exception type.
            joinReason ??= e.GetType().Name;
        }
        // An unanswered heartbeat does not fail the check. A missing system reply (null) also
        // counts as a pass; only an explicit "error" fails.
        bool ok = connected && joinStatus == "ok" && sysStatus != "error";
        return new Result(ok, connected, joinStatus, joinReason, sysStatus, sysMessage, hbOk, sw.Elapsed);
    }

    /// <summary>Self-test of the service layer: opens a subscription through
    /// RealtimeService and measures whether the channel joins within the timeout;
    /// then cancels it and confirms the subscriptions and channels are released.</summary>
    public static async Task<(bool Ok, string Detail)> RunServiceAsync(
        string table = "system_settings", TimeSpan? timeout = null)
    {
        Stopwatch sw = Stopwatch.StartNew();
        RealtimeService svc = new(() => AnonKey);
        IDisposable sub = svc.Subscribe(table, () => { });
        TimeSpan limit = timeout ?? TimeSpan.FromSeconds(20);
        bool joined = false;
        while (sw.Elapsed < limit)
        {
            // Polling every 100 ms means the reported join time is accurate only to about 100 ms.
            if (svc.JoinedTables.Contains(table)) { joined = true; break; }
            await Task.Delay(100).ConfigureAwait(false);
        }
        TimeSpan joinedAfter = sw.Elapsed;
        sub.Dispose();
        // The 300 ms wait gives the leaves time to complete before release is checked. If it is
        // shorter, released can read false even though cleanup would have finished.
        await Task.Delay(300).ConfigureAwait(false);  // leaves in flight
        bool released = svc.Tables.Count == 0 && svc.JoinedTables.Count == 0;
        return (joined && released, $"service: connected={svc.IsConnected} joined={joined} " +
            $"in {joinedAfter.TotalMilliseconds:0} ms, released={released}");
    }

    private static Task Send(
        ClientWebSocket ws, string json, CancellationToken ct)
        => ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)),
            WebSocketMessageType.Text, endOfMessage: true, ct);

    /// <summary>Reads one whole message (reassembled from frames); null when the
    /// channel closes or the receive timeout runs out.</summary>
    private static async Task<PhoenixMessage?> ReceiveOne(ClientWebSocket ws,
        byte[] buffer, CancellationToken ct)
    {
        try
        {
            using MemoryStream frame = new();
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(
                        new ArraySegment<byte>(buffer), ct)
                    .ConfigureAwait(false);
                if (r.MessageType == WebSocketMessageType.Close) return null;
                frame.Write(buffer, 0, r.Count);
            }
            while (!r.EndOfMessage);
            // GetBuffer avoids a copy. The span must stop at Length because the underlying array
            // can be larger than the bytes written.
            return PhoenixMessage.Parse(frame.GetBuffer().AsSpan(0, (int)frame.Length));
        }
        catch (OperationCanceledException) { return null; }  // receive timeout
    }

    /// <summary>Result of the self-test: passed when the socket connected, the
    /// server confirmed the channel join (phx_reply ok) and the system did not
    /// reply with an error. <see cref="JoinReason"/> holds why the join was
    /// refused or the type of the network/timeout exception. Records the total
    /// time.</summary>
    public sealed record Result(
        bool Ok, bool Connected, string? JoinStatus, string? JoinReason,
        string? SystemStatus, string? SystemMessage, bool HeartbeatAnswered,
        TimeSpan Elapsed)
    {
        /// <summary>Summary ready for the diagnostic message.</summary>
        public string Summary => $"connected={Connected} join={JoinStatus ?? "none"}"
            + $"{(string.IsNullOrEmpty(JoinReason) ? "" : " (" + JoinReason + ")")} "
            + $"system={SystemStatus ?? "none"}"
            + $"{(string.IsNullOrEmpty(SystemMessage) ? "" : " (" + SystemMessage + ")")} "
            + $"heartbeat={(HeartbeatAnswered ? "ok" : "no")} in {Elapsed.TotalMilliseconds:0} ms";
    }
}
