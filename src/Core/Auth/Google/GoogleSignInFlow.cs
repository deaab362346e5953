/*
 * Runs one Google sign-in from start to finish: a network check, a loopback listener, a URL
 * carrying PKCE, state and nonce, the browser round trip, code redemption at Google, a local
 * id_token check, a staff-account lookup, redemption of the resulting email and one-time code, and
 * finally adoption of the session. Each step that fails returns early with a GoogleSignInResult
 * that holds an outcome and a localized message. Progress is reported at each stage boundary. The
 * loopback receiver lives for the whole call and is disposed when RunAsync returns.
 */
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using System.Net.NetworkInformation;

namespace ZalvoVo.Desktop.Core.Auth.Google;

// The whole sign-in, top to bottom, waiting for the browser included. Opening the browser, the network check, redeeming
// the one-time code and adopting the session are reached through INIT-ONLY delegates rather than done in here, so a
// caller can hand in a recording stub.
public sealed class GoogleSignInFlow
{
    /// <summary>
    /// The same ClientId goes into the browser URL, the token exchange and the id_token audience
    /// check, so all three always agree.
    /// </summary>
    public required string ClientId { get; init; }

    /// <summary>
    /// Passed through to the token exchange, which leaves client_secret out of the form when this
    /// is null or blank.
    /// </summary>
    public string? ClientSecret { get; init; }

    public required HttpClient Http { get; init; }

    public required Action<string> OpenBrowser { get; init; }

    /// <summary>
    /// Invoked only after a code has arrived, never for a denied, timed-out, cancelled or errored
    /// browser round trip.
    /// </summary>
    public Action? OnBrowserReturned { get; init; }

    public TimeSpan BrowserTimeout { get; init; } = TimeSpan.FromMinutes(3);

    // 0 → any free loopback port.
    public int LoopbackPort { get; init; }

    public string TokenEndpoint { get; init; } = GoogleEndpoints.Token;
    public string SupabaseUrl { get; init; } = Config.BackendConfig.Url;
    public string AnonKey { get; init; } =
        Config.BackendConfig.AnonKey;

    /// <summary>
    /// Consulted once, before any listener is started.
    /// </summary>
    public Func<bool> IsNetworkAvailable { get; init; } =
        NetworkInterface.GetIsNetworkAvailable;

    /// <summary>
    /// Receives the email and one-time code from the staff-account match, plus the caller's token.
    /// </summary>
    public required Func<string, string, CancellationToken, Task<ApiResult<Session>>> Redeem { get; init; }

    /// <summary>
    /// Its AuthState decides the final outcome: SignedIn succeeds, Offline maps to the Offline
    /// outcome, and any other state is a failure.
    /// </summary>
    public required Func<Session, Task<AuthState>> Adopt { get; init; }

