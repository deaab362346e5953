using System.Net;
using System.Net.Sockets;
using System.Text;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Core.Auth.Google;

/// <summary>
/// RFC 8252 §7.3 loopback redirect receiver.  Listens on 127.0.0.1, reads
/// ONE request per connection, validates the artefact shape and Google's
/// <c>state</c>, writes a styled HTML page and shuts the connection.
///
/// A request for the wrong path is 404 and does not settle the wait, so a
/// stray probe can't end it.  A state mismatch is 400 and does not settle
/// the wait either, because stale callbacks from earlier attempts are
/// expected.  Only this attempt's own callback settles the wait.
///
/// <para><b>Never escapes the callback string into HTML.</b>  The
/// <see cref="CallbackPage"/> templates are constant either way.</para>
///
/// <para>Request heads are capped and decoded complete-or-not.</para>
/// </summary>
public sealed class LoopbackReceiver : IDisposable
{
    /// <summary>The registered callback path.  Only requests for it are handled.</summary>
    public const string CallbackPath = "/callback";

    /// <summary>
    /// A head that reaches this many bytes without its blank-line terminator is refused:
    /// ReadHeadAsync returns null and the connection closes with no response.
    /// </summary>
    private const int MaxRequestBytes = 16 * 1024;        // generous for code
    /// <summary>
    /// Counts handlers in flight, not connections ever accepted.
    /// </summary>
    private const int MaxConcurrentConnections = 32;
    /// <summary>
    /// One budget per connection, covering both reading the head and writing the page, since both
    /// use the same linked token.
    /// </summary>
    static readonly TimeSpan ConnectionTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Content Security Policy for the pages this receiver serves:
    /// inline style, data-URI image/font, no script, no external resource,
    /// no form (it has none), no framing of it by anything.
    /// </summary>
    const string Csp =
        "default-src 'none'; style-src 'unsafe-inline'; img-src data:; " +
        "font-src data:; base-uri 'none'; form-action 'none'; frame-ancestors 'none'";

    private readonly TcpListener _listener;
    /// <summary>
    /// Handlers in flight. The accept loop raises it and each handler's finally lowers it.
    /// </summary>
    private int _active;
    /// <summary>
    /// 0 until Stop runs, then 1 for good. The accept loop reads it to tell a shutdown from a
    /// listener failure.
    /// </summary>
    private int _stopped;

    /// <summary>The port actually bound.</summary>
    public int Port { get; }

    /// <summary>The exact redirect_uri the auth request must name.</summary>
    public string RedirectUri => $"http://127.0.0.1:{Port}{CallbackPath}";

    private LoopbackReceiver(TcpListener listener)
    {
        _listener = listener;
        // Read after Start, so with port 0 this is the OS-chosen port that RedirectUri must name.
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Bind and listen.  Pass port 0 to let the OS choose.  Returns
    /// <see langword="null"/> with <paramref name="error"/> set if the
    /// socket can't be opened.
    /// </summary>
    public static LoopbackReceiver? TryStart(int port, out LoopbackStartError error)
    {
        var attempts = port == 0 ? 3 : 1;       // OS-chosen ports only collide if racy
        error = LoopbackStartError.Unavailable;
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            TcpListener? listener = null;
            try
            {
                listener = new TcpListener(IPAddress.Loopback, port);
                // Exclusive so no other socket can bind the same address beside it.
                if (OperatingSystem.IsWindows()) listener.ExclusiveAddressUse = true;
                listener.Start(backlog: 16);
                error = LoopbackStartError.None;
                return new LoopbackReceiver(listener);
            }
            catch (SocketException ex)
            {
                // Releases a listener that was created but failed to start, before the next
                // attempt.
                try { listener?.Stop(); } catch { }
                error = ex.SocketErrorCode == SocketError.AddressAlreadyInUse
                    ? LoopbackStartError.PortInUse
                    : LoopbackStartError.Unavailable;
                Log.Warn($"google sign-in: could not listen on 127.0.0.1:{port} ({ex.SocketErrorCode})");
                // With a fixed port there is only one attempt, so this retry only matters for port
                // 0.
                if (error != LoopbackStartError.PortInUse) break;   // retry only collisions
            }
        }
        return null;
    }

