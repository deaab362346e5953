using System.Text.Json.Serialization;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Core.Auth.Google;

// Redeems the authorization code for an id_token at Google's token endpoint.
public sealed class GoogleTokenExchange
{
    private readonly HttpClient _http;
    private readonly string _endpoint;

    public GoogleTokenExchange(HttpClient http, string? endpoint = null)
    {
        _http = http;
        _endpoint = endpoint ?? GoogleEndpoints.Token;
    }

    // Returns the id_token, or a GoogleSignInResult describing why there isn't one. Nullable-tuple shape so the caller never
    // has to catch.
    public async Task<(string? IdToken, GoogleSignInResult? Failure)> ExchangeAsync(
        string clientId, string? clientSecret, string code, string codeVerifier, string redirectUri,
        CancellationToken ct)
    {
        // code_verifier must pair with the challenge in the auth URL, and redirect_uri must match
        // the one sent there exactly.
        var form = new List<KeyValuePair<string, string>>
        {
            new("grant_type", "authorization_code"),
            new("code", code),
            new("code_verifier", codeVerifier),
            new("client_id", clientId),
            new("redirect_uri", redirectUri),
        };
        // Omitted, not sent blank, for a build that didn't receive one.
        if (!string.IsNullOrWhiteSpace(clientSecret))
            form.Add(new KeyValuePair<string, string>("client_secret", clientSecret!));

        try
        {
            using var content = new FormUrlEncodedContent(form);
            using var resp = await _http.PostAsync(_endpoint, content, ct).ConfigureAwait(false);
            // The body is read before the status check because both the success branch and the
            // error branch parse it.
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (resp.IsSuccessStatusCode)
            {
                TokenResponse? tokens = null;
                // A malformed JSON body ends up the same as a missing id_token: exchange_failed.
                try { tokens = System.Text.Json.JsonSerializer.Deserialize<TokenResponse>(body); }
                catch (System.Text.Json.JsonException) { }

                if (!string.IsNullOrWhiteSpace(tokens?.IdToken))
                    return (tokens!.IdToken, null);

                Log.Warn("google sign-in: token endpoint answered without an id_token");
                return (null, GoogleSignInResult.Fail(GoogleSignInOutcome.Failed, Loc.T("auth-google.exchange_failed")));
            }

            // Google's token errors carry BOTH an error code and a human description, and the description is the difference
            // between "registered the wrong client type" and "our build is misconfigured" — so it goes to the log.
            var (error, description) = ParseError(body);
            Log.Warn($"google sign-in: token exchange refused ({(int)resp.StatusCode} {error}{(description is null ? "" : ": " + description)})");
            return (null, MapError((int)resp.StatusCode, error, description));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return (null, GoogleSignInResult.Fail(GoogleSignInOutcome.Cancelled, Loc.T("auth-google.cancelled")));
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or System.Net.Sockets.SocketException
                                      or TaskCanceledException) // not OperationCanceledException — Timeout, not caller-cancel
        {
            Log.Warn($"google sign-in: token endpoint unreachable ({ex.GetType().Name})");
            return (null, GoogleSignInResult.Fail(GoogleSignInOutcome.Offline, Loc.T("auth-google.offline")));
        }
    }

    /// <summary>
    /// This is pure: status, error and description are its only inputs. 400 invalid_request
    /// "Missing client_secret" gives Misconfigured; 503 "unknown" gives google_unavailable; 400
    /// invalid_grant gives exchange_failed.
    /// </summary>
    public static GoogleSignInResult MapError(int status, string? error, string? description)
    {
        // A registered client of the WRONG TYPE has no remedy on this machine. Everything else 4xx/5xx is reported plainly
        // rather than blamed on configuration.
        if (error is "invalid_client" or "unauthorized_client" or "redirect_uri_mismatch" ||
            (error == "invalid_request" && description is not null &&
             (description.Contains("client_secret", StringComparison.OrdinalIgnoreCase) ||
              description.Contains("redirect_uri", StringComparison.OrdinalIgnoreCase))))
        {
            return GoogleSignInResult.Fail(GoogleSignInOutcome.Misconfigured, Loc.T("auth-google.misconfigured"));
        }
        // A 5xx is Google's side being down — a DIFFERENT thing to say to the user than a 4xx about our own request.
        if (status >= 500)
            return GoogleSignInResult.Fail(GoogleSignInOutcome.Failed, Loc.T("auth-google.google_unavailable"));
        return GoogleSignInResult.Fail(GoogleSignInOutcome.Failed, Loc.T("auth-google.exchange_failed"));
    }

    private static (string? error, string? description) ParseError(string body)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var root = doc.RootElement;
            var error = root.TryGetProperty("error", out var e) && e.ValueKind == System.Text.Json.JsonValueKind.String
                ? e.GetString()
                : null;
            var description = root.TryGetProperty("error_description", out var d) && d.ValueKind == System.Text.Json.JsonValueKind.String
                ? d.GetString()
                : null;
            // A missing or non-string error becomes "unknown" before sanitising. A body that isn't
            // JSON gives "unparseable" with no description.
            return (LoopbackReceiver.SanitiseErrorCode(error ?? "unknown"), Clip(description));
        }
        catch (System.Text.Json.JsonException)
        {
            return ("unparseable", null);
        }
    }

    private static string? Clip(string? s)
    {
        // Blank text gives null, so the log line omits the ": description" part.
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Line breaks are flattened to keep the description on a single log line.
        s = s.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Text over 120 chars keeps its first 120 plus "…": a 200-char description logs as 121
        // chars.
        return s.Length > 120 ? s[..120] + "…" : s;
    }

    private sealed class TokenResponse
    {
        [JsonPropertyName("id_token")]
        public string? IdToken { get; set; }

        // An id_token is a sign-in credential.
        public override string ToString() => "TokenResponse([redacted])";
    }
}