    public async Task<GoogleSignInResult> RunAsync(
        IProgress<GoogleSignInProgress>? progress, string? loginHint, CancellationToken ct)
    {
        if (!IsNetworkAvailable())
            return GoogleSignInResult.Fail(GoogleSignInOutcome.Offline, Loc.T("auth-google.offline"));

        // Because of the using, the listener is released on every return path, including the late
        // ones after Adopt.
        using var receiver = LoopbackReceiver.TryStart(LoopbackPort, out var listenError);
        if (receiver is null)
        {
            // The port being taken is the realistic cause; the only one a user can act on, so it gets its own sentence.
            var msg = listenError == LoopbackStartError.PortInUse && LoopbackPort != 0
                ? Loc.T("auth-google.port_in_use", LoopbackPort)
                : Loc.T("auth-google.loopback_failed");
            // With LoopbackPort 0 the port was chosen automatically, so even a PortInUse error
            // gets the generic message.
            return GoogleSignInResult.Fail(GoogleSignInOutcome.LoopbackUnavailable, msg);
        }

        // A fresh verifier, state and nonce are made for each attempt. State is checked by
        // WaitAsync, the verifier goes to the exchange and the nonce goes to IdTokenCheck.
        var pkce = PkcePair.Create();
        var state = OAuthRandom.Token();
        var nonce = OAuthRandom.Token();
        var redirectUri = receiver.RedirectUri;
        var url = GoogleAuthUrl.Build(ClientId, redirectUri, pkce, state, nonce, loginHint);

        Log.Info($"google sign-in: waiting for the browser on 127.0.0.1:{receiver.Port}");
        // The URL travels in the progress report, which is sent before OpenBrowser runs.
        progress?.Report(new GoogleSignInProgress(GoogleSignInStage.WaitingForBrowser, Loc.T("auth-google.stage.browser"), url));
        OpenBrowser(url);

        var loopback = await receiver.WaitAsync(state, BrowserTimeout, ct);
        // Every outcome except Code returns inside this switch, so execution continues past it
        // only with a code in hand.
        switch (loopback.Outcome)
        {
            case LoopbackOutcome.Cancelled:
                return Cancelled();
            case LoopbackOutcome.Denied:
                Log.Info("google sign-in: cancelled on Google's page");
                return GoogleSignInResult.Fail(GoogleSignInOutcome.Cancelled, Loc.T("auth-google.cancelled_in_browser"));
            case LoopbackOutcome.TimedOut:
                Log.Info("google sign-in: the browser did not come back in time");
                return GoogleSignInResult.Fail(GoogleSignInOutcome.TimedOut, Loc.T("auth-google.timed_out"));
            case LoopbackOutcome.ListenerFailed:
                return GoogleSignInResult.Fail(GoogleSignInOutcome.LoopbackUnavailable, Loc.T("auth-google.loopback_failed"));
            case LoopbackOutcome.GoogleError:
                Log.Warn($"google sign-in: Google returned '{loopback.Error}'");
                // These four codes point at how the client is registered and become Misconfigured.
                // Any other error is shown with its text, or "unknown" if it is null.
                return loopback.Error is "invalid_client" or "unauthorized_client" or "redirect_uri_mismatch" or "invalid_scope"
                    ? GoogleSignInResult.Fail(GoogleSignInOutcome.Misconfigured, Loc.T("auth-google.misconfigured"))
                    : GoogleSignInResult.Fail(GoogleSignInOutcome.Failed, Loc.T("auth-google.google_error", loopback.Error ?? "unknown"));
        }
        var code = loopback.Code!;

        OnBrowserReturned?.Invoke();
        progress?.Report(new GoogleSignInProgress(GoogleSignInStage.CheckingWithGoogle, Loc.T("auth-google.stage.google")));

        // Redeem BEFORE the account check — it's the only step that can possibly be misconfigured, and a bad secret is far
        // better diagnosed as "this build can't sign in" than relayed as "your account isn't registered".
        var exchange = new GoogleTokenExchange(Http, TokenEndpoint);
        // Exactly one half of the tuple is set. A failure already carries its own outcome, such as
        // Cancelled, Offline or Misconfigured, and is returned unchanged.
        var (idToken, failed) = await exchange.ExchangeAsync(ClientId, ClientSecret, code, pkce.Verifier, redirectUri, ct);
        if (failed is not null) return failed;

        // The nonce must match the one placed in the URL, and timestamps are judged against the
        // current UTC time.
        var idProblem = IdTokenCheck.Problem(idToken!, ClientId, nonce, DateTimeOffset.UtcNow);
        if (idProblem is not null)
        {
            Log.Warn($"google sign-in: id_token failed the local check ({idProblem})");
            return GoogleSignInResult.Fail(GoogleSignInOutcome.Failed, Loc.T("auth-google.exchange_failed"));
        }

        progress?.Report(new GoogleSignInProgress(GoogleSignInStage.CheckingAccount, Loc.T("auth-google.stage.account")));
        // A declined result, such as an account that isn't registered, is returned as-is.
        var (match, declined) = await new StaffLoginResolver(Http, SupabaseUrl, AnonKey).ResolveAsync(idToken!, ct);
        if (declined is not null) return declined;

        progress?.Report(new GoogleSignInProgress(GoogleSignInStage.SigningIn, Loc.T("auth-google.stage.signing_in")));

        var verified = await Redeem(match!.Email, match.Otp, ct);
        if (verified is ApiResult<Session>.Error redeemFailed)
        {
            // If the caller cancelled, any redeem error is reported as Cancelled instead of
            // Offline or Failed.
            if (ct.IsCancellationRequested) return Cancelled();
            Log.Warn($"google sign-in: verify failed ({(redeemFailed.Offline ? "offline" : redeemFailed.Status?.ToString() ?? "error")})");
            return redeemFailed.Offline
                ? GoogleSignInResult.Fail(GoogleSignInOutcome.Offline, Loc.T("auth-google.offline"))
                : GoogleSignInResult.Fail(GoogleSignInOutcome.Failed, Loc.T("auth-google.verify_failed"));
        }

        var session = verified.ValueOrDefault;
        // An Ok result is still rejected when either token is missing, for example when a session
        // has an access token but an empty refresh token.
        if (session is null || string.IsNullOrEmpty(session.AccessToken) || string.IsNullOrEmpty(session.RefreshToken))
        {
            Log.Warn("google sign-in: verify answered without a session");
            return GoogleSignInResult.Fail(GoogleSignInOutcome.Failed, Loc.T("auth-google.verify_failed"));
        }

        progress?.Report(new GoogleSignInProgress(GoogleSignInStage.LoadingAccount, Loc.T("auth-google.stage.loading")));
        var authState = await Adopt(session);

        return authState switch
        {
            AuthState.SignedIn => Succeed(),
            AuthState.Offline => Offline(),
            _ => Failed($"google sign-in: session adopted but identity state is {authState}"),
        };

        GoogleSignInResult Succeed() { Log.Info("google sign-in: signed in"); return new GoogleSignInResult(GoogleSignInOutcome.SignedIn, Loc.T("auth-google.signed_in")); }
        GoogleSignInResult Offline() { Log.Warn("google sign-in: signed in, but the account couldn't be loaded (offline)"); return GoogleSignInResult.Fail(GoogleSignInOutcome.Offline, Loc.T("auth-google.identity_offline")); }
        GoogleSignInResult Failed(string why)
        {
            Log.Warn(why);
            return GoogleSignInResult.Fail(GoogleSignInOutcome.Failed, Loc.T("auth-google.identity_failed"));
        }
    }

    /// <summary>
    /// Shared by the loopback cancellation path and the redeem cancellation path, so both give the
    /// same message.
    /// </summary>
    private static GoogleSignInResult Cancelled() =>
        GoogleSignInResult.Fail(GoogleSignInOutcome.Cancelled, Loc.T("auth-google.cancelled"));
}

public sealed record GoogleSignInResult(GoogleSignInOutcome Outcome, string Message)
{
    public bool IsSignedIn => Outcome == GoogleSignInOutcome.SignedIn;

    // Adapts to the ApiResult<bool> shape.
    public ApiResult<bool> ToApiResult()
    {
        // Only the Offline outcome sets the Offline flag. For example, Misconfigured becomes an
        // Error with Offline false, carrying the same Message.
        return IsSignedIn
            ? new ApiResult<bool>.Ok(true)
            : new ApiResult<bool>.Error(Message, Offline: Outcome == GoogleSignInOutcome.Offline);
    }

    internal static GoogleSignInResult Fail(GoogleSignInOutcome o, string message) => new(o, message);
}
