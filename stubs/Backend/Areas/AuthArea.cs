using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using OtpNet;

namespace ZalvoVo.Backend.Areas;

/// <summary>
/// Sign-in extras: GoTrue's <c>recover</c>, <c>verify</c> (recovery code, magic link) and TOTP
/// <c>factors</c> (enrol, challenge, verify to an aal2 session, delete; listed on the user); the
/// people broker's <c>setup.*</c>, <c>otp.*</c>, <c>mfa.reset-*</c> and <c>me.set-2fa</c>;
/// <c>resolve-staff-login</c>; and a Google stand-in (<c>/google/authorize</c>,
/// <c>/google/token</c>) for the staff sign-in. One-time codes live in <c>auth_codes</c>
/// (user_id, purpose, code, expires_at, used_at) and go out through the outbox.
/// </summary>
public sealed class AuthArea : IArea
{
    public static readonly string[] StaffTypeRoles = ["admin", "support", "hr", "staff"];

    /// <summary>The issuer Google signs its id_tokens with (the app checks it).</summary>
    public const string GoogleIssuer = "https://accounts.google.com";

    private sealed record GoogleCode(string Email, string ClientId, string RedirectUri, string Challenge, string? Nonce, DateTimeOffset Expires);

    private readonly ConcurrentDictionary<string, GoogleCode> _googleCodes = new();
    private readonly ConcurrentDictionary<string, DateTimeOffset> _idTokens = new();
    private StandIn _stand = null!;

    public void Map(Registry r)
    {
        _stand = r.Stand;
        r.UserShape((user, row) => user["factors"] = new JsonArray(r.Store
            .Where("auth_factors", f => Store.Text(f["user_id"]) == Store.Text(row["id"]))
            .Select(f => (JsonNode)FactorJson(f)).ToArray()));

        AuthRoute(r, "POST", "/auth/v1/recover", Recover, anonymous: true);
        AuthRoute(r, "POST", "/auth/v1/verify", Verify, anonymous: true);
        AuthRoute(r, "POST", "/auth/v1/factors", Enrol);
        AuthRoute(r, "POST", "/auth/v1/factors/{id}/challenge", Challenge);
        AuthRoute(r, "POST", "/auth/v1/factors/{id}/verify", VerifyFactor);
        AuthRoute(r, "DELETE", "/auth/v1/factors/{id}", Unenrol);

        r.Action("hub-people", "setup.verify", SetupVerify, anonymous: true);
        r.Action("hub-people", "setup.complete", SetupComplete, anonymous: true);
        r.Action("hub-people", "otp.send", OtpSend);
        r.Action("hub-people", "otp.verify", OtpVerify);
        r.Action("hub-people", "mfa.reset-request", ResetRequest);
        r.Action("hub-people", "mfa.reset-confirm", ResetConfirm);
        r.Action("hub-people", "me.set-2fa", SetTwoFactor);
        r.Function("resolve-staff-login", ResolveStaffLogin, anonymous: true);

        r.Routes.MapGet("/google/authorize", (Delegate)GoogleAuthorize);
        r.Routes.MapPost("/google/token", (Delegate)GoogleToken);
    }

    /// <summary>An <c>/auth/v1</c> route run like a function: the caller checked, the body parsed.</summary>
    private void AuthRoute(Registry r, string method, string pattern, Handler h, bool anonymous = false)
        => r.Routes.MapMethods(pattern, [method], async (HttpContext http) =>
        {
            var (caller, error) = _stand.Authenticate(http);
            if (caller is null || caller.IsAnon && !anonymous)
                return Json.Result(new { error = error ?? "sign in first", message = error ?? "sign in first" }, 401);
            var body = await Json.ReadBody(http.Request) as JsonObject ?? new JsonObject();
            return await _stand.Run(c => Task.FromResult(h(c)), new Ctx(_stand, http, caller, body));
        });

    public static bool IsStaffType(JsonObject? profile) => CoreArea.RolesOf(profile).Any(StaffTypeRoles.Contains);

    // ----- one-time codes ------------------------------------------------------------------