    /// <summary>
    /// Wait for the redirect.  Returns <see cref="LoopbackResult.TimedOut"/> on
    /// expiry, <see cref="LoopbackResult.Cancelled"/> on user cancel.  Stops
    /// the listener in all exit paths.
    /// </summary>
    public async Task<LoopbackResult> WaitAsync(
        string expectedState, TimeSpan timeout, CancellationToken ct)
    {
        // TrySetResult is called from handler tasks and token callbacks. Running continuations
        // asynchronously keeps the rest of WaitAsync (Cancel, Stop, awaiting the loop) off those
        // threads.
        var done = new TaskCompletionSource<LoopbackResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var timeoutCts = new CancellationTokenSource(timeout);
        // Whichever settles first wins: user cancel, timeout, a handler or a listener failure.
        // Every later TrySetResult is a no-op.
        using var cancelRegistration = ct.Register(() => done.TrySetResult(LoopbackResult.Cancelled));
        using var timeoutRegistration =
            timeoutCts.Token.Register(() => done.TrySetResult(LoopbackResult.TimedOut));

        var accept = AcceptLoopAsync(expectedState, done, linked.Token);
        var outcome = await done.Task.ConfigureAwait(false);

        // Running handlers were given this token, so this also cuts their reads and writes. The
        // handler that settled wrote its page before settling.
        linked.Cancel();        // stop accepting any more
        // A pending accept then throws, and the loop treats it as shutdown because _stopped is
        // already 1.
        Stop();                 // close the listener
        // Observe the accept loop so it doesn't become an unobserved
        // task exception if it surfaces something between Stop() and this.
        try { await accept.ConfigureAwait(false); } catch { }
        return outcome;
    }

