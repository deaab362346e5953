using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Core.Auth;

/// <summary>
/// Session state; the UI binds <see cref="AuthService.State"/> for
/// "which implementation to show".
/// </summary>
public enum AuthState { RestoringSession, SignedOut, SignedIn, Offline }

/// <summary>
/// Signed-in identity plus its derived role checks. Identity lives in the hub's public.*
/// tables, never in JWT claims, so it is re-derived from <c>/people/*</c> on every sign-in
/// and refresh. Role checks double as UI capability decisions; the underlying gateway
/// functions re-validate every call, so a forged client gains nothing.
/// </summary>
public sealed partial class AuthService : ObservableObject
{
    private readonly SupabaseClient _client;

    public AuthService(SupabaseClient client)
    {
        _client = client;
        // A background refresh discovered the session was revoked elsewhere (another device).
        _client.SessionRevoked += () => Avalonia.Threading.Dispatcher.UIThread.Post(ClearIdentity);
    }

    [ObservableProperty] private AuthState _state = AuthState.RestoringSession;
    [ObservableProperty] private Profile? _profile;
    [ObservableProperty] private HubBrand? _brand;
    [ObservableProperty] private HubLocation? _location;
    /// <summary>Raw role names from <c>my_roles()</c>.</summary>
    [ObservableProperty] private IReadOnlyList<string> _roles = Array.Empty<string>();
    /// <summary>Server-computed capability flags from <c>me.capabilities</c> — the client never re-derives these.</summary>
    [ObservableProperty] private Capabilities _capabilities = Capabilities.None;
    [ObservableProperty] private bool _totpEnrolled;

    /// <summary>The signed-in user's id, or null when signed out. Settings live per user.</summary>
    public string? UserId => _client.Session?.User?.Id ?? Profile?.UserId;

    /// <summary>Fired once per <b>fresh, unprompted</b> sign-in with the incoming account's id.
    /// The shell uses it to ask "open another window instead?" before the new account takes the
    /// UI over — the automatic restore at launch deliberately never raises it.</summary>
    public event Action<string>? FreshSignIn;

    public void NoteFreshSignIn()
    {
        var uid = _client.Session?.User?.Id;
        // With no session id, nothing is raised.
        if (!string.IsNullOrEmpty(uid)) FreshSignIn?.Invoke(uid);
    }

    /// <summary>The signed-in user's name changed (self-service profile edit): re-raise
    /// Profile so the header/greeting reflect it without a restart or a new fetch.</summary>
    public void NotifyProfileChanged()
    {
        OnPropertyChanged(nameof(Profile));   // rebind Profile.Name/Email in place — no nav, no SPA remount
        ProfileChanged?.Invoke();
    }

    /// <summary>Fired after the local profile object has been patched (e.g. a name saved from
    /// Edit profile). Shared views listening must rebind the same object rather than treating a
    /// new reference as a nav and reloading the whole section.</summary>
    public event Action? ProfileChanged;

    public bool IsAdmin => Capabilities.IsAdmin;
    /// <summary>admin/support/hr/staff — drives the sidebar badge and Switch-portal.</summary>
    public bool IsStaffish => HasAny("admin", "support", "hr", "staff");
    public bool IsParent => Has("parent");
    public bool IsExternal => Has("external");

    /// <summary>
    /// Role names compare case-insensitively.
    /// </summary>
    public bool Has(string role) => Roles.Contains(role, StringComparer.OrdinalIgnoreCase);
    public bool HasAny(params string[] roles) => roles.Any(Has);

    /// <summary>
    /// A server-computed capability: an admin has all; otherwise a named permission flag
    /// (<c>isAdmin</c> / <c>canManageChildren</c> / <c>canManagePeople</c> / <c>canManageAboutMe</c>
    /// / <c>perm:…</c>). The single seam pages gate their actions on.
    /// </summary>
    public bool Can(string capability) => capability switch
    {
        "isAdmin"          => Capabilities.IsAdmin,
        "canManageChildren"=> Capabilities.CanManageChildren,
        "canManagePeople"  => Capabilities.CanManagePeople,
        "canManageAboutMe" => Capabilities.CanManageAboutMe,
        _                  => Capabilities.IsAdmin || Capabilities.Permissions.Contains(capability),
    };

