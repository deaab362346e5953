/*
 * Checks sign-in and session handling against the Harness backend: form errors, each role's shell,
 * sign-out, session restore at start, offline handling and realtime updates. StartSignedOutAsync
 * signs out and starts a new RootViewModel, whose first screen must then be the sign-in form.
 * Other tests sign in directly through Harness.SignInAsync. Outages are made with StopBackendAsync
 * and are undone with RestartBackend in a finally block in each test that makes one.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Xunit;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Auth;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Features.Auth;
using ZalvoVo.Desktop.ViewModels;
using ZalvoVo.Desktop.ViewModels.Shell;
using ZalvoVo.Desktop.Views.Shell;

namespace ZalvoVo.Tests;

public class SignInTests
{
    private static async Task<(RootViewModel Root, SignInViewModel SignIn)> StartSignedOutAsync()
    {
        Harness.InitApp();
        await Svc.Auth.SignOutAsync();
        var root = Harness.NewRoot();
        await root.StartAsync();
        // IsType fails the test unless the first screen is sign-in, and returns it typed.
        return (root, Assert.IsType<SignInViewModel>(root.Current));
    }

    private static async Task SignInWithFormAsync(SignInViewModel signIn, string email, string password)
    {
        signIn.Entry.Email = email;
        signIn.Entry.Password = password;
        await signIn.Entry.SignInCommand.ExecuteAsync(null);
    }

    [AvaloniaFact]
    public async Task Parent_signs_in_with_password_and_lands_in_the_shell()
    {
        var (root, signIn) = await StartSignedOutAsync();
        await SignInWithFormAsync(signIn, "parent@nursery.test", "parent-pass");

        await Harness.WaitUntil(() => root.Current is ShellViewModel);
        var shell = (ShellViewModel)root.Current;
        Assert.Equal(AuthState.SignedIn, Svc.Auth.State);
        Assert.Contains("parent", Svc.Auth.Roles);
        // The subtitle is the brand name of the signed-in parent's setting.
        Assert.Equal("Little Acorns", shell.UserSubtitle);
        Assert.False(string.IsNullOrEmpty(shell.UserName));
    }

    /// <summary>Each role's shell: its name and brand in the corner, the three tabs, and the home it lands on.</summary>
    [AvaloniaFact]
    public async Task Each_role_lands_on_its_home_with_the_tabs_its_features_allow()
    {
        foreach (var role in new[] { "admin", "support", "hr", "staff", "parent", "external" })
        {
            await Harness.SignInAsync(role);
            // A shell is built and disposed for each role in turn.
            using var shell = new ShellViewModel();
            Assert.Equal(new[] { "home", "support", "account" }, shell.Tabs.Select(t => t.Key));
            Assert.Equal(Svc.Auth.Brand!.Name, shell.UserSubtitle);
            Assert.False(string.IsNullOrEmpty(shell.UserName));
            Assert.Equal(role == "parent" ? typeof(ZalvoVo.Desktop.Features.ParentHome.ParentHomePageViewModel)
                : typeof(ZalvoVo.Desktop.Features.Home.HomePageViewModel), shell.CurrentPage!.GetType());
            // Every feature visible to the user either has no role list or includes a role the
            // user holds.
            Assert.All(ZalvoVo.Desktop.Core.Navigation.FeatureCatalog.VisibleTo(Svc.Auth),
                f => Assert.True(f.Meta.Roles.Length == 0 || Svc.Auth.HasAny(f.Meta.Roles)));
        }
    }

    [AvaloniaFact]
    public async Task The_sign_in_form_says_what_is_wrong_and_stays()
    {
        var (root, signIn) = await StartSignedOutAsync();

        // Empty fields give the missing-details error.
        await SignInWithFormAsync(signIn, "", "");
        Assert.Equal(Loc.T("auth-entry.error.missing"), signIn.Entry.Error);

        await SignInWithFormAsync(signIn, "nobody@nursery.test", "whatever");
        Assert.Equal(Loc.T("auth-entry.error.no_account"), signIn.Entry.Error);

        await SignInWithFormAsync(signIn, "parent@nursery.test", "wrong-pass");
        Assert.Equal(Loc.T("auth-entry.error.incorrect"), signIn.Entry.Error);

        // None of the failures leave the sign-in screen or sign the user in.
        Assert.Same(signIn, root.Current);
        Assert.Equal(AuthState.SignedOut, Svc.Auth.State);
    }

    [AvaloniaFact]
    public async Task Sign_out_returns_to_sign_in_and_revokes_the_session()
    {
        var (root, signIn) = await StartSignedOutAsync();
        await SignInWithFormAsync(signIn, "parent@nursery.test", "parent-pass");
        await Harness.WaitUntil(() => root.Current is ShellViewModel);
        // The refresh token is kept so that its revocation can be checked after sign-out.
        var refresh = Svc.Api.Session!.RefreshToken;
        // A cache entry is planted so the test can see that sign-out clears the cache.
        Svc.Cache.Save("probe", new[] { 1 });

        var shell = (ShellViewModel)root.Current;
        // Not awaited yet, because sign-out waits on the confirm dialog.
        var signOut = shell.SignOutCommand.ExecuteAsync(null);
        await Harness.WaitUntil(() => shell.Dialog is not null);
        shell.Dialog!.ConfirmCommand.Execute(null);
        await signOut;

        await Harness.WaitUntil(() => root.Current is SignInViewModel);
        Assert.Null(Svc.Cache.TryLoad<int[]>("probe"));
        Assert.Null(Svc.Api.Session);
        // The backend no longer accepts the old refresh token.
        Assert.Null(Harness.Backend.Auth.Refresh(refresh));
    }

    [AvaloniaFact]
    public async Task A_stored_session_is_restored_at_start_and_a_revoked_one_lands_on_sign_in()
    {
        await Harness.SignInAsync("parent");
        var root = Harness.NewRoot();
        await root.StartAsync();
        await Harness.WaitUntil(() => root.Current is ShellViewModel);

        // Revoking every session makes the stored one fail at the next start.
        Harness.Backend.Auth.RevokeAll(Svc.Auth.UserId!);
        root = Harness.NewRoot();
        await root.StartAsync();
        await Harness.WaitUntil(() => root.Current is SignInViewModel);
    }

    [AvaloniaFact]
    public async Task Offline_at_start_shows_the_offline_screen_and_retry_reaches_the_shell()
    {
        await Harness.SignInAsync("parent");
        await Harness.StopBackendAsync();
        // Declared outside the try block so the retry below can use it after the backend is
        // restarted.
        RootViewModel root;
        try
        {
            root = Harness.NewRoot();
            await root.StartAsync();
            await Harness.WaitUntil(() => root.Current is OfflineViewModel);
        }
        finally { Harness.RestartBackend(); }

        // Retrying once the backend is back moves the root on to the shell.
        await ((OfflineViewModel)root.Current).RetryCommand.ExecuteAsync(null);
        await Harness.WaitUntil(() => root.Current is ShellViewModel);
    }

    [AvaloniaFact]
    public async Task A_dropped_connection_in_the_shell_toasts_and_stays_in_the_shell()
    {
        await Harness.SignInAsync("parent");
        var root = Harness.NewRoot();
        await root.StartAsync();
        await Harness.WaitUntil(() => root.Current is ShellViewModel);
        var shell = (ShellViewModel)root.Current;

        await Harness.StopBackendAsync();
        try
        {
            // Without offlineIsOk, a failed identity load while the backend is down shows the
            // offline toast and sets the state to Offline, but keeps the shell.
            await Svc.Auth.LoadIdentityAsync();
            await Harness.WaitUntil(() => shell.Toasts.Any(t => t.Message == Loc.T("core.offline.toast")));
            Assert.Equal(AuthState.Offline, Svc.Auth.State);
            Assert.Same(shell, root.Current);
        }
        finally { Harness.RestartBackend(); }

        // What the quiet reconnect runs on its timer.
        await Svc.Auth.LoadIdentityAsync(offlineIsOk: true);
        // With the backend back, the quiet reconnect restores SignedIn on the same shell.
        await Harness.WaitUntil(() => Svc.Auth.State == AuthState.SignedIn);
        Assert.Same(shell, root.Current);
    }

    [AvaloniaFact]
    public async Task Offline_sign_in_shows_the_programs_own_message()
    {
        var (_, signIn) = await StartSignedOutAsync();
        await Harness.StopBackendAsync();
        try { await SignInWithFormAsync(signIn, "parent@nursery.test", "parent-pass"); }
        finally { Harness.RestartBackend(); }
        // The form shows the app's own offline message rather than a raw connection error.
        Assert.Equal(Loc.T("auth-entry.error.offline"), signIn.Entry.Error);
    }

    [AvaloniaFact]
    public async Task A_write_reaches_a_realtime_subscriber()
    {
        await Harness.SignInAsync("parent");
        var changed = 0;
        // The count is changed with Interlocked and read with Volatile.Read, so the increment and
        // the read agree whichever thread the callback runs on.
        using var sub = Svc.Realtime.Subscribe("children", () => Interlocked.Increment(ref changed));
        // The test waits for the channel to join before writing, so the change is not sent before
        // the subscription is listening.
        await Harness.WaitUntil(() => Svc.Realtime.JoinedTables.Contains("children"));

        var child = Harness.Backend.Store.Where("children", _ => true).First();
        using var http = new HttpClient();
        // The request carries the anon key and the session's bearer token, as the REST endpoint
        // needs both.
        http.DefaultRequestHeaders.Add("apikey", Svc.Api.AnonKey);
        http.DefaultRequestHeaders.Authorization = new("Bearer", Svc.Api.Session!.AccessToken);
        // The child's status is written back unchanged, or as "active" when it has none, which is
        // enough to produce a change event.
        var res = await http.PatchAsync($"{Svc.Api.BaseUrl}/rest/v1/children?id=eq.{child["id"]}",
            JsonContent.Create(new JsonObject { ["status"] = (string?)child["status"] ?? "active" }));
        Assert.True(res.IsSuccessStatusCode);

        await Harness.WaitUntil(() => Volatile.Read(ref changed) > 0);
    }
}
