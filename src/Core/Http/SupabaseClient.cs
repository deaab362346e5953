/*
 * Routes every backend call through SendAsync. SendAsync renews a nearly expired token, sets the
 * apikey and bearer headers, and turns statuses, empty bodies, bad JSON and network failures into
 * ApiResult values. Session is the shared state: sign-in, AdoptSession and refresh set it and
 * write it to disk, Clear drops it and deletes the file, and RestoreFromStore reads it back at
 * start. RefreshAsync hands concurrent callers one shared task under a lock. A refresh rejected
 * with 400, 401 or 403 clears the session and raises SessionRevoked.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZalvoVo.Desktop.Core.Config;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Platform;

namespace ZalvoVo.Desktop.Core.Http;

/// <summary>
/// The one HTTP client for the backend: PostgREST tables and RPCs (<c>/rest/v1</c>), edge
/// functions (<c>/functions/v1</c>) and GoTrue auth (<c>/auth/v1</c>). It holds the session,
/// keeps it on disk between runs (sealed per user on Windows, 0600 elsewhere), refreshes it
/// single-flight, and turns every failure into an <see cref="ApiResult{T}.Error"/>.
/// </summary>
public sealed class SupabaseClient
{
    /// <summary>
    /// Unreadable covers a file that fails to decrypt or parse, or that holds no refresh token.
    /// </summary>
    public enum RestoreOutcome { NoSession, Unreadable, Restored }

    public enum RefreshOutcome { Fresh, Offline, WasBusy, Revoked, NoSession }

    /// <summary>
    /// Extra entropy for Windows data protection; Protect and Unprotect must use the same bytes, or
    /// stored sessions stop decrypting.
    /// </summary>
    private static readonly byte[] Entropy = "ZalvoVo.session.v1"u8.ToArray();

    private readonly HttpClient _http;
    private readonly object _gate = new();
    /// <summary>
    /// The running or most recent refresh task; a caller that finds it unfinished receives this
    /// same task.
    /// </summary>
    private Task<RefreshOutcome>? _refreshing;
    /// <summary>
    /// Time of the last successful refresh; unforced refreshes within five seconds of it are
    /// skipped.
    /// </summary>
    private DateTimeOffset _lastRefresh;

    public SupabaseClient(string? baseUrl = null, string? anonKey = null)
    {
        BaseUrl = (baseUrl ?? BackendConfig.Url).TrimEnd('/');
        AnonKey = anonKey ?? BackendConfig.AnonKey;
        // A request that exceeds the 30 seconds throws TaskCanceledException without the caller's
        // token being cancelled, so it becomes an Offline error.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    public string BaseUrl { get; }
    public string AnonKey { get; }

    public Session? Session { get; private set; }

    /// <summary>Raised after the session was set, refreshed or cleared.</summary>
    public event Action? SessionChanged;

    /// <summary>Raised when a refresh found the session revoked elsewhere.</summary>
    public event Action? SessionRevoked;

    private static string StoreFile => Path.Combine(AppPaths.ConfigDir, "session.bin");

    // --- REST, RPC, functions, auth --------------------------------------------------------

    /// <summary>GET <c>/rest/v1/{path}</c>; path is a PostgREST query.</summary>
    public Task<ApiResult<T>> GetAsync<T>(string path, CancellationToken ct = default) =>
        SendAsync<T>(HttpMethod.Get, "/rest/v1/" + path, null, null, ct);

    /// <summary>POST/PATCH/DELETE <c>/rest/v1/{path}</c> with an optional <c>Prefer</c> header.
    /// With <c>T=bool</c> any 2xx is <c>true</c>.</summary>
    public Task<ApiResult<T>> WriteAsync<T>(HttpMethod method, string path, object? body, string? prefer) =>
        SendAsync<T>(method, "/rest/v1/" + path, body, prefer, default);

    /// <summary>
    /// Missing args are sent as an empty JSON object, so the POST always carries a body.
    /// </summary>
    public Task<ApiResult<T>> RpcAsync<T>(string fn, object? args) =>
        SendAsync<T>(HttpMethod.Post, "/rest/v1/rpc/" + fn, args ?? new Dictionary<string, object?>(), null, default);

    public Task<ApiResult<T>> InvokeAsync<T>(string fn, object? body, CancellationToken ct = default) =>
        SendAsync<T>(HttpMethod.Post, "/functions/v1/" + fn, body, null, ct);

    public Task<ApiResult<T>> AuthAsync<T>(HttpMethod method, string path, object? body = null, CancellationToken ct = default) =>
        SendAsync<T>(method, "/auth/v1/" + path, body, null, ct);

    private async Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string path, object? body, string? prefer,
        CancellationToken ct, string? bearer = null, bool refreshFirst = true)
    {
        // A token about to lapse is renewed first, so a long-idle window's first call still works.
        if (refreshFirst && bearer is null && Session is { } s && s.ExpiresWithin(TimeSpan.FromSeconds(60)))
            await RefreshAsync(ct);
        try
        {
            using var req = new HttpRequestMessage(method, BaseUrl + path);
            req.Headers.Add("apikey", AnonKey);
            // Bearer precedence: an explicit bearer first, then the session's access token, then
            // the anon key when signed out.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer ?? Session?.AccessToken ?? AnonKey);
            if (prefer is not null) req.Headers.TryAddWithoutValidation("Prefer", prefer);
            if (body is not null)
            {
                // A JsonBody wrapping a JsonObject is written as its own JSON text; any other body
                // is serialized by its runtime type with the shared options, which drop nulls.
                var json = body switch
                {
                    JsonBody<JsonObject> jb => jb.Value.ToJsonString(Json.Options),
                    _ => JsonSerializer.Serialize(body, body.GetType(), Json.Options),
                };
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }
            using var res = await _http.SendAsync(req, ct);
            var text = await res.Content.ReadAsStringAsync(ct);
            if (!res.IsSuccessStatusCode)
                return new ApiResult<T>.Error(ErrorText(res.StatusCode, text), (int)res.StatusCode);
            // For bool, an empty reply or a reply such as a row list "[...]" counts as true; only
            // text starting with true or false is actually parsed.
            if (typeof(T) == typeof(bool) && (text.Length == 0 || !text.TrimStart().StartsWith("true") && !text.TrimStart().StartsWith("false")))
                return new ApiResult<T>.Ok((T)(object)true);
            // Any other empty success body yields default(T), for example null for a reference
            // type.
            if (text.Length == 0) return new ApiResult<T>.Ok(default!);
            try { return new ApiResult<T>.Ok(JsonSerializer.Deserialize<T>(text, Json.Options)!); }
            catch (JsonException ex)
            {
                Log.Warn($"unexpected reply from {path.Split('?')[0]}: {ex.Message}");
                return new ApiResult<T>.Error(Loc.T("core.error.unexpected"), (int)res.StatusCode);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // Only the part before '?' is logged, which keeps query filters out of the log.
            Log.Warn($"offline: {method} {path.Split('?')[0]}: {ex.Message}");
            return new ApiResult<T>.Error(Loc.T("core.error.offline"), null, Offline: true);
        }
    }

    /// <summary>The server's own words where it gave some, else a plain sentence for the status.</summary>
    private static string ErrorText(HttpStatusCode status, string body)
    {
        string? server = null;
        try
        {
            // The first present field among error_description, message, msg and error wins; a
            // non-JSON body leaves server null.
            if (JsonNode.Parse(body) is JsonObject o)
                server = (string?)(o["error_description"] ?? o["message"] ?? o["msg"] ?? o["error"]);
        }
        catch (JsonException) { }
        // A 401 always maps to the session-ended text, while 403 and 404 prefer the server's words
        // when it gave some.
        return status switch
        {
            HttpStatusCode.Unauthorized => Loc.T("core.error.session_ended"),
            HttpStatusCode.Forbidden when server is null => Loc.T("core.error.forbidden"),
            HttpStatusCode.NotFound when server is null => Loc.T("core.error.not_found"),
            _ => server ?? Loc.T("core.error.generic"),
        };
    }

    // --- session ---------------------------------------------------------------------------

    public async Task<ApiResult<Session>> SignInWithPasswordAsync(string email, string password)
    {
        // The anon key is sent as bearer, so a stored token is not attached; an explicit bearer
        // also skips the pre-call refresh.
        var r = await SendAsync<Session>(HttpMethod.Post, "/auth/v1/token?grant_type=password",
            new { email, password }, null, default, bearer: AnonKey);
        // A 400 that is not offline is replaced by the localized sign-in-failed text; any other
        // error passes through unchanged.
        if (r is ApiResult<Session>.Ok ok) AdoptSession(ok.Value);
        else if (r is ApiResult<Session>.Error { Offline: false, Status: 400 } e)
            return new ApiResult<Session>.Error(Loc.T("core.error.sign_in_failed"), e.Status);
        return r;
    }

    /// <summary>Takes a session obtained elsewhere (magic link, recovery, second step) as the current one.</summary>
    public void AdoptSession(Session session)
    {
        // When only a lifetime is given, the expiry is computed from now: expires_in 3600 at Unix
        // 1000 gives expires_at 4600.
        if (session.ExpiresAt == 0 && session.ExpiresIn > 0)
            session.ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + session.ExpiresIn;
        Session = session;
        Store(session);
        SessionChanged?.Invoke();
    }

    public async Task SignOutAsync()
    {
        var token = Session?.AccessToken;
        // The local session is cleared before the network call, so sign-out holds even if the
        // server is unreachable.
        Clear();
        if (token is null) return;
        // Local scope: only this session is revoked. Offline, the local copy is gone anyway.
        await SendAsync<bool>(HttpMethod.Post, "/auth/v1/logout?scope=local", null, null, default, bearer: token);
    }

    public RestoreOutcome RestoreFromStore()
    {
        if (!File.Exists(StoreFile)) return RestoreOutcome.NoSession;
        try
        {
            var bytes = File.ReadAllBytes(StoreFile);
            // On Windows the file is protected for the current user; elsewhere it is plain JSON
            // limited by file mode.
            if (OperatingSystem.IsWindows())
                bytes = System.Security.Cryptography.ProtectedData.Unprotect(bytes, Entropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
            var s = JsonSerializer.Deserialize<Session>(bytes, Json.Options);
            // A session without a refresh token cannot be renewed, so it is reported as unreadable
            // and not adopted.
            if (s is null || string.IsNullOrEmpty(s.RefreshToken)) return RestoreOutcome.Unreadable;
            Session = s;
            SessionChanged?.Invoke();
            return RestoreOutcome.Restored;
        }
        catch (Exception ex)
        {
            Log.Warn("stored session unreadable: " + ex.GetType().Name);
            return RestoreOutcome.Unreadable;
        }
    }

    public Task<RefreshOutcome> RefreshAsync(CancellationToken ct) => RefreshAsync(false, null, ct);

    /// <summary>
    /// Single-flight: callers arriving while a refresh runs share it. With
    /// <paramref name="onlyIfAccessTokenUnchanged"/>, a token that already moved on counts as fresh.
    /// Without <paramref name="force"/>, a refresh finished in the last few seconds is reused.
    /// </summary>
    public Task<RefreshOutcome> RefreshAsync(bool force = false, string? onlyIfAccessTokenUnchanged = null,
        CancellationToken ct = default)
    {
        // The checks run in order: no session, then a token that has already changed, then an
        // unfinished task, then the five-second reuse window. A new refresh starts only after all
        // four checks pass.
        lock (_gate)
        {
            if (Session is null) return Task.FromResult(RefreshOutcome.NoSession);
            // Lets a caller whose token was rejected skip refreshing when another refresh has
            // already replaced that token.
            if (onlyIfAccessTokenUnchanged is not null && Session.AccessToken != onlyIfAccessTokenUnchanged)
                return Task.FromResult(RefreshOutcome.Fresh);
            if (_refreshing is { IsCompleted: false } running) return running;
            if (!force && DateTimeOffset.UtcNow - _lastRefresh < TimeSpan.FromSeconds(5))
                return Task.FromResult(RefreshOutcome.Fresh);
            return _refreshing = RefreshCoreAsync(Session.RefreshToken);
        }
    }

    private async Task<RefreshOutcome> RefreshCoreAsync(string refreshToken)
    {
        // The anon bearer and refreshFirst: false keep this request from triggering a nested
        // refresh.
        var r = await SendAsync<Session>(HttpMethod.Post, "/auth/v1/token?grant_type=refresh_token",
            new { refresh_token = refreshToken }, null, default, bearer: AnonKey, refreshFirst: false);
        switch (r)
        {
            case ApiResult<Session>.Ok ok:
                _lastRefresh = DateTimeOffset.UtcNow;
                AdoptSession(ok.Value);
                return RefreshOutcome.Fresh;
            case ApiResult<Session>.Error { Offline: true }:
                return RefreshOutcome.Offline;
            // A refresh rejected with 400, 401 or 403 drops the session and its file. Any other
            // error is reported as Offline and leaves the session in place.
            case ApiResult<Session>.Error { Status: 400 or 401 or 403 }:
                Log.Warn("session revoked");
                Clear();
                SessionRevoked?.Invoke();
                return RefreshOutcome.Revoked;
            default:
                return RefreshOutcome.Offline;
        }
    }

    private void Clear()
    {
        Session = null;
        try { File.Delete(StoreFile); } catch { /* nothing stored */ }
        SessionChanged?.Invoke();
    }

    private static void Store(Session s)
    {
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(s, Json.Options);
            if (OperatingSystem.IsWindows())
                bytes = System.Security.Cryptography.ProtectedData.Protect(bytes, Entropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
            // Writing to a temporary file and then moving it over the old one means a reader never
            // sees a half-written session. Setting owner-only mode before the move means the real
            // file never has wider permissions.
            var tmp = StoreFile + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(tmp, StoreFile, overwrite: true);
        }
        catch (Exception ex) { Log.Warn("could not store session: " + ex.Message); }
    }
}
