/*
 * Supports a Google sign-in that returns to the app through a local loopback listener. The enums
 * name how an attempt ended and why the listener could not start. CallbackPage builds the fixed
 * HTML page sent back to the browser for each outcome. IdTokenCheck decodes an ID token's payload
 * and checks its claims against the client id, the attempt's nonce and the current time, returning
 * a reason string or null.
 */
using System.Text;
using System.Text.Json;

namespace ZalvoVo.Desktop.Core.Auth.Google;

/// <summary>How a Google sign-in attempt ended.</summary>
public enum GoogleSignInOutcome
{
    SignedIn, Cancelled, Failed, Offline, NoAccount, Misconfigured, LoopbackUnavailable, TimedOut, NotConfigured,
}

/// <summary>Why the loopback listener could not start.</summary>
public enum LoopbackStartError { None, PortInUse, Unavailable }

public enum CallbackPageKind { Success, Denied, Error, Stale }

/// <summary>The constant pages the loopback listener answers the browser with.</summary>
public static class CallbackPage
{
    public static string Build(CallbackPageKind kind)
    {
        // Error and any kind not listed share the generic page; the chosen title fills both the
        // tab title and the heading.
        var (title, body) = kind switch
        {
            CallbackPageKind.Success => ("You're signed in", "You can close this tab and return to the app."),
            CallbackPageKind.Denied => ("Sign-in cancelled", "You declined on Google's page. Return to the app to try again."),
            CallbackPageKind.Stale => ("This sign-in has already finished", "Return to the app; this link is no longer in use."),
            _ => ("Sign-in didn't complete", "Something went wrong. Return to the app and try again."),
        };
        return "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>" + title +
               "</title><style>body{font-family:sans-serif;margin:15vh auto;max-width:32em;text-align:center;color:#1c2b36}" +
               "</style></head><body><h1>" + title + "</h1><p>" + body + "</p></body></html>";
    }
}

public static partial class IdTokenCheck
{
    /// <summary>
    /// Null when the token was minted by Google for this client, for this attempt (nonce), is
    /// unexpired and carries a verified email; otherwise the reason, for the log.
    /// </summary>
    public static string? Problem(string idToken, string clientId, string nonce, DateTimeOffset now)
    {
        var parts = idToken.Split('.');
        if (parts.Length != 3) return "not a JWT";
        JsonElement claims;
        try
        {
            // The payload is base64url, so '-' and '_' map back to '+' and '/', and the stripped
            // '=' padding is restored. For example, a length of 10 gets (4 - 2) % 4 = 2 pad
            // characters, while a length of 12 gets (4 - 0) % 4 = 0.
            var b64 = parts[1].Replace('-', '+').Replace('_', '/');
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            // Clone detaches the root element from the parsed document; any decode or parse
            // failure ends as "unreadable payload".
            claims = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b64))).RootElement.Clone();
        }
        catch (Exception) { return "unreadable payload"; }

        string? Str(string name) => claims.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        if (!GoogleEndpoints.Issuers.Contains(Str("iss"))) return "wrong issuer";
        // aud may be a single string or an array of strings; in either form the client id must be
        // present.
        var audOk = claims.TryGetProperty("aud", out var aud) && (aud.ValueKind == JsonValueKind.Array
            ? aud.EnumerateArray().Any(a => a.GetString() == clientId)
            : aud.GetString() == clientId);
        if (!audOk) return "wrong audience";
        if (Str("nonce") != nonce) return "nonce mismatch";
        // Five minutes of clock skew are allowed: a token whose exp lies up to five minutes before
        // now still passes, and a missing or non-integer exp fails.
        if (!claims.TryGetProperty("exp", out var exp) || !exp.TryGetInt64(out var e)
            || DateTimeOffset.FromUnixTimeSeconds(e) < now.AddMinutes(-5)) return "expired";
        if (string.IsNullOrEmpty(Str("email"))) return "no email";
        // email_verified counts only as JSON true or the string "true"; absence or any other value
        // fails.
        var verified = claims.TryGetProperty("email_verified", out var ev)
            && (ev.ValueKind == JsonValueKind.True || ev.ValueKind == JsonValueKind.String && ev.GetString() == "true");
        return verified ? null : "email not verified";
    }
}