    // --- sign in / restore / out ---------------------------------------------

    /// <summary>
    /// Launch-time session restore; the shell shows a restoring state meanwhile. Offline
    /// launches proceed with the cached session, since authorization is server-side anyway.
    /// </summary>
    public async Task RestoreAsync()
    {
        switch (_client.RestoreFromStore())
        {
            case SupabaseClient.RestoreOutcome.NoSession:
                State = AuthState.SignedOut;
                return;
            case SupabaseClient.RestoreOutcome.Unreadable:
                // An entry exists but won't decrypt: degrade to a
                // NAMED signed-out state — never a crash, never another account — and say so.
                Log.Warn("stored session unreadable; asking to sign in");
                State = AuthState.SignedOut;
                return;
        }
        var outcome = await _client.RefreshAsync();
        // Other outcomes, Offline included, go on to load identity with the stored session.
        if (outcome is SupabaseClient.RefreshOutcome.Revoked or SupabaseClient.RefreshOutcome.NoSession)
        {
            State = AuthState.SignedOut;
            return;
        }
        await LoadIdentityAsync(offlineIsOk: true);
    }

    public async Task<ApiResult<bool>> SignInWithPasswordAsync(string email, string password)
    {
        var result = await _client.SignInWithPasswordAsync(email, password);
        // A failed sign-in returns before FreshSignIn, so no prompt is raised.
        if (result is ApiResult<Session>.Error e) return new ApiResult<bool>.Error(e.Message, e.Status, e.Offline);
        // Raised before identity loads, keyed on the new session's user id.
        NoteFreshSignIn();
        await LoadIdentityAsync(offlineIsOk: false);
        // An Offline or SignedOut result after a successful sign-in is reported as an error.
        return State == AuthState.SignedIn
            ? new ApiResult<bool>.Ok(true)
            : new ApiResult<bool>.Error("Signed in, but your account details couldn't be loaded. Please try again.", null, false);
    }

    /// <summary>
    /// Loads profile + brand + roles + TOTP status.
    ///
    /// A 401 here means a dead token — but the dead token may have been refreshed while the call
    /// was in flight (sign-in already did exactly that), so blindly refreshing would race, possibly
    /// rotate the refresh token out from under us, and leave the app holding something it then
    /// clears. Instead: refresh through SupabaseClient's single-flight path only if the token is
    /// still the one we used, and re-load once. A second 401 is a genuine dead end.
    /// </summary>
    public Task LoadIdentityAsync(bool offlineIsOk = true) => LoadIdentityCoreAsync(offlineIsOk, retried: false);

