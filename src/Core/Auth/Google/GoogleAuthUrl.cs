namespace ZalvoVo.Desktop.Core.Auth.Google;

// The browser URL for "Sign in with Google". Building it is PURE — no network, no process, no port:
//
//   response_type=code                 NOT id_token. The code comes back to the loopback listener and is redeemed by
//                                      GoogleTokenExchange.
//   code_challenge + S256              RFC 7636 PKCE.
//   scope=openid email profile         Space-separated.
//   prompt=select_account              Not "consent".
//   hd=*                               A hint toward a Workspace account, NOT a gate.
//   login_hint                         Pre-fills the address. Omitted unless it contains an '@'.
public static class GoogleAuthUrl
{
    public const string Scope = "openid email profile";

    public static string Build(
        string clientId, string redirectUri, PkcePair pkce, string state, string nonce, string? loginHint = null)
    {
        // The order of pairs is the order in the query. Values are escaped below, but keys are
        // fixed literals and are not.
        var pairs = new List<(string Key, string Value)>
        {
            ("client_id", clientId),
            ("redirect_uri", redirectUri),
            ("response_type", "code"),
            ("scope", Scope),
            ("code_challenge", pkce.Challenge),
            ("code_challenge_method", PkcePair.Method),
            ("state", state),
            ("nonce", nonce),
            ("prompt", "select_account"),
            ("access_type", "online"),
            ("hd", "*"),
        };
        if (!string.IsNullOrWhiteSpace(loginHint) && loginHint!.Contains('@'))
            pairs.Add(("login_hint", loginHint!.Trim()));

        var sb = new System.Text.StringBuilder(GoogleEndpoints.Authorize).Append('?');
        for (var i = 0; i < pairs.Count; i++)
        {
            // '&' goes only between pairs, so there is no leading or trailing separator.
            if (i > 0) sb.Append('&');
            // EscapeDataString turns the spaces in Scope into %20 and "*" stays as it is, giving
            // "scope=openid%20email%20profile".
            sb.Append(pairs[i].Key).Append('=').Append(Uri.EscapeDataString(pairs[i].Value));
        }
        return sb.ToString();
    }
}
