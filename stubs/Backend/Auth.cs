using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalvoVo.Backend;

/// <summary>Who is calling: a signed-in user, or the anon key.</summary>
public sealed class Caller
{
    public static readonly Caller Anon = new() { IsAnon = true };

    public bool IsAnon { get; init; }
    public string? UserId { get; init; }
    public string? Email { get; init; }
    public string? SessionId { get; init; }
    public string Aal { get; init; } = "aal1";
    /// <summary>A copy of the caller's <c>profiles</c> row, when there is one.</summary>
    public JsonObject? Profile { get; init; }
    /// <summary>The profile's <c>roles</c> (lower-case).</summary>
    public IReadOnlyList<string> Roles { get; init; } = [];

    public bool Has(params string[] roles) => roles.Any(r => Roles.Contains(r, StringComparer.OrdinalIgnoreCase));
}

/// <summary>
/// Credentials (<c>auth_users</c> rows: id, email, password, phone), sessions with rotating
/// refresh tokens, and HS256 access tokens (<c>sub, exp, email, role, session_id, aal</c>).
/// Sessions are kept in <c>&lt;data&gt;/sessions.json</c>, so a restarted stand-in on the same
/// data folder still knows them.
/// </summary>
public sealed class Auth
{
    private sealed class Session
    {
        public string Id { get; set; } = "";
        public string UserId { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public string Aal { get; set; } = "aal1";
        public bool Revoked { get; set; }
    }

    private readonly Store _store;
    private readonly byte[] _secret;
    private readonly string _sessionsFile;
    private readonly object _gate = new();
    private readonly Dictionary<string, Session> _sessions = new(StringComparer.Ordinal);

    public Auth(Store store, string anonKey, string secret, string sessionsFile)
    {
        _store = store;
        AnonKey = anonKey;
        _secret = Encoding.UTF8.GetBytes(secret);
        _sessionsFile = sessionsFile;
        if (File.Exists(sessionsFile))
            foreach (var s in JsonSerializer.Deserialize<List<Session>>(File.ReadAllText(sessionsFile)) ?? [])
                _sessions[s.Id] = s;
    }

    public string AnonKey { get; }

    /// <summary>How long an access token lives (env ZALVOVO_TOKEN_TTL_SECONDS, default an hour).</summary>
    public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromHours(1);

    /// <summary>Adds fields to the GoTrue user object (e.g. <c>factors</c>): (user, auth_users row).</summary>
    public List<Action<JsonObject, JsonObject>> UserShapers { get; } = [];

    // ----- credentials ---------------------------------------------------------------------

    public JsonObject? UserByEmail(string? email)
    {
        var e = email?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(e)) return null;
        return _store.Where("auth_users", r => (Store.Text(r["email"]) ?? "").ToLowerInvariant() == e).FirstOrDefault();
    }

    public JsonObject? UserById(string? id) => _store.Find("auth_users", "id", id);

