/*
 * Drives the sign-in card and the second-step screens through their view models against the shared
 * test backend, checking outcomes in its store, outbox and session token. Helpers create throwaway
 * accounts, start a root already on the sign-in screen, read mailed codes from the outbox and
 * compute authenticator codes, and each test chains them. Every account a test creates has a fresh
 * random id, so tests can share the one store without clashing. The Google tests put a curl script
 * first on PATH as the xdg-open browser, and the last two tests check pure card rules and view
 * bindings without a backend flow.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using OtpNet;
using Xunit;
using ZalvoVo.Backend;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Auth;
using ZalvoVo.Desktop.Core.Auth.Google;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Platform;
using ZalvoVo.Desktop.Features.Auth;
using ZalvoVo.Desktop.Features.Auth.SecondStep;
using ZalvoVo.Desktop.Features.SystemGates;
using ZalvoVo.Desktop.ViewModels;
using ZalvoVo.Desktop.Views.Shell;

namespace ZalvoVo.Tests;

/// <summary>Forgot password, setup code, the second step, Google staff sign-in (from the sign-in screen).</summary>
public class AuthExtrasTests
{
    /// <summary>
    /// Every test reads and writes this one store, so rows left by earlier tests stay visible to
    /// later ones.
    /// </summary>
    internal static Store Db => Harness.Backend.Store;

    /// <summary>A fresh account of one role (no password when <paramref name="password"/> is null).</summary>
    internal static string NewAccount(string role, string method = "none", string? password = "Start#2026", bool setupDone = true)
    {
        // The random id keeps both the user row and the derived email unique across repeated runs
        // against the same store.
        var id = Guid.NewGuid().ToString();
        var email = $"{role}-{id[..8]}@nursery.test";
        Db.Insert("auth_users", new JsonObject { ["id"] = id, ["email"] = email, ["password"] = password, ["phone"] = "+447700900555" });
        // The profile mirrors the auth row and carries the role, the parent two-step method and
        // the setup flag that the sign-in flow branches on.
        Db.Insert("profiles", new JsonObject
        {
            ["user_id"] = id, ["email"] = email, ["display_name"] = "Robin", ["full_name"] = "Robin Test",
            ["brand_id"] = "10000000-0000-4000-8000-000000000001", ["phone_number"] = "+447700900555",
            ["roles"] = new JsonArray(role), ["permissions"] = new JsonArray(), ["parent_2fa_method"] = method,
            ["mfa_required"] = false, ["has_completed_setup"] = setupDone, ["status"] = "active",
        });
        return email;
    }

    /// <summary>
    /// Looks the user id up from the profile row by email, so callers only need the address
    /// NewAccount returned.
    /// </summary>
    internal static string UserId(string email) => Store.Text(Db.Find("profiles", "email", email)!["user_id"])!;

    /// <summary>
    /// Base32-decodes the secret and computes the current code with OtpNet's defaults of a
    /// 30-second step and six digits.
    /// </summary>
    internal static string Totp(string secret) => new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp();

    /// <summary>The six-digit code of the newest outbox message of a kind to an address.</summary>
    internal static async Task<string> OutboxCode(string kind, string to, int after = 0)
    {
        // Skipping the first after messages ignores mail sent before the caller took its count, so
        // a stale code from an earlier sign-in can't satisfy the wait.
        await Harness.WaitUntil(() => Harness.Backend.Outbox.Messages.Skip(after).Any(m => m.Kind == kind && m.To == to));
        // Takes the first run of six digits in the newest matching message's text as the code.
        return Regex.Match(Harness.Backend.Outbox.Last(kind, to)!.Text, @"\d{6}").Value;
    }

    /// <summary>A root started signed out, on the sign-in screen.</summary>
    internal static async Task<(RootViewModel Root, SignInViewModel SignIn)> AtSignIn()
    {
        // Sign out before building the root so StartAsync finds no session and routes to the
        // sign-in screen.
        Harness.InitApp();
        await Svc.Auth.SignOutAsync();
        var root = Harness.NewRoot();
        await root.StartAsync();
        await Harness.WaitUntil(() => root.Current is SignInViewModel);
        return (root, (SignInViewModel)root.Current);
    }

    internal static async Task SignIn(SignInViewModel signIn, string email, string password)
    {
        signIn.Entry.Email = email;
        signIn.Entry.Password = password;
        await signIn.Entry.SignInCommand.ExecuteAsync(null);
    }

    internal static async Task<T> Step<T>(RootViewModel root) where T : class
    {
        // Returns once the root shows the second-step host and the host's inner screen is of type
        // T.
        await Harness.WaitUntil(() => (root.Current as SecondStepHostViewModel)?.Current is T);
        // The cast goes through object because T is only constrained to a class.
        return (T)(object)((SecondStepHostViewModel)root.Current).Current!;
    }

    internal static async Task Passes(MfaChallengeViewModel challenge, string secret, RootViewModel root)
    {
        challenge.Code = Totp(secret);
        await challenge.VerifyCommand.ExecuteAsync(null);
        // A right code ends the second step and the root moves on to the shell.
        await Harness.WaitUntil(() => root.Current is ShellViewModel);
    }

    [AvaloniaFact]
    public async Task Forgot_password_resets_with_the_mailed_code_and_signs_in()
    {
        var email = NewAccount("parent");
        var (root, signIn) = await AtSignIn();
        signIn.Entry.Email = email;
        signIn.Entry.OpenForgotCommand.Execute(null);
        var forgot = Assert.IsType<ForgotPasswordViewModel>(signIn.Current);

        await forgot.SendCodeCommand.ExecuteAsync(null);
        Assert.True(forgot.IsCodeStep, forgot.Error);
        // Right after a send the cooldown starts at 60 and resending stays disabled until it runs
        // out.
        Assert.Equal(60, forgot.Cooldown);
        Assert.False(forgot.ResendCommand.CanExecute(null));
        var code = await OutboxCode("email", email);

        // Picks a code sure to be wrong: if the mailed code happens to be 000000 the test uses
        // 111111, otherwise 000000.
        forgot.Code = code == "000000" ? "111111" : "000000";
        await forgot.VerifyCommand.ExecuteAsync(null);
        Assert.Equal(Loc.T("auth-entry.forgot.bad_code"), forgot.Error);

        forgot.Code = code;
        await forgot.VerifyCommand.ExecuteAsync(null);
        Assert.True(forgot.IsNewPasswordStep);
        forgot.NewPassword = forgot.ConfirmPassword = "Bluebell#2026";
        await forgot.SaveCommand.ExecuteAsync(null);
        Assert.True(forgot.IsDoneStep, forgot.Error);
        await forgot.ContinueCommand.ExecuteAsync(null);

        await Harness.WaitUntil(() => root.Current is ShellViewModel);
        // A non-null result shows the backend now accepts the new password.
        Assert.NotNull(Harness.Backend.Auth.CheckPassword(email, "Bluebell#2026"));
    }

    [AvaloniaFact]
    public async Task Setup_code_sets_the_password_and_signs_in()
    {
        // No password and unfinished setup make the password sign-in fail in a way that offers the
        // setup-code path.
        var email = NewAccount("parent", password: null, setupDone: false);
        // Seeds an unused setup code for the account, which the screen must accept in lower case
        // with a hyphen.
        Db.Insert("auth_codes", new JsonObject { ["user_id"] = UserId(email), ["purpose"] = "setup", ["code"] = "K7QM4RTX", ["used_at"] = null });
        var (root, signIn) = await AtSignIn();
        await SignIn(signIn, email, "anything");
        Assert.True(signIn.Entry.ErrorOffersSetup);
        signIn.Entry.OpenSetupCommand.Execute(null);
        var setup = Assert.IsType<SetupCodeViewModel>(signIn.Current);
        Assert.Equal(email, setup.Identifier);

        // Differs from the stored code only in its last character, so the rejection isn't down to
        // case or the hyphen.
        setup.Code = "k7qm-4rtz";
        await setup.VerifyCommand.ExecuteAsync(null);
        Assert.Equal(Loc.T("auth-entry.setup.invalid"), setup.Error);

        setup.Code = "k7qm-4rtx";
        await setup.VerifyCommand.ExecuteAsync(null);
        Assert.True(setup.IsPasswordStep, setup.Error);
        // The title is built from the profile's display name, set to Robin by NewAccount.
        Assert.Equal(Loc.T("auth-entry.setup.password.title_named", "Robin"), setup.PasswordTitle);
        setup.Password = setup.ConfirmPassword = "Sunflower#7";
        await setup.CompleteCommand.ExecuteAsync(null);
        Assert.True(setup.IsDoneStep, setup.Error);
        setup.SignInNowCommand.Execute(null);

        await Harness.WaitUntil(() => root.Current is ShellViewModel);
        Assert.True(Db.Find("profiles", "email", email)!["has_completed_setup"]!.GetValue<bool>());
    }

    [AvaloniaFact]
    public async Task Staff_without_an_authenticator_enrols_one_at_sign_in()
    {
        var email = NewAccount("staff");
        var (root, signIn) = await AtSignIn();
        await SignIn(signIn, email, "Start#2026");
        var enrol = await Step<MfaEnrolViewModel>(root);
        // Earlier roots of this test run also answer the sign-in, each starting an enrolment that
        // drops the others' unfinished factors (or clashes on the name). Once they are done, make
        // sure the one on screen is live.
        await Harness.WaitUntil(() => enrol.HasEnrolment || enrol.HasStartError);
        // Lists the account's factor ids as one string so two reads can be compared for change.
        string Factors() => string.Join(",", Db.Where("auth_factors", f => Store.Text(f["user_id"]) == UserId(email)).Select(f => Store.Text(f["id"])));
        // Reads the factor list every half second until two reads in a row match, i.e. other roots
        // have stopped adding or dropping factors.
        for (var seen = ""; seen != Factors();) { seen = Factors(); await Settle(500); }
        // If this screen has no enrolment, or its factor has since been dropped, retry so the
        // factor on screen is the one left in the store.
        if (enrol.Enrolment is null || Db.Find("auth_factors", "id", enrol.Enrolment.FactorId) is null)
        {
            await enrol.RetryCommand.ExecuteAsync(null);
            await Harness.WaitUntil(() => enrol.HasEnrolment);
        }
        Assert.NotNull(enrol.Qr);

        // Same wrong-code choice as in the forgot-password test, here against the enrolment's own
        // secret.
        enrol.Code = Totp(enrol.Enrolment!.Secret) == "000000" ? "111111" : "000000";
        await enrol.VerifyCommand.ExecuteAsync(null);
        Assert.Equal(Loc.T("auth-mfa.err.wrong_code"), enrol.Error);

        enrol.Code = Totp(enrol.Enrolment!.Secret);
        await enrol.VerifyCommand.ExecuteAsync(null);
        await Harness.WaitUntil(() => root.Current is ShellViewModel);
        Assert.True(Svc.Auth.TotpEnrolled);
        // The access token's payload must now record the raised assurance level aal2.
        Assert.Contains("\"aal\":\"aal2\"", Claims(Svc.Api.Session!.AccessToken));
    }

    /// <summary>Runs the UI jobs for a while.</summary>
    internal static Task Settle(int ms)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        // The timeout is five seconds longer than the wait so the condition, not the timeout, ends
        // it.
        return Harness.WaitUntil(() => DateTime.UtcNow > until, ms + 5000);
    }

    /// <summary>
    /// Returns the decoded JSON payload, the middle part, of a JWT.
    /// </summary>
    internal static string Claims(string jwt)
    {
        // JWT parts use base64url, so '-' and '_' are mapped back to the standard '+' and '/'.
        var b64 = jwt.Split('.')[1].Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four: a 10-character part gets (4 - 10 % 4) % 4 = 2 '=' signs, a
        // 12-character one gets (4 - 0) % 4 = 0.
        return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=')));
    }

    [AvaloniaFact]
    public async Task Enrolled_staff_is_challenged_and_passes_with_a_right_code()
    {
        var (root, signIn) = await AtSignIn();
        // Signs in as a staff account already in the store with a verified authenticator for the
        // secret passed below.
        await SignIn(signIn, "staff@nursery.test", "staff-pass");
        var challenge = await Step<MfaChallengeViewModel>(root);
        // The authenticator-reset offer is only for parents, so a staff challenge hides it.
        Assert.False(challenge.ShowParentReset);
        await Passes(challenge, "STAFFTOTPSEEDAAAAAAAAAAAAAAAAAAA", root);
        Assert.Contains("\"aal\":\"aal2\"", Claims(Svc.Api.Session!.AccessToken));
    }

    [AvaloniaFact]
    public async Task Parent_with_email_codes_passes_with_the_code_sent()
    {
        var email = NewAccount("parent", method: "email");
        var (root, signIn) = await AtSignIn();
        // The count before signing in lets OutboxCode skip any earlier mail to the same address.
        var sent = Harness.Backend.Outbox.Messages.Count;
        await SignIn(signIn, email, "Start#2026");
        var otp = await Step<OtpChallengeViewModel>(root);
        Assert.False(otp.IsSmsChannel);
        var code = await OutboxCode("email", email, sent);

        // Wait for the screen's own send to finish before pressing resend.
        await Harness.WaitUntil(() => otp.IsIdle);
        await otp.ResendCommand.ExecuteAsync(null);
        // Resend inside the cooldown gives a wait message; 30, 29 or 28 seconds are all accepted
        // since a few seconds may pass after the send.
        Assert.Contains(otp.ErrorMessage, new[] { 30, 29, 28 }.Select(s => Loc.T("auth-mfa.otp.wait", s)));

        otp.Code = code;
        await otp.VerifyCommand.ExecuteAsync(null);
        await Harness.WaitUntil(() => root.Current is ShellViewModel);
    }

    [AvaloniaFact]
    public async Task Parent_who_lost_the_authenticator_resets_it_with_an_emailed_code()
    {
        var email = NewAccount("parent", method: "totp");
        // A verified factor with a random secret no one holds means the challenge can only be
        // passed through the reset path.
        Db.Insert("auth_factors", new JsonObject
        {
            ["user_id"] = UserId(email), ["factor_type"] = "totp", ["status"] = "verified", ["friendly_name"] = "Phone",
            ["secret"] = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20)),
        });
        var (root, signIn) = await AtSignIn();
        await SignIn(signIn, email, "Start#2026");
        var challenge = await Step<MfaChallengeViewModel>(root);
        Assert.True(challenge.ShowParentReset);

        await challenge.RequestResetCommand.ExecuteAsync(null);
        Assert.True(challenge.IsResetSentPane, challenge.Error);
        challenge.ResetCode = await OutboxCode("email", email);
        await challenge.ConfirmResetCommand.ExecuteAsync(null);
        Assert.True(challenge.IsResetDonePane, challenge.ResetError);
        challenge.ContinueAfterResetCommand.Execute(null);

        await Harness.WaitUntil(() => root.Current is ShellViewModel);
        // The reset removes all of the account's factors and sets its method back to none.
        Assert.Empty(Db.Where("auth_factors", f => Store.Text(f["user_id"]) == UserId(email)));
        Assert.Equal("none", Store.Text(Db.Find("profiles", "email", email)!["parent_2fa_method"]));
    }

    [AvaloniaFact]
    public async Task Method_picker_saves_a_method_and_enrols_an_authenticator_for_totp()
    {
        var email = NewAccount("parent");
        Harness.InitApp();
        // Signs in through the service directly, with no root, so the picker can be driven on its
        // own host.
        Assert.True((await Svc.Auth.SignInWithPasswordAsync(email, "Start#2026")).IsOk);
        var done = false;
        // The callback only flips done, which the test checks once the picker is closed.
        var host = SecondStepHostViewModel.ForMethodPicker(() => done = true);
        var picker = Assert.IsType<TwoStepMethodViewModel>(host.Current);
        await Harness.WaitUntil(() => picker.Loaded);
        Assert.Equal("none", picker.Current);

        picker.Options.Single(o => o.Key == "sms").ChooseCommand.Execute(null);
        // Choosing sms saves at once; the wait ends when the choice is current and no save is in
        // flight.
        await Harness.WaitUntil(() => picker.Current == "sms" && picker.SavingKey is null);
        Assert.Equal("sms", Store.Text(Db.Find("profiles", "email", email)!["parent_2fa_method"]));

        picker.Options.Single(o => o.Key == "totp").ChooseCommand.Execute(null);
        // Choosing totp starts an authenticator enrolment instead of saving, and the method is
        // saved only after it verifies.
        Assert.True(picker.IsEnrolling);
        await Harness.WaitUntil(() => picker.Enrol.HasEnrolment);
        picker.Enrol.Code = Totp(picker.Enrol.Enrolment!.Secret);
        await picker.Enrol.VerifyCommand.ExecuteAsync(null);
        await Harness.WaitUntil(() => picker.Current == "totp" && picker.SavingKey is null);
        Assert.Equal("totp", Store.Text(Db.Find("profiles", "email", email)!["parent_2fa_method"]));

        picker.DoneCommand.Execute(null);
        Assert.True(done);
    }

    [AvaloniaFact]
    public async Task Two_step_enrol_page_enrols_and_sets_the_method()
    {
        var email = NewAccount("parent");
        Harness.InitApp();
        Assert.True((await Svc.Auth.SignInWithPasswordAsync(email, "Start#2026")).IsOk);
        var shell = new ShellViewModel();
        // Opens the enrol page by its route name inside a shell built without a root.
        shell.Open("two-step-enrol");
        var page = Assert.IsType<TwoStepEnrolPageViewModel>(shell.CurrentPage);
        await Harness.WaitUntil(() => page.Enrol.HasEnrolment);

        page.Enrol.Code = Totp(page.Enrol.Enrolment!.Secret);
        await page.Enrol.VerifyCommand.ExecuteAsync(null);
        await Harness.WaitUntil(() => Store.Text(Db.Find("profiles", "email", email)!["parent_2fa_method"]) == "totp");
        Assert.True(Svc.Auth.TotpEnrolled);
        // Exactly one verified factor shows the enrolment created a single factor for this
        // account.
        Assert.Single(Db.Where("auth_factors", f => Store.Text(f["user_id"]) == UserId(email) && Store.Text(f["status"]) == "verified"));
    }

    /// <summary>An xdg-open that follows the authorize page's redirect, as a browser would.</summary>
    private static void UseCurlAsBrowser()
    {
        // The script goes in a bin folder under the harness home directory.
        var bin = Path.Combine(Harness.Home, "bin");
        var script = Path.Combine(bin, "xdg-open");
        // Returns early if the script exists, so repeated calls don't prepend the folder to PATH
        // again.
        if (File.Exists(script)) return;
        Directory.CreateDirectory(bin);
        // The script fetches the URL, follows redirects and throws the body away, which is enough
        // to complete the redirect chain.
        File.WriteAllText(script, "#!/bin/sh\nexec curl -s -o /dev/null -L \"$1\"\n");
        // Sets the mode to user read, write and execute, and group and other read and execute, so
        // the shell can run it.
        File.SetUnixFileMode(script, (UnixFileMode)0b111_101_101);
        // Putting the folder first makes this xdg-open win over any on the system.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    [AvaloniaFact]
    public async Task Staff_signs_in_with_Google_and_lands_in_the_shell()
    {
        UseCurlAsBrowser();
        var (root, signIn) = await AtSignIn();
        Assert.True(signIn.Entry.ShowGoogleButton);
        await signIn.Entry.GoogleSignInCommand.ExecuteAsync(null);
        Assert.Null(signIn.Entry.GoogleError);
        // Google sign-in lands on the staff account, which still owes its authenticator challenge.
        var challenge = await Step<MfaChallengeViewModel>(root);
        Assert.Equal("staff@nursery.test", Svc.Auth.Profile!.Email);
        await Passes(challenge, "STAFFTOTPSEEDAAAAAAAAAAAAAAAAAAA", root);
    }

    [AvaloniaFact]
    public async Task Google_sign_in_cancelled_or_timed_out_says_so()
    {
        UseCurlAsBrowser();
        var (_, signIn) = await AtSignIn();
        try
        {
            // The environment variable steers the outcome of the Google sign-in; deny must end as
            // a cancellation with its own message.
            Environment.SetEnvironmentVariable("ZALVOVO_GOOGLE_ACCOUNT", "deny");
            await signIn.Entry.GoogleSignInCommand.ExecuteAsync(null);
            Assert.Equal(Loc.T("auth-google.cancelled_in_browser"), signIn.Entry.GoogleError);

            Environment.SetEnvironmentVariable("ZALVOVO_GOOGLE_ACCOUNT", "wait");
            // A flow built by hand allows a two-second browser timeout; Redeem and Adopt throw, so
            // reaching either would fail the test.
            var flow = new GoogleSignInFlow
            {
                ClientId = GoogleAuth.DesktopClientId, Http = new HttpClient(), OpenBrowser = Browser.Open,
                BrowserTimeout = TimeSpan.FromSeconds(2),
                Redeem = (_, _, _) => throw new InvalidOperationException("not reached"),
                Adopt = _ => throw new InvalidOperationException("not reached"),
            };
            // With the wait setting nothing completes, so the flow must give up after
            // BrowserTimeout and report TimedOut.
            var result = await flow.RunAsync(null, null, CancellationToken.None);
            Assert.Equal(GoogleSignInOutcome.TimedOut, result.Outcome);
            Assert.Equal(Loc.T("auth-google.timed_out"), result.Message);
        }
        finally { Environment.SetEnvironmentVariable("ZALVOVO_GOOGLE_ACCOUNT", null); }
    }

    /// <summary>Who owes which second step: by role, by method, fresh or not, and aal2 sessions.</summary>
    [AvaloniaFact]
    public async Task Second_step_follows_role_method_and_session()
    {
        Harness.InitApp();
        // Signs in, drops any pending decision, then evaluates the gate with the given freshness
        // flag.
        async Task<MfaDecision> As(string email, string password, bool fresh)
        {
            Assert.True((await Svc.Auth.SignInWithPasswordAsync(email, password)).IsOk);
            MfaGate.ForgetPending();
            return await MfaGate.EvaluateAsync(fresh);
        }
        // A parent with method none owes no second step; an external account with sms owes a code
        // on that channel.
        Assert.Equal(MfaRequirement.None, (await As(NewAccount("parent"), "Start#2026", true)).Requirement);
        var otp = await As(NewAccount("external", method: "sms"), "Start#2026", true);
        Assert.Equal((MfaRequirement.OtpChallenge, "sms"), (otp.Requirement, otp.OtpChannel));
        // A parent with email codes owes nothing on a non-fresh evaluation, while an hr account
        // without an authenticator must enrol even then.
        Assert.Equal(MfaRequirement.None, (await As(NewAccount("parent", method: "email"), "Start#2026", false)).Requirement);
        Assert.Equal(MfaRequirement.EnrolTotp, (await As(NewAccount("hr"), "Start#2026", false)).Requirement);

        // An enrolled staff session without a second factor (aal1) is challenged even when restored.
        var staff = await As("staff@nursery.test", "staff-pass", false);
        // The gate marks this account as staff type and requires the authenticator challenge.
        Assert.Equal((MfaRequirement.TotpChallenge, true), (staff.Requirement, staff.IsStaffType));
        Assert.Equal(MfaOutcome.Ok, await MfaApi.VerifyExistingAsync(Totp("STAFFTOTPSEEDAAAAAAAAAAAAAAAAAAA")));
        // After a right code raises the session, the same evaluation asks for nothing.
        Assert.Equal(MfaRequirement.None, (await MfaGate.EvaluateAsync(false)).Requirement);
        // A five-digit code is answered with a Failed outcome.
        Assert.IsType<MfaOutcome.Failed>(await MfaApi.VerifyExistingAsync("12345"));
    }

    /// <summary>The sign-in card's own rules: code clean-up, the password checklist, setup identifiers.</summary>
    [AvaloniaFact]
    public void Sign_in_card_rules()
    {
        Harness.InitApp();
        var host = new SignInViewModel();
        // Assigning the code strips the hyphen and upper-cases it, so "newp-2345" becomes
        // "NEWP2345".
        var setup = new SetupCodeViewModel(host, "07700 900123") { Code = "newp-2345" };
        Assert.Equal("NEWP2345", setup.Code);
        Assert.True(setup.VerifyCommand.CanExecute(null));
        // This code holds the characters 0 and I, which are flagged as bad and block verifying.
        setup.Code = "NEWP0I23";
        Assert.True(setup.CodeHasBadChars);
        Assert.False(setup.VerifyCommand.CanExecute(null));

        // The reset code keeps only digits and stops at six, so "12a34567" becomes "123456".
        var forgot = new ForgotPasswordViewModel(host, "a@b.test") { Code = "12a34567" };
        Assert.Equal("123456", forgot.Code);
        forgot.NewPassword = "Bluebell2026";
        forgot.ConfirmPassword = "Bluebell2026";
        // Both passwords match but lack a symbol, so the checklist fails and saving stays
        // disabled.
        Assert.False(forgot.Checklist.HasSymbol);
        Assert.False(forgot.SaveCommand.CanExecute(null));
        forgot.NewPassword = forgot.ConfirmPassword = "Bluebell#2026";
        Assert.True(forgot.Checklist.AllMet);
        forgot.ConfirmPassword = "Bluebell#2025";
        // Changing the confirmation afterwards breaks only the match rule.
        Assert.False(forgot.Checklist.Matches);
    }

    /// <summary>The sign-in card's flows and the second step's screens open with no binding error.</summary>
    [AvaloniaFact]
    public void Auth_views_bind_without_errors()
    {
        Harness.InitApp();
        var setup = new SignInViewModel(); setup.ShowSetup("a@b.test");
        var forgot = new SignInViewModel(); forgot.ShowForgot("a@b.test");
        var screens = new object[]
        {
            new SignInViewModel(), setup, forgot,
            SecondStepHostViewModel.Design("enrol"), SecondStepHostViewModel.Design("enrol-done"),
            SecondStepHostViewModel.Design("challenge-parent"), SecondStepHostViewModel.Design("reset-sent"),
            SecondStepHostViewModel.Design("otp-sms"), SecondStepHostViewModel.Design("picker"),
            SecondStepHostViewModel.Design("picker-enrol"), SecondStepHostViewModel.Design("check-failed"),
            new TwoStepEnrolPageViewModel(), new SystemGateViewModel(GateKind.LaunchLock, null, () => { }),
        };
        // Drains errors collected so far so only the windows below are counted.
        Harness.TakeBindingErrors();
        foreach (var vm in screens)
        {
            var window = new Window { Content = vm, Width = 1200, Height = 800 };
            window.Show();
            // Running the pending UI jobs lets the window lay out and bind its content before it
            // is closed.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            window.Close();
        }
        var errors = Harness.TakeBindingErrors();
        // The failure message lists every binding error, one per line.
        Assert.True(errors.Count == 0, string.Join("\n", errors));
    }
}
