using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using ZalvoVo.Desktop.Core.Auth.Google;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Platform;

namespace ZalvoVo.Desktop.Core.Auth;

/// <summary>
/// Google sign-in for the desktop client. The engine is <see cref="Google.GoogleSignInFlow"/>:
/// it opens the system browser, waits on a loopback port for the round trip, redeems the
/// resulting one-time code for a Supabase session and hands that session over; the UI thread
/// then adopts it and loads identity (<see cref="AuthService.LoadIdentityAsync"/>).
/// </summary>
public static class GoogleAuth
{
    /// <summary>
    /// This app's own Google OAuth "Desktop app" client id. Desktop OAuth clients are public, so
    /// the id is safe to ship.
    /// </summary>
    public const string DesktopClientId = "YOUR_GOOGLE_DESKTOP_CLIENT_ID.apps.googleusercontent.com";

    // The secret is kept out of source control on purpose — the id alone is public and safe to
    // ship, the secret is not.
    public const string DesktopClientSecret = "";
    // installed-app style: 0 = ephemeral.
    public const int LoopbackPort = 0;

    /// <summary>
    /// How long the browser may hold the round-trip open before the attempt is abandoned and the
    /// Cancel button re-arms. Exposed so the UI can show a real deadline and so tests can assert
    /// against the production value instead of a shadow copy that can drift.
    /// </summary>
    public static readonly TimeSpan BrowserTimeout = TimeSpan.FromMinutes(3);

    // One attempt at a time: a second attempt must never leave the first one's
    // "waiting…" spinner running forever.
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// The latest attempt's token source; a newer attempt cancels it.
    /// </summary>
    private static CancellationTokenSource? _current;
    /// <summary>
    /// Counted rather than boolean because a superseded attempt and its successor can overlap
    /// briefly.
    /// </summary>
    private static int _inFlight;

    /// <summary>True when a desktop client id is compiled in.</summary>
    public static bool IsConfigured => !string.IsNullOrWhiteSpace(DesktopClientId);

    /// <summary>An attempt is in flight — the sign-in screen reports its outcome from here.</summary>
    public static bool IsInProgress => Volatile.Read(ref _inFlight) > 0;

    /// <summary>One long-lived client shared by every attempt.</summary>
    private static readonly Lazy<HttpClient> Http = new(() =>
    {
        // A per-request limit, separate from BrowserTimeout, which bounds the whole browser round
        // trip.
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd($"ZalvoVo-Desktop/{typeof(GoogleAuth).Assembly.GetName().Version}");
        return c;
    });

    /// <summary>
    /// Full flow: browser → loopback → redeemed session → adopted session → loaded identity.
    /// </summary>
    public static async Task<ApiResult<bool>> SignInAsync(CancellationToken ct = default)
        => (await SignInDetailedAsync(ct: ct)).ToApiResult();

    public static async Task<GoogleSignInResult> SignInDetailedAsync(
        IProgress<GoogleSignInProgress>? progress = null, string? loginHint = null, CancellationToken ct = default)
    {
        if (!IsConfigured)
            return GoogleSignInResult.Fail(GoogleSignInOutcome.NotConfigured, Loc.T("auth-google.not_configured"));

        // Linked, so either the caller's token or a newer attempt can end this one.
        var mine = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // Take over from whatever is in flight: cancelling its token ends ITS await, which runs its
        // finally block, which closes its own listener.
        var previous = Interlocked.Exchange(ref _current, mine);
        // The previous attempt may already have disposed its source in its own finally.
        try { previous?.Cancel(); } catch (ObjectDisposedException) { }

        // Incremented before the gate wait, so IsInProgress stays true while a queued attempt
        // waits.
        Interlocked.Increment(ref _inFlight);
        try
        {
            // The gate makes "exactly one listener on the port" literally true, rather than
            // relying on the two attempts' awaits happening not to overlap.
            try { await Gate.WaitAsync(mine.Token); }
            catch (OperationCanceledException) { return Cancelled(); }

            // Gate.Release sits only on this inner path, so an attempt cancelled while queued
            // never releases a slot it didn't take.
            try { return await RunAsync(progress, loginHint, mine.Token); }
            catch (Exception ex)
            {
                // Anything that escapes would otherwise land the sign-in screen back on its
                // *idle* face with no outcome at all. Report it.
                Log.Error($"google sign-in: unexpected failure ({ex.GetType().Name})");
                return GoogleSignInResult.Fail(GoogleSignInOutcome.Failed, Loc.T("auth-google.failed"));
            }
            finally { Gate.Release(); }
        }
        finally
        {
            // Only clear the slot if it still points at US — a newer attempt may already have it.
            Interlocked.CompareExchange(ref _current, null, mine);
            Interlocked.Decrement(ref _inFlight);
            mine.Dispose();
        }
    }

    private static Task<GoogleSignInResult> RunAsync(
        IProgress<GoogleSignInProgress>? progress, string? loginHint, CancellationToken ct)
        => new GoogleSignInFlow
        {
            ClientId       = DesktopClientId,
            ClientSecret   = DesktopClientSecret,
            LoopbackPort   = LoopbackPort,
            BrowserTimeout = BrowserTimeout,
            Http           = Http.Value,
            OpenBrowser    = Browser.Open,
            OnBrowserReturned = BringAppToFront,
            // Redeems the one-time code for a session through the verify endpoint.
            Redeem = (email, otp, c) => Svc.Api.AuthAsync<Session>(HttpMethod.Post, "verify",
                new { type = "magiclink", email, token = otp }, c),
            // UI thread: the client is not thread-affine, but AuthState is raised to XAML here.
            Adopt = async session =>
            {
                // Adopt, note and load run in order on the UI thread, so the state change reaches
                // bindings in sequence.
                await OnUiThread(async () =>
                {
                    Svc.Api.AdoptSession(session);
                    Svc.Auth.NoteFreshSignIn();
                    await Svc.Auth.LoadIdentityAsync(offlineIsOk: true);
                });
                // Read after identity has loaded, so the flow sees SignedIn, Offline or SignedOut
                // rather than the prior state.
                return Svc.Auth.State;
            },
        }.RunAsync(progress, loginHint, ct);

    private static GoogleSignInResult Cancelled()
        => GoogleSignInResult.Fail(GoogleSignInOutcome.Cancelled, Loc.T("auth-google.cancelled"));

    /// <summary>
    /// Runs inline when already on the UI thread instead of queuing the work behind the caller.
    /// </summary>
    private static Task OnUiThread(Func<Task> work)
        => Dispatcher.UIThread.CheckAccess() ? work() : Dispatcher.UIThread.InvokeAsync(work);

    /// <summary>
    /// Brings the app forward the moment the browser hands focus back, so the browser never
    /// settles on top.
    ///
    /// <para>Best-effort: Windows may refuse foreground activation (focus-stealing
    /// prevention) for processes that don't own the current input. A failure is only logged.</para>
    /// </summary>
    private static void BringAppToFront() => Dispatcher.UIThread.Post(() =>
    {
        try
        {
            // With no main window there is nothing to bring forward.
            if (Avalonia.Application.Current?.ApplicationLifetime
                    is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } window }) return;
            // Activating a minimized window does not restore it, so it is restored first.
            if (window.WindowState == Avalonia.Controls.WindowState.Minimized)
                window.WindowState = Avalonia.Controls.WindowState.Normal;
            window.Activate();
        }
        catch (Exception ex) { Log.Warn($"google sign-in: could not bring the window forward ({ex.GetType().Name})"); }
    });
}