    /// <summary>The auth user for the credentials, or null. An account without a password can't sign in.</summary>
    public JsonObject? CheckPassword(string? email, string? password)
    {
        var u = UserByEmail(email);
        var stored = Store.Text(u?["password"]);
        if (u is null || string.IsNullOrEmpty(stored) || string.IsNullOrEmpty(password)) return null;
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(stored), Encoding.UTF8.GetBytes(password)) ? u : null;
    }

    /// <summary>The GoTrue user object: <c>{id, aud, role, email, phone, ..., app_metadata, user_metadata}</c>.</summary>
    public JsonObject UserJson(JsonObject authRow)
    {
        var u = new JsonObject
        {
            ["id"] = Store.Text(authRow["id"]),
            ["aud"] = "authenticated",
            ["role"] = "authenticated",
            ["email"] = Store.Text(authRow["email"]),
            ["phone"] = Store.Text(authRow["phone"]) ?? "",
            ["email_confirmed_at"] = authRow["email_confirmed_at"]?.DeepClone() ?? authRow["created_at"]?.DeepClone(),
            ["created_at"] = authRow["created_at"]?.DeepClone(),
            ["updated_at"] = authRow["updated_at"]?.DeepClone() ?? authRow["created_at"]?.DeepClone(),
            ["app_metadata"] = new JsonObject { ["provider"] = "email", ["providers"] = new JsonArray("email") },
            ["user_metadata"] = authRow["user_metadata"]?.DeepClone() ?? new JsonObject(),
        };
        foreach (var shape in UserShapers) shape(u, authRow);
        return u;
    }

    // ----- sessions -----------------------------------------------------------------------

    /// <summary>
    /// A new session (or, with <paramref name="sessionId"/>, fresh tokens for that one) in the
    /// GoTrue shape: <c>{access_token, token_type, expires_in, expires_at, refresh_token, user}</c>.
    /// </summary>
    public JsonObject IssueSession(string userId, string? sessionId = null, string? aal = null)
    {
        var user = UserById(userId) ?? throw new InvalidOperationException("no auth user " + userId);
        Session s;
        lock (_gate)
        {
            if (sessionId is null || !_sessions.TryGetValue(sessionId, out s!) || s.Revoked)
            {
                s = new Session { Id = Store.NewId(), UserId = userId };
                _sessions[s.Id] = s;
            }
            if (aal is not null) s.Aal = aal;
            s.RefreshToken = NewRefreshToken();
            SaveLocked();
        }
        return SessionJson(s, user);
    }

    /// <summary>Rotates a refresh token: the old one stops working. Null when unknown or revoked.</summary>
    public JsonObject? Refresh(string? refreshToken)
    {
        if (string.IsNullOrEmpty(refreshToken)) return null;
        Session? s;
        lock (_gate)
        {
            s = _sessions.Values.FirstOrDefault(x => !x.Revoked && x.RefreshToken == refreshToken);
            if (s is null) return null;
            s.RefreshToken = NewRefreshToken();
            SaveLocked();
        }
        var user = UserById(s.UserId);
        return user is null ? null : SessionJson(s, user);
    }

    /// <summary>Ends sessions: <c>local</c> this one, <c>others</c> the user's other ones, <c>global</c> all of the user's.</summary>
    public void Logout(Caller caller, string scope = "global")
    {
        lock (_gate)
        {
            foreach (var s in _sessions.Values.Where(s => s.UserId == caller.UserId))
                if (scope == "local" ? s.Id == caller.SessionId
                    : scope == "others" ? s.Id != caller.SessionId
                    : true)
                    s.Revoked = true;
            SaveLocked();
        }
    }

    /// <summary>Ends every session of a user (a password reset, an account switched off).</summary>
    public void RevokeAll(string userId)
    {
        lock (_gate)
        {
            foreach (var s in _sessions.Values.Where(s => s.UserId == userId)) s.Revoked = true;
            SaveLocked();
        }
    }

    private JsonObject SessionJson(Session s, JsonObject user)
    {
        var now = DateTimeOffset.UtcNow;
        var exp = now + TokenLifetime;
        var claims = new JsonObject
        {
            ["aud"] = "authenticated",
            ["sub"] = s.UserId,
            ["email"] = Store.Text(user["email"]),
            ["role"] = "authenticated",
            ["session_id"] = s.Id,
            ["aal"] = s.Aal,
            ["iat"] = now.ToUnixTimeSeconds(),
            ["exp"] = exp.ToUnixTimeSeconds(),
        };
        return new JsonObject
        {
            ["access_token"] = Sign(claims),
            ["token_type"] = "bearer",
            ["expires_in"] = (long)TokenLifetime.TotalSeconds,
            ["expires_at"] = exp.ToUnixTimeSeconds(),
            ["refresh_token"] = s.RefreshToken,
            ["user"] = UserJson(user),
        };
    }

    private static string NewRefreshToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private void SaveLocked()
    {
        try { File.WriteAllText(_sessionsFile, JsonSerializer.Serialize(_sessions.Values.ToList())); }
        catch (IOException e) { Console.Error.WriteLine("auth: could not save sessions: " + e.Message); }
    }

    // ----- tokens -------------------------------------------------------------------------

    public string Sign(JsonObject claims)
    {
        var head = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
        var body = B64(Encoding.UTF8.GetBytes(claims.ToJsonString()));
        var sig = B64(HMACSHA256.HashData(_secret, Encoding.ASCII.GetBytes(head + "." + body)));
        return head + "." + body + "." + sig;
    }

    /// <summary>
    /// Reads a bearer token: the anon key gives <see cref="Caller.Anon"/>; a user JWT whose
    /// signature, expiry and session hold gives that user; anything else gives the error text.
    /// </summary>
    public (Caller? Caller, string? Error) Check(string? token, bool allowExpired = false)
    {
        if (string.IsNullOrEmpty(token)) return (null, "missing authorization");
        if (token == AnonKey) return (Caller.Anon, null);
        var parts = token.Split('.');
        if (parts.Length != 3) return (null, "invalid JWT: token is malformed");
        byte[] sig;
        JsonObject? claims;
        try
        {
            sig = UnB64(parts[2]);
            claims = JsonNode.Parse(UnB64(parts[1])) as JsonObject;
        }
        catch (Exception) { return (null, "invalid JWT: token is malformed"); }
        var want = HMACSHA256.HashData(_secret, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
        if (claims is null || !CryptographicOperations.FixedTimeEquals(sig, want))
            return (null, "invalid JWT: signature is invalid");
        var exp = claims["exp"]?.GetValue<long>() ?? 0;
        if (!allowExpired && DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= exp) return (null, "JWT expired");
        var sid = Store.Text(claims["session_id"]);
        lock (_gate)
            if (sid is null || !_sessions.TryGetValue(sid, out var s) || s.Revoked)
                return (null, "JWT session has ended");
        var uid = Store.Text(claims["sub"]);
        var profile = _store.Find("profiles", "user_id", uid);
        var roles = profile?["roles"] is JsonArray a
            ? a.Select(x => (Store.Text(x) ?? "").ToLowerInvariant()).Where(x => x.Length > 0).ToList()
            : [];
        return (new Caller
        {
            UserId = uid,
            Email = Store.Text(claims["email"]),
            SessionId = sid,
            Aal = Store.Text(claims["aal"]) ?? "aal1",
            Profile = profile,
            Roles = roles,
        }, null);
    }

    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] UnB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