    private async Task LoadIdentityCoreAsync(bool offlineIsOk, bool retried)
    {
        // Captured before the calls so the 401 path can tell whether someone else already
        // refreshed.
        var tokenUsed = _client.Session?.AccessToken;
        // Read before Profile is replaced below; sameUser depends on the old value.
        var previousUser = Profile?.UserId;

        // The two reads are independent — /me/capabilities does not wait for /me. Firing them in
        // parallel saves a whole round trip of launch time.
        var meTask  = Svc.People.CallAsync<MeResponse>("me");
        var capTask = Svc.Manage.CallAsync<Capabilities>("me.capabilities");
        await Task.WhenAll(meTask, capTask);

        var me = await meTask;
        if (me is ApiResult<MeResponse>.Ok meOk)
        {
            var sameUser = previousUser is not null && previousUser == meOk.Value.Profile?.UserId;

            // Safe to read .Result here because WhenAll has completed.
            var caps = capTask.Result as ApiResult<Capabilities>.Ok;
            // A capabilities failure while `me` succeeded would otherwise leave a staff session
            // with every admin page and action dead and nothing to say why. One retry absorbs the
            // transient case (a connection torn down just before we looked); a genuine failure is
            // then LOUD.
            caps ??= await Svc.Manage.CallAsync<Capabilities>("me.capabilities") as ApiResult<Capabilities>.Ok;
            if (caps is null)
                Log.Warn("me.capabilities failed twice — keeping the last known capabilities for this user");

            Profile      = meOk.Value.Profile;
            Brand        = meOk.Value.Brand;
            Location     = meOk.Value.Location;
            Roles        = meOk.Value.Roles;
            TotpEnrolled = meOk.Value.TotpEnrolled;
            // Two different failures, two different answers — do not conflate them:
            //  • same user, caps call failed → keep what we had. Clearing would leave an admin
            //    holding `isAdmin == false` after a transient blip, with no sign they are signed
            //    out: pages lock silently and Settings offers no "Switch portal".
            //  • different user → nothing is knowable yet, and inheriting the previous account's
            //    grants would be wrong, so start from none.
            Capabilities = caps?.Value ?? (sameUser ? Capabilities : Capabilities.None);
            // Set after every identity field, so bindings that react to SignedIn see a complete
            // identity.
            State        = AuthState.SignedIn;
            ProfileChanged?.Invoke();                    // a freshly fetched profile must notify IsStaffish/IsAdmin too
            // Remember the last successful sign-in so the login form can pre-fill the email after a
            // sign-out.
            Svc.Settings.LastSignedInEmail = Profile?.Email ?? Svc.Settings.LastSignedInEmail;
            Svc.Settings.Save();
            return;
        }

        var err = (ApiResult<MeResponse>.Error)me;
        // The retried flag limits this to one refresh and one reload; a second 401 falls through.
        if (err.Status == 401 && _client.Session is not null && !retried)
        {
            // Single-flight; gated on the exact token we used, so a concurrent refresh that already
            // succeeded (common after sign-in) is reused instead of raced.
            var outcome = await _client.RefreshAsync(force: true, onlyIfAccessTokenUnchanged: tokenUsed);
            if (outcome is SupabaseClient.RefreshOutcome.Fresh or SupabaseClient.RefreshOutcome.WasBusy)
            {
                await LoadIdentityCoreAsync(offlineIsOk, retried: true);
                return;
            }
            if (outcome is SupabaseClient.RefreshOutcome.Offline)
            {
                State = AuthState.Offline;
                return; // cached snapshot stays; authorization is server-side regardless
            }
            // Revoked / NoSession: fall through.
        }
        // A remaining session means the user is still signed in without a fresh identity, which
        // shows as Offline.
        State = _client.Session is not null ? AuthState.Offline : AuthState.SignedOut;
    }

    /// <summary>
    /// Scoped, local sign-out: Supabase scope=local revokes only this
    /// session, never account-wide. Clears cached data in memory and on disk so the next
    /// sign-in (possibly another user) starts clean.
    /// </summary>
    public async Task SignOutAsync()
    {
        // Wipe the signing-out user's own cache while `_client.Session` still resolves to them
        // (SignOutAsync clears the session first, which would rescope the disk cache too late to
        // find anything) — so a shared machine can't surface the previous account's read models
        // after sign-out.
        Svc.Cache.ClearForCurrentUser();
        await _client.SignOutAsync();
        ClearIdentity();
    }

    private void ClearIdentity()
    {
        // Must run before Profile is cleared. Once the session is gone, UserId falls back to
        // Profile.UserId, and that keeps this aimed at the same user's directory.
        Svc.Cache.ClearForCurrentUser(); // current signed-in user's disk cache
        Profile = null;
        Brand = null;
        Location = null;
        Roles = Array.Empty<string>();
        Capabilities = Capabilities.None;
        TotpEnrolled = false;
        // Set last, so anything reacting to SignedOut sees an already-empty identity.
        State = AuthState.SignedOut;
    }
}