    private async Task AcceptLoopAsync(
        string expectedState, TaskCompletionSource<LoopbackResult> done,
        CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && !done.Task.IsCompleted)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException ex)
            {
                // Stop sets _stopped before closing the listener, so an accept broken by Stop ends
                // here and is not reported as ListenerFailed.
                if (ct.IsCancellationRequested || Volatile.Read(ref _stopped) == 1)
                    break;
                // Peer gave up between SYN and accept; not a browser.
                if (ex.SocketErrorCode is SocketError.ConnectionReset or SocketError.ConnectionAborted)
                    continue;
                // The rest are the LISTENER failing, not a peer.
                Log.Warn($"google sign-in: loopback accept failed ({ex.SocketErrorCode})");
                // Settle listener-owned, not Cancelled: the user didn't
                // abandon this attempt, the receiver did.
                done.TrySetResult(LoopbackResult.ListenerFailed);
                break;
            }

            // Cap concurrent handshakes — slow-loris protection.
            if (Interlocked.Increment(ref _active) > MaxConcurrentConnections)
            {
                Interlocked.Decrement(ref _active);
                // Over the cap the connection is closed unanswered and the count rolled back, so
                // the slot stays free.
                client.Dispose();
                continue;
            }

            // Handle off the accept thread so one misbehaving connection
            // can't stall the receiver.
            _ = Task.Run(async () =>
            {
                // ct is WaitAsync's linked token, so cancelling it ends every handler's I/O.
                try { await HandleAsync(client, expectedState, done, ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is IOException or SocketException
                                               or OperationCanceledException or ObjectDisposedException)
                {
                    // Peer went away or the connection timed out — keep going.
                }
                catch (Exception ex)
                {
                    Log.Warn("google sign-in: loopback handler failed (" + ex.GetType().Name + ")");
                }
                finally
                {
                    // In finally, so every exit path, a thrown exception included, frees the slot
                    // taken in the accept loop.
                    client.Dispose();
                    Interlocked.Decrement(ref _active);
                }
            });
        }
    }

    private static async Task HandleAsync(
        TcpClient client, string expectedState,
        TaskCompletionSource<LoopbackResult> done, CancellationToken ct)
    {
        client.NoDelay = true;
        using var io = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Example: a peer that connects and sends nothing is dropped after 10 seconds.
        io.CancelAfter(ConnectionTimeout);
        var head = await ReadHeadAsync(client.GetStream(), io.Token).ConfigureAwait(false);
        if (head is null) return;                       // read timed out / closed early

        // Request line: "METHOD path HTTP/1.x"
        var lineEnd = head.IndexOf("\r\n", StringComparison.Ordinal);
        var line = lineEnd < 0 ? head : head[..lineEnd];
        // Single-space split: a request line with doubled spaces yields more than three parts and
        // gets 400.
        var parts = line.Split(' ');
        if (parts.Length != 3 || !parts[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
        {
            // Too short or unexpected shape — not a browser.
            await WriteTextAsync(client, 400, "Bad Request", io.Token).ConfigureAwait(false);
            return;
        }
        // Ordinal and case-sensitive, so "get" is 405.
        if (parts[0] != "GET")
        {
            // The only verb this flow uses is GET.
            await WriteTextAsync(client, 405, "Method Not Allowed", io.Token).ConfigureAwait(false);
            return;
        }

        // The path is compared undecoded and exactly: "/callback/", "/Callback" or an
        // absolute-form target all get 404.
        var target = parts[1];
        var queryAt = target.IndexOf('?');
        var path = queryAt < 0 ? target : target[..queryAt];
        if (!string.Equals(path, CallbackPath, StringComparison.Ordinal))
        {
            // Only the registered path is ours.  E.g. a browser
            // favicon fetch, a proxy probe, a scanner — 404 keeps the
            // receiver waiting for the real redirect.
            await WriteTextAsync(client, 404, "Not Found", io.Token).ConfigureAwait(false);
            return;
        }

        var query = ParseQuery(queryAt < 0 ? "" : target[(queryAt + 1)..]);
        // A missing state leaves returnedState null, which never matches and gets the 400 page.
        query.TryGetValue("state", out var returnedState);

        // State mismatch — don't set done.  Respond politely so the
        // user's browser stops retrying, but don't wake the awaiter;
        // the correct artefact might still be in flight.
        if (!OAuthRandom.FixedTimeEquals(returnedState, expectedState))
        {
            // State is checked before the settled check, so a mismatched callback gets 400 even
            // after the wait has ended.
            Log.Warn("google sign-in: ignored a callback whose state did not match this attempt");
            await WriteHtmlAsync(client, 400, "Bad Request",
                CallbackPageKind.Stale, io.Token).ConfigureAwait(false);
            return;
        }

        // Once the awaiter has fired, later redirects are just the
        // browser replaying events — don't give it a second bite.
        if (done.Task.IsCompleted)
        {
            // Two matching callbacks can pass the check above at the same time. TrySetResult keeps
            // only the first outcome.
            await WriteHtmlAsync(client, 200, "OK", CallbackPageKind.Stale, io.Token)
                .ConfigureAwait(false);
            return;
        }

        // Checked before code, so a callback carrying both settles as a denial or failure. An
        // empty error value counts as absent.
        if (query.TryGetValue("error", out var errValue) && !string.IsNullOrEmpty(errValue))
        {
            // Example: "ACCESS_DENIED" becomes "access_denied" and counts as a denial.
            // "access-denied" becomes "accessdenied" and does not.
            var code = SanitiseErrorCode(errValue);
            var isDenial = code == "access_denied";
            try
            {
                // The page itself says the sign-in was denied or failed.
                await WriteHtmlAsync(client, 200, "OK",
                    isDenial ? CallbackPageKind.Denied : CallbackPageKind.Error,
                    io.Token).ConfigureAwait(false);
            }
            finally
            {
                // In finally, so the wait settles even if the page write times out or the peer has
                // gone. The write comes first so the page is out before WaitAsync cancels the
                // connection.
                done.TrySetResult(isDenial
                    ? LoopbackResult.Denied
                    : LoopbackResult.Failed(code));
            }
            return;
        }

        if (query.TryGetValue("code", out var authCode) && !string.IsNullOrEmpty(authCode))
        {
            try
            {
                await WriteHtmlAsync(client, 200, "OK", CallbackPageKind.Success, io.Token)
                    .ConfigureAwait(false);
            }
            finally
            {
                done.TrySetResult(LoopbackResult.Success(authCode));
            }
            return;
        }

        // Neither code nor error — a truncated or malformed callback.
        try
        {
            await WriteHtmlAsync(client, 400, "Bad Request", CallbackPageKind.Error, io.Token)
                .ConfigureAwait(false);
        }
        finally
        {
            // A matching state with neither code nor error ends this attempt rather than waiting
            // for another callback.
            done.TrySetResult(LoopbackResult.Failed("no_code"));
        }
    }

    /// <summary>
    /// Read the request head (through CRLF CRLF) into a string.  Caps at
    /// <see cref="MaxRequestBytes"/> so a misbehaving client can't consume
    /// memory; returns <see langword="null"/> on close or timeout.
    /// </summary>
    private static async Task<string?> ReadHeadAsync(NetworkStream stream, CancellationToken ct)
    {
        // A single request head from a browser is in the hundreds of
        // bytes.  Cap it.
        var buf = new byte[MaxRequestBytes];
        var n = 0;
        try
        {
            while (n < buf.Length)
            {
                // A head can arrive over several reads. The terminator is searched over everything
                // read so far, so one split across reads is still found.
                var read = await stream.ReadAsync(buf.AsMemory(n), ct).ConfigureAwait(false);
                if (read == 0) return null;             // closed early
                n += read;

                var span = buf.AsSpan(0, n);
                // CRLFCRLF terminator = end of request head.  Hand back
                // the head portion through the first CRLF CRLF.
                var headEnd = span.IndexOf("\r\n\r\n"u8);
                // The returned head ends after the last header line's CRLF, leaving out the blank
                // line and any body. Latin-1 maps each byte to one char, so decoding never fails.
                // Example: "GET /callback?code=x HTTP/1.1\r\nHost: h\r\n\r\n" yields "GET
                // /callback?code=x HTTP/1.1\r\nHost: h\r\n".
                if (headEnd >= 0)
                    return Encoding.Latin1.GetString(buf, 0, headEnd + 2);
            }
        }
        catch (OperationCanceledException) { return null; }
        return null;    // head didn't fit in the cap — refuse.
    }

    /// <summary>Parse <c>k=v&amp;k=v</c> into a first-wins dictionary.</summary>
    public static Dictionary<string, string> ParseQuery(string query)
    {
        // '+' becomes a space before unescaping, so "%2B" still decodes to a literal '+'.
        static string Decode(string s)
            => Uri.UnescapeDataString(s.Replace('+', ' '));

        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        // Empty segments, as from "&&", are skipped. A pair with no '=' maps its key to an empty
        // value.
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            var k = Decode(eq < 0 ? pair : pair[..eq]);
            var v = Decode(eq < 0 ? "" : pair[(eq + 1)..]);
            // Example: "state=a&state=b" keeps "a".
            dict.TryAdd(k, v);      // first-wins against duplicate keys
        }
        return dict;
    }

    /// <summary>
    /// Reduce a provider error string to a restricted lowercase token.
    /// RFC 6749 says the character set is printable ASCII, so we clamp
    /// harder than that to keep it safe to log.
    /// </summary>
    public static string SanitiseErrorCode(string raw)
    {
        var builder = new StringBuilder();
        // Lowercasing comes first, so uppercase letters are kept in lowercase form. Every other
        // character, '-' included, is dropped.
        foreach (var c in raw.ToLowerInvariant())
        {
            if ((c is >= 'a' and <= 'z') || (c is >= '0' and <= '9') || c == '_')
                builder.Append(c);
            // Checked after appending, so at most 48 characters survive.
            if (builder.Length >= 48) break;
        }
        // A raw value with no kept characters becomes "unknown".
        return builder.Length == 0 ? "unknown" : builder.ToString();
    }

    // ---- write side ----

    private static Task WriteHtmlAsync(TcpClient client, int status, string reason,
                                       CallbackPageKind kind, CancellationToken ct)
        => WriteAsync(client, status, reason, "text/html; charset=utf-8",
            Encoding.UTF8.GetBytes(CallbackPage.Build(kind)), ct);

    private static Task WriteTextAsync(TcpClient client, int status, string reason,
                                       CancellationToken ct)
        => WriteAsync(client, status, reason, "text/plain; charset=utf-8",
            Encoding.UTF8.GetBytes(reason), ct);

    private static async Task WriteAsync(TcpClient client, int status, string reason,
                                         string contentType, byte[] body,
                                         CancellationToken ct)
    {
        // Manual HTTP/1.1 response.  Close-after-write: each callback
        // is its own connection, we don't keep alive.
        var headers =
            $"HTTP/1.1 {status} {reason}\r\n" +
            $"Content-Type: {contentType}\r\n" +
            $"Content-Length: {body.Length}\r\n" +
            "Cache-Control: no-store, max-age=0\r\nPragma: no-cache\r\nReferrer-Policy: no-referrer\r\nX-Content-Type-Options: nosniff\r\nX-Frame-Options: DENY\r\nContent-Security-Policy: " + Csp + "\r\n" +
            "Connection: close\r\n\r\n";
        // Content-Length above is the byte count of the UTF-8 body, not its character count.
        var headerBytes = Encoding.ASCII.GetBytes(headers);
        var stream = client.GetStream();
        await stream.WriteAsync(headerBytes, ct).ConfigureAwait(false);
        await stream.WriteAsync(body, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
        // Half-closes after the flush so the browser sees the end of the response. The handler's
        // Dispose closes the rest.
        try { client.Client.Shutdown(SocketShutdown.Send); } catch (SocketException) { }
    }

    // ---- lifecycle ----

    private void Stop()
    {
        // Exchange lets only the first caller stop the listener, even when WaitAsync and Dispose
        // race.
        if (Interlocked.Exchange(ref _stopped, 1) == 1) return;
        try { _listener.Stop(); } catch { }
    }

    /// <summary>Dispose = stop listening.  Safe to call repeatedly.</summary>
    public void Dispose() => Stop();
}