    /// <summary>A new code for a user and purpose; with <paramref name="replace"/>, earlier unused ones of the purpose stop working.</summary>
    public static string NewCode(Store store, string userId, string purpose, TimeSpan life, bool replace = true)
    {
        var code = string.Concat(Enumerable.Range(0, 6).Select(_ => (char)('0' + RandomNumberGenerator.GetInt32(10))));
        if (replace) store.Delete("auth_codes", x => Store.Text(x["user_id"]) == userId && Store.Text(x["purpose"]) == purpose && x["used_at"] is null);
        store.Insert("auth_codes", new JsonObject
        {
            ["user_id"] = userId, ["purpose"] = purpose, ["code"] = code,
            ["expires_at"] = DateTimeOffset.UtcNow.Add(life).ToString("O"), ["used_at"] = null,
        });
        return code;
    }

    /// <summary>Uses up a live code of the purpose (when <paramref name="userId"/> is null, any user's); the user id, or null.</summary>
    public static string? UseCode(Store store, string? userId, string purpose, string? code)
    {
        code = code?.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(code)) return null;
        var now = DateTimeOffset.UtcNow;
        var row = store.Where("auth_codes", x => (userId is null || Store.Text(x["user_id"]) == userId)
            && Store.Text(x["purpose"]) == purpose && Store.Text(x["code"]) == code && x["used_at"] is null
            && (Store.Text(x["expires_at"]) is not { } exp || DateTimeOffset.Parse(exp) > now)).FirstOrDefault();
        if (row is null) return null;
        var id = Store.Text(row["id"]);
        store.Update("auth_codes", x => Store.Text(x["id"]) == id, new JsonObject { ["used_at"] = Store.Now() });
        return Store.Text(row["user_id"]);
    }

    private static JsonObject? ProfileByEmail(Store store, string? email)
    {
        var e = email?.Trim().ToLowerInvariant();
        return string.IsNullOrEmpty(e) ? null
            : store.Where("profiles", p => (Store.Text(p["email"]) ?? "").ToLowerInvariant() == e).FirstOrDefault();
    }

    // ----- GoTrue: recovery, verify -------------------------------------------------------

    /// <summary><c>{email}</c>: mails a six-digit recovery code. Unknown addresses get the same empty answer.</summary>
    private static object Recover(Ctx c)
    {
        if (c.Auth.UserByEmail(c.Str("email")) is { } user)
        {
            var code = NewCode(c.Store, Store.Text(user["id"])!, "recovery", TimeSpan.FromHours(1));
            c.Outbox.Send("email", Store.Text(user["email"])!, $"Your password reset code is {code}. It works for an hour.");
        }
        return new JsonObject();
    }

    /// <summary>
    /// <c>{purpose|type: "recovery", email, code|token}</c> or <c>{type: "magiclink", email, token}</c>
    /// → a session. A wrong or used code is a 403.
    /// </summary>
    private static object Verify(Ctx c)
    {
        var kind = c.Str("type") ?? c.Str("purpose");
        if (kind is not ("recovery" or "magiclink")) return c.Error(400, "unsupported verify type");
        var user = c.Auth.UserByEmail(c.Str("email"));
        var uid = user is null ? null : UseCode(c.Store, Store.Text(user["id"]), kind, c.Str("token") ?? c.Str("code"));
        return uid is null
            ? new Reply(403, new JsonObject { ["error"] = "otp_expired", ["msg"] = "Token has expired or is invalid" })
            : c.Auth.IssueSession(uid);
    }

    // ----- GoTrue: TOTP factors -----------------------------------------------------------

    private static JsonObject FactorJson(JsonObject f) => new()
    {
        ["id"] = Store.Text(f["id"]), ["friendly_name"] = Store.Text(f["friendly_name"]),
        ["factor_type"] = Store.Text(f["factor_type"]), ["status"] = Store.Text(f["status"]),
        ["created_at"] = Store.Text(f["created_at"]), ["updated_at"] = Store.Text(f["updated_at"]),
    };

    private static JsonObject? OwnFactor(Ctx c)
    {
        var id = c.Http.Request.RouteValues["id"]?.ToString();
        return c.Store.Where("auth_factors", f => Store.Text(f["id"]) == id && Store.Text(f["user_id"]) == c.UserId).FirstOrDefault();
    }

    /// <summary><c>{factor_type: "totp", friendly_name, issuer}</c> → <c>{id, type, friendly_name, totp{qr_code, secret, uri}}</c>; unverified until a code passes.</summary>
    private static object Enrol(Ctx c)
    {
        if (c.Str("factor_type") != "totp") return c.Error(422, "only totp factors are supported");
        var name = c.Str("friendly_name") ?? "";
        if (c.Store.Where("auth_factors", f => Store.Text(f["user_id"]) == c.UserId && Store.Text(f["friendly_name"]) == name).Count > 0)
            return c.Error(422, $"A factor with the friendly name \"{name}\" for this user already exists");
        var secret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20)).TrimEnd('=');
        var row = c.Store.Insert("auth_factors", new JsonObject
        {
            ["user_id"] = c.UserId, ["factor_type"] = "totp", ["status"] = "unverified",
            ["friendly_name"] = name, ["secret"] = secret, ["updated_at"] = Store.Now(),
        });
        var issuer = Uri.EscapeDataString(c.Str("issuer") ?? "");
        var uri = $"otpauth://totp/{issuer}:{Uri.EscapeDataString(c.Caller.Email ?? "")}?secret={secret}&issuer={issuer}&algorithm=SHA1&digits=6&period=30";
        return new JsonObject
        {
            ["id"] = Store.Text(row["id"]), ["type"] = "totp", ["friendly_name"] = name,
            ["totp"] = new JsonObject { ["qr_code"] = "", ["secret"] = secret, ["uri"] = uri },
        };
    }

    /// <summary>→ <c>{id, type, expires_at}</c>, good for five minutes.</summary>
    private static object Challenge(Ctx c)
    {
        if (OwnFactor(c) is not { } f) return c.Error(404, "Factor not found");
        var expires = DateTimeOffset.UtcNow.AddMinutes(5);
        var row = c.Store.Insert("auth_challenges", new JsonObject
        {
            ["factor_id"] = Store.Text(f["id"]), ["user_id"] = c.UserId, ["expires_at"] = expires.ToString("O"),
        });
        return new JsonObject { ["id"] = Store.Text(row["id"]), ["type"] = "totp", ["expires_at"] = expires.ToUnixTimeSeconds() };
    }

    /// <summary>
    /// <c>{challenge_id, code}</c>: a right code (±30 s) verifies the factor and answers this
    /// session's fresh tokens at aal2; a wrong one is a 422.
    /// </summary>
    private static object VerifyFactor(Ctx c)
    {
        if (OwnFactor(c) is not { } f) return c.Error(404, "Factor not found");
        var fid = Store.Text(f["id"]);
        var cid = c.Str("challenge_id");
        var challenge = c.Store.Where("auth_challenges", x => Store.Text(x["id"]) == cid && Store.Text(x["factor_id"]) == fid).FirstOrDefault();
        if (challenge is null || DateTimeOffset.Parse(Store.Text(challenge["expires_at"])!) < DateTimeOffset.UtcNow)
            return c.Error(422, "Challenge has expired or does not exist");
        var totp = new Totp(Base32Encoding.ToBytes(Store.Text(f["secret"])));
        if (!totp.VerifyTotp((c.Str("code") ?? "").Trim(), out _, new VerificationWindow(1, 1)))
            return new Reply(422, new JsonObject { ["error"] = "mfa_verification_failed", ["msg"] = "Invalid TOTP code entered" });
        c.Store.Delete("auth_challenges", x => Store.Text(x["id"]) == cid);
        c.Store.Update("auth_factors", x => Store.Text(x["id"]) == fid, new JsonObject { ["status"] = "verified", ["updated_at"] = Store.Now() });
        return c.Auth.IssueSession(c.UserId!, c.Caller.SessionId, "aal2");
    }

    private static object Unenrol(Ctx c)
    {
        if (OwnFactor(c) is not { } f) return c.Error(404, "Factor not found");
        var fid = Store.Text(f["id"]);
        c.Store.Delete("auth_factors", x => Store.Text(x["id"]) == fid);
        return new JsonObject { ["id"] = fid };
    }

    // ----- people broker: setup code, one-time codes, two-step method -------------------------

    /// <summary>The profile an identifier names: an email, or a phone number in +44 form.</summary>
    private static JsonObject? ProfileByIdentifier(Store store, string? identifier)
    {
        var id = (identifier ?? "").Trim();
        if (id.Contains('@')) return ProfileByEmail(store, id);
        return id.Length == 0 ? null : store.Where("profiles", p => Store.Text(p["phone_number"]) == id).FirstOrDefault();
    }

    /// <summary>A live setup code of the account, without using it up.</summary>
    private static bool SetupCodeLive(Store store, string? userId, string? code)
        => store.Where("auth_codes", x => Store.Text(x["user_id"]) == userId && Store.Text(x["purpose"]) == "setup"
            && Store.Text(x["code"]) == code?.Trim().ToUpperInvariant() && x["used_at"] is null).Count > 0;

    /// <summary><c>{identifier, code, purpose}</c> → <c>{valid, fullName, error}</c>.</summary>
    private static object SetupVerify(Ctx c)
    {
        var p = ProfileByIdentifier(c.Store, c.Str("identifier"));
        var valid = p is not null && SetupCodeLive(c.Store, Store.Text(p["user_id"]), c.Str("code"));
        return new JsonObject { ["valid"] = valid, ["fullName"] = valid ? Store.Text(p!["full_name"]) : null, ["error"] = null };
    }

    /// <summary><c>{identifier, code, newPassword, purpose}</c>: sets the password, finishes setup → <c>{ok, email}</c>.</summary>
    private static object SetupComplete(Ctx c)
    {
        var p = ProfileByIdentifier(c.Store, c.Str("identifier"));
        var uid = Store.Text(p?["user_id"]);
        if (p is null || !SetupCodeLive(c.Store, uid, c.Str("code"))) return c.Fail("That setup code isn't valid.");
        var password = c.Str("newPassword") ?? "";
        if (password.Length < 8) return c.Fail("The password is too short.");
        UseCode(c.Store, uid, "setup", c.Str("code"));
        c.Store.Update("auth_users", u => Store.Text(u["id"]) == uid, new JsonObject { ["password"] = password, ["updated_at"] = Store.Now() });
        c.Store.Update("profiles", x => Store.Text(x["user_id"]) == uid, new JsonObject { ["has_completed_setup"] = true, ["status"] = "active" });
        return c.Ok(new { email = Store.Text(p["email"]) });
    }

    /// <summary><c>{channel: email|sms}</c>: sends a six-digit sign-in code to the caller's address or phone.</summary>
    private static object OtpSend(Ctx c)
    {
        var channel = c.Str("channel") == "sms" ? "sms" : "email";
        var to = Store.Text(c.Profile?[channel == "sms" ? "phone_number" : "email"]);
        if (string.IsNullOrWhiteSpace(to)) return c.Fail(channel == "sms" ? "There's no phone number on this account." : "There's no email address on this account.");
        var code = NewCode(c.Store, c.UserId!, "otp:" + channel, TimeSpan.FromMinutes(10), replace: false);
        c.Outbox.Send(channel, to, $"Your sign-in code is {code}. It works for 10 minutes.");
        return c.Ok();
    }

    /// <summary><c>{channel, code}</c> → <c>{ok}</c>.</summary>
    private static object OtpVerify(Ctx c)
        => UseCode(c.Store, c.UserId, "otp:" + (c.Str("channel") == "sms" ? "sms" : "email"), c.Str("code")) is null
            ? c.Fail("That code isn't right, or it has run out.")
            : c.Ok();

    /// <summary>
    /// <c>{email}</c>, the caller's own: mails a code that removes the authenticator →
    /// <c>{ok, adminOnly}</c>. Staff-type accounts are reset only by an admin.
    /// </summary>
    private static object ResetRequest(Ctx c)
    {
        if (IsStaffType(c.Profile)) return new JsonObject { ["ok"] = false, ["adminOnly"] = true };
        var email = Store.Text(c.Profile?["email"]);
        if (email is null || !string.Equals(email, c.Str("email")?.Trim(), StringComparison.OrdinalIgnoreCase))
            return c.Error(400, "That isn't the address of this account.");
        var code = NewCode(c.Store, c.UserId!, "mfa_reset", TimeSpan.FromMinutes(30));
        c.Outbox.Send("email", email, $"Your code to remove your authenticator is {code}.");
        return new JsonObject { ["ok"] = true, ["adminOnly"] = false };
    }

    /// <summary><c>{email, code}</c>: removes the caller's authenticators, two-step back to none → <c>{ok}</c>.</summary>
    private static object ResetConfirm(Ctx c)
    {
        if (IsStaffType(c.Profile) || UseCode(c.Store, c.UserId, "mfa_reset", c.Str("code")) is null)
            return c.Fail("That code isn't right, or it has run out.");
        c.Store.Delete("auth_factors", f => Store.Text(f["user_id"]) == c.UserId && Store.Text(f["factor_type"]) == "totp");
        c.Store.Update("profiles", p => Store.Text(p["user_id"]) == c.UserId, new JsonObject { ["parent_2fa_method"] = "none" });
        return c.Ok();
    }

    /// <summary><c>{method: totp|sms|email|none}</c> → <c>{ok, method}</c>. Staff-type accounts keep totp.</summary>
    private static object SetTwoFactor(Ctx c)
    {
        var method = (c.Str("method") ?? "").Trim().ToLowerInvariant();
        if (method is not ("totp" or "sms" or "email" or "none")) return c.Fail("Unknown two-step method.");
        if (IsStaffType(c.Profile) && method != "totp") return c.Fail("Staff accounts use an authenticator app.");
        if (method == "sms" && string.IsNullOrWhiteSpace(Store.Text(c.Profile?["phone_number"])))
            return c.Fail("There's no phone number on this account.");
        c.Store.Update("profiles", p => Store.Text(p["user_id"]) == c.UserId, new JsonObject { ["parent_2fa_method"] = method });
        return c.Ok(new { method });
    }

    // ----- staff Google sign-in -----------------------------------------------------------

    /// <summary>
    /// <c>{id_token}</c> from the Google stand-in → <c>{matches:[{tenant, role, roles, email, otp}]}</c>,
    /// the staff-type accounts of its verified address, each with a magic-link code for <c>verify</c>.
    /// </summary>
    private object ResolveStaffLogin(Ctx c)
    {
        var token = c.Str("id_token") ?? "";
        if (!_idTokens.TryGetValue(token, out var exp) || exp < DateTimeOffset.UtcNow)
            return c.Error(401, "The Google sign-in couldn't be checked. Please try again.");
        var claims = JsonNode.Parse(Encoding.UTF8.GetString(Base64Url(token.Split('.')[1])))!;
        var matches = new JsonArray();
        if (claims["email_verified"]?.GetValue<bool>() == true)
            foreach (var p in c.Store.Where("profiles", p => string.Equals(Store.Text(p["email"]), Store.Text(claims["email"]), StringComparison.OrdinalIgnoreCase) && IsStaffType(p)))
            {
                var roles = CoreArea.RolesOf(p);
                var uid = Store.Text(p["user_id"])!;
                matches.Add(new JsonObject
                {
                    ["tenant"] = Store.Text(c.Store.Find("brands", "id", Store.Text(p["brand_id"]))?["slug"]),
                    ["role"] = CoreArea.MainRole(roles),
                    ["roles"] = new JsonArray(roles.Select(x => (JsonNode)x).ToArray()),
                    ["email"] = Store.Text(p["email"]),
                    ["otp"] = NewCode(c.Store, uid, "magiclink", TimeSpan.FromMinutes(5)),
                });
            }
        return new JsonObject { ["matches"] = matches };
    }

    /// <summary>
    /// Google's authorize page, played straight through: it sends the browser back to the loopback
    /// <c>redirect_uri</c> with a code for the account in <c>login_hint</c>, else for env
    /// <c>ZALVOVO_GOOGLE_ACCOUNT</c> (default staff@nursery.test). That variable set to <c>deny</c>
    /// answers as if the person cancelled on Google's page; <c>wait</c> never sends the browser back.
    /// </summary>
    private IResult GoogleAuthorize(HttpContext http)
    {
        var q = http.Request.Query;
        string redirect = q["redirect_uri"].ToString(), state = q["state"].ToString();
        if (!Uri.TryCreate(redirect, UriKind.Absolute, out var back) || !back.IsLoopback || string.IsNullOrEmpty(q["client_id"]))
            return Results.Text("Error 400: invalid_request (client_id and a loopback redirect_uri are needed)", "text/plain", statusCode: 400);
        var hint = q["login_hint"].ToString();
        var account = hint.Contains('@') ? hint
            : Environment.GetEnvironmentVariable("ZALVOVO_GOOGLE_ACCOUNT") is { Length: > 0 } a ? a : "staff@nursery.test";
        if (account == "wait") return Results.Text("Waiting: this stand-in page never sends you back.", "text/plain");
        if (account == "deny")
            return Results.Redirect($"{redirect}?error=access_denied&state={Uri.EscapeDataString(state)}");
        var code = "4/" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _googleCodes[code] = new GoogleCode(account, q["client_id"]!, redirect, q["code_challenge"].ToString(),
            q["nonce"].ToString() is { Length: > 0 } n ? n : null, DateTimeOffset.UtcNow.AddMinutes(5));
        return Results.Redirect($"{redirect}?state={Uri.EscapeDataString(state)}&code={Uri.EscapeDataString(code)}&scope=openid%20email%20profile");
    }

    /// <summary>
    /// Google's token endpoint: a code from <see cref="GoogleAuthorize"/>, its PKCE verifier, client
    /// and redirect → <c>{id_token, access_token, ...}</c> with iss, aud, nonce, exp, email, email_verified.
    /// </summary>
    private async Task<IResult> GoogleToken(HttpContext http)
    {
        var form = await http.Request.ReadFormAsync();
        IResult Refuse(string error, string description)
            => Json.Result(new { error, error_description = description }, 400);
        if (form["grant_type"] != "authorization_code") return Refuse("unsupported_grant_type", "Invalid grant_type");
        if (!_googleCodes.TryRemove(form["code"].ToString(), out var g) || g.Expires < DateTimeOffset.UtcNow)
            return Refuse("invalid_grant", "Malformed auth code.");
        if (form["client_id"] != g.ClientId) return Refuse("invalid_client", "The OAuth client was not found.");
        if (form["redirect_uri"] != g.RedirectUri) return Refuse("redirect_uri_mismatch", "Bad Request");
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString())))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        if (challenge != g.Challenge) return Refuse("invalid_grant", "Invalid code verifier.");
        var now = DateTimeOffset.UtcNow;
        var claims = new JsonObject
        {
            ["iss"] = GoogleIssuer, ["aud"] = g.ClientId, ["azp"] = g.ClientId,
            ["sub"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(g.Email.ToLowerInvariant())))[..21],
            ["email"] = g.Email, ["email_verified"] = true, ["nonce"] = g.Nonce,
            ["iat"] = now.ToUnixTimeSeconds(), ["exp"] = now.AddHours(1).ToUnixTimeSeconds(),
        };
        var idToken = _stand.Auth.Sign(claims);
        _idTokens[idToken] = now.AddHours(1);
        return Json.Result(new
        {
            access_token = "ya29." + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            expires_in = 3599, token_type = "Bearer", scope = "openid email profile", id_token = idToken,
        });
    }

    private static byte[] Base64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
