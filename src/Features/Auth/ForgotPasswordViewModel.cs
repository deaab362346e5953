using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Auth;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Auth;


/// <summary>
/// Four-step account recovery inside the sign-in screen (a product decision:
/// the API's "forgot your password" flow has three steps, with the email
/// asked for in step 1; the recovery card has FOUR). The access_token that
/// /auth/verify returns in this flow is NOT a sign-in: it is kept separately
/// and only unlocks /auth/password; identity and profile arrive in
/// step 4.
/// </summary>
public sealed partial class ForgotPasswordViewModel : ViewModelBase
{
    private const int ResendCooldownSeconds = 60;

    private readonly SignInViewModel _host;
    private Session? _recovery;

    public ForgotPasswordViewModel(SignInViewModel host, string? email)
    {
        _host = host;
        _email = email ?? "";
    }

    // Ordered as in the API: recover (email) → verify (code) → password (new one).
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(IsEmailStep), nameof(IsCodeStep), nameof(IsNewPasswordStep), nameof(IsDoneStep),
        nameof(StepText), nameof(ShowBack), nameof(BackText), nameof(Step2Reached), nameof(Step3Reached), nameof(Step4Reached))]
    private ResetStep _step;

    // Checklist for the new password — the same one as at sign-up.
    public PasswordChecklistViewModel Checklist { get; } = new();

    public bool IsEmailStep => Step == ResetStep.Email;
    public bool IsCodeStep => Step == ResetStep.Code;
    public bool IsNewPasswordStep => Step == ResetStep.NewPassword;
    public bool IsDoneStep => Step == ResetStep.Done;

    /// <summary>
    /// The zero-based step number plus one, out of 4.
    /// </summary>
    public string StepText => Loc.T("auth-entry.step_of", (int)Step + 1, 4);
    /// <summary>
    /// These comparisons depend on the ResetStep values being ordered Email &lt; Code &lt;
    /// NewPassword &lt; Done.
    /// </summary>
    public bool Step2Reached => Step >= ResetStep.Code;
    public bool Step3Reached => Step >= ResetStep.NewPassword;
    public bool Step4Reached => Step >= ResetStep.Done;
    /// <summary>
    /// There is no way back from Done; Continue is the only way out.
    /// </summary>
    public bool ShowBack => Step != ResetStep.Done;
    // On the new-password step "Back" really cancels (it deletes the
    // recovery token), so the label must not say "Back" there.
    public string BackText =>
        Loc.T(Step == ResetStep.NewPassword ? "auth-entry.cancel" : "auth-entry.back");

    [ObservableProperty, NotifyCanExecuteChangedFor(
        nameof(SendCodeCommand), nameof(ResendCommand), nameof(VerifyCommand),
        nameof(SaveCommand), nameof(ContinueCommand), nameof(BackCommand))]
    private bool _isBusy;

    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _info;

    // Step 1 — email.
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCodeCommand))]
    private string _email;

    partial void OnEmailChanged(string value)
    {
        // Typing clears the error, but not during a request, so edits made while busy don't wipe
        // the message the request sets.
        if (!IsBusy) Error = null;
    }

    // Step 2 — the 6-digit code sent to the email.
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(VerifyCommand))]
    private string _code = "";

    partial void OnCodeChanged(string value)
    {
        // Digits only, at most 6.
        var digits = new string(value.Where(char.IsAsciiDigit).Take(6).ToArray());
        if (digits != value)
        {
            // Setting Code re-enters this handler with the filtered value, so the return avoids a
            // second pass. For example, "12a34567" becomes "123456".
            Code = digits;
            return;
        }
        if (!IsBusy) Error = null;
    }

    // Resend: a local 60s countdown.
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ResendCommand)), NotifyPropertyChangedFor(nameof(ResendText))]
    private int _cooldown;

    private DispatcherTimer? _timer;

    private bool CanSend() => !IsBusy && AuthRules.LooksLikeEmail(Email);

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendCode()
    {
        // The step only advances when the request succeeds. On failure the user stays on the email
        // step with the error.
        if (await RequestCodeAsync()) Step = ResetStep.Code;
    }

    private async Task<bool> RequestCodeAsync()
    {
        IsBusy = true;
        Error = null;
        Info = null;
        try
        {
            var email = Email.Trim().ToLowerInvariant();
            var env = await Api.AuthAsync<bool>(HttpMethod.Post, "recover", new { email });
            if (env is ApiResult<bool>.Error e)
            {
                // 400 without email / 415 / 500 → a message with a way out.
                Error = AuthErrors.For<bool>(env, "auth-entry.forgot.send_failed");
                return false;
            }
            // The trimmed, lower-cased address is written back. CodeBody is derived from Email
            // without automatic notification, so it is raised by hand.
            Email = email;
            OnPropertyChanged(nameof(CodeBody)); // the step 2 body shows the email
            StartCooldown();
            return true;
        }
        catch (Exception ex)
        {
            // Catch-all: an exception outside the ApiResult would leave the button
            // stuck on "Sending…" with no trace.
            Log.Error($"recover failed ({ex.GetType().Name})");
            Error = Loc.T("auth-entry.forgot.send_failed");
            return false;
        }
        finally { IsBusy = false; }
    }

    public string CodeBody => Loc.T("auth-entry.forgot.code.body", Email.Trim());

    // Step 2 — verify with purpose "recovery".
    private bool CanVerify() => !IsBusy && Code.Length == 6;

    [RelayCommand(CanExecute = nameof(CanVerify))]
    private async Task Verify()
    {
        IsBusy = true;
        Error = null;
        Info = null;
        try
        {
            var env = await Api.AuthAsync<Session>(HttpMethod.Post, "verify",
                new { purpose = "recovery", email = Email.Trim().ToLowerInvariant(), code = Code });
            // 401 expired / invalid, 400 already used → the same friendly sentence;
            // 429 no attempts left → the server's message.
            if (env is not ApiResult<Session>.Ok { Value.AccessToken.Length: > 0 } verified)
            {
                // A failed verify and an Ok reply with an empty access token are both treated as a
                // bad code. Offline gets its own text, 429 shows the server's message with
                // bad_code as the fallback, and any other status gets the same friendly bad_code
                // text.
                Error = env is ApiResult<Session>.Error { Offline: true }
                    ? Loc.T("auth-entry.error.offline")
                    : env is ApiResult<Session>.Error { Status: 429 }
                        ? AuthErrors.For<Session>(env, "auth-entry.forgot.bad_code")
                        : Loc.T("auth-entry.forgot.bad_code");
                return;
            }
            var session = verified.Value;
            // When the server sends only a lifetime, it is turned into an absolute Unix time. For
            // example, ExpiresIn 900 gives now + 900 s. An ExpiresAt the server already set is
            // kept as is.
            if (session.ExpiresAt == 0 && session.ExpiresIn > 0)
                session.ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(session.ExpiresIn).ToUnixTimeSeconds();
            // The session is only held here and is not adopted yet. Save is its only user, and
            // Leave or a successful save sets it back to null.
            _recovery = session;

            StopCooldown();
            Step = ResetStep.NewPassword;
        }
        catch (Exception ex)
        {
            Log.Error($"recovery verify failed ({ex.GetType().Name})");
            Error = Loc.T("auth-entry.forgot.bad_code");
        }
        finally { IsBusy = false; }
    }

    public string ResendText =>
        Cooldown > 0 ? Loc.T("auth-entry.forgot.resend_in", Cooldown) : Loc.T("auth-entry.forgot.resend");

    private bool CanResend() => !IsBusy && Cooldown == 0;

    [RelayCommand(CanExecute = nameof(CanResend))]
    private async Task Resend()
    {
        // Resending clears the code already typed: the earlier codes are
        // invalidated, and pasting an old one only piles up "wrong attempt"
        // until the 429 (a product decision).
        Code = "";
        // Code is cleared before the request, so it stays empty even if the resend fails. The
        // "resent" note appears only on success.
        if (await RequestCodeAsync()) Info = Loc.T("auth-entry.forgot.resent");
    }

    // Step 2 → back to the email to correct it and ask for a code again. The
    // countdown keeps running.
    [RelayCommand]
    private void UseDifferentEmail()
    {
        // This command has no CanExecute, so the busy check is done here.
        if (IsBusy) return;
        Code = "";
        Error = Info = null;
        Step = ResetStep.Email;
    }

    private void StartCooldown()
    {
        // Starting again always resets to the full 60 s, even while a countdown is still running.
        Cooldown = ResendCooldownSeconds;
        // The timer is created once and reused. A second timer would make the countdown tick twice
        // per second after a resend.
        _timer ??= new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) =>
        {
            if (Cooldown > 0) Cooldown--;
            if (Cooldown == 0) _timer?.Stop();
        });
        _timer.Start();
    }

    private void StopCooldown()
    {
        _timer?.Stop();
        Cooldown = 0;
    }

    // Step 3 — new password (no "current password": in a reset the code
    // proves the identity, unlike the signed-in change in the profile).
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private string _newPassword = "";
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private string _confirmPassword = "";

    partial void OnNewPasswordChanged(string value)
    {
        Checklist.Update(value, ConfirmPassword);
        if (!IsBusy) Error = null;
    }

    partial void OnConfirmPasswordChanged(string value)
    {
        Checklist.Update(NewPassword, value);
        if (!IsBusy) Error = null;
    }

    private bool CanSave() => !IsBusy && Checklist.AllMet;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task Save()
    {
        // Both checks repeat the rules at execution time, independent of the checklist state that
        // enabled the button.
        if (NewPassword != ConfirmPassword)
        {
            Error = Loc.T("auth-entry.error.passwords_differ");
            return;
        }
        if (!AuthRules.PasswordOk(NewPassword))
        {
            Error = Loc.T("auth-entry.error.password_rules");
            return;
        }
        // Without a verified recovery session there is nothing to authorise the change, so the
        // flow restarts at the email step.
        if (_recovery is null) { Step = ResetStep.Email; return; }

        IsBusy = true;
        Error = null;
        try
        {
            // The password is changed with the ISOLATED recovery session: the
            // active session is not touched until the change succeeds.
            var env = await RecoveryApi.SetPasswordAsync(_recovery.AccessToken, NewPassword);
            if (env is ApiResult<bool>.Error se)
            {
                // A 401 here means the recovery token was refused, so the user is told the reset
                // expired rather than given a generic save error.
                Error = se.Status == 401 ? Loc.T("auth-entry.forgot.expired")
                    : AuthErrors.For<bool>(env, "auth-entry.forgot.save_failed");
                return;
            }

            // New password accepted → the recovery session is adopted as the
            // active one.
            Api.AdoptSession(_recovery);
            Auth.NoteFreshSignIn();
            _recovery = null;
            NewPassword = ConfirmPassword = "";
            Step = ResetStep.Done;
        }
        catch (Exception ex)
        {
            Log.Error($"password update failed ({ex.GetType().Name})");
            Error = Loc.T("auth-entry.forgot.save_failed");
        }
        finally { IsBusy = false; }
    }

    // Step 4 — sign in: the identity is loaded with the already adopted session. If
    // that fails, it goes back to the normal form with a notice (unless offline).
    private bool CanContinue() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanContinue))]
    private async Task Continue()
    {
        IsBusy = true;
        Error = null;
        try
        {
            await Auth.LoadIdentityAsync(offlineIsOk: false);
            // The return still runs the finally, so IsBusy is reset before the host takes over.
            if (Auth.State == AuthState.SignedIn) { _host.NotifySignedIn(); return; }
        }
        catch (Exception ex)
        {
            Log.Error($"post-reset identity load failed ({ex.GetType().Name})");
        }
        finally { IsBusy = false; }

        // When offline, the user stays on the done step with an error and can retry. Any other
        // failure sends them back to the normal form.
        if (Auth.State == AuthState.Offline)
        {
            Error = Loc.T("auth-entry.error.offline");
            return;
        }
        Leave();
        // The entry error is set after Leave has switched to the entry form.
        _host.Entry.Error = Loc.T("auth-entry.forgot.continue_failed");
    }

    private bool CanBack() => !IsBusy;

    // Code → Email clears the code; from the other steps it goes back to the start — and
    // on the password step the recovery token is destroyed.
    [RelayCommand(CanExecute = nameof(CanBack))]
    private void Back()
    {
        Error = Info = null;
        if (Step == ResetStep.Code)
        {
            Code = "";
            Step = ResetStep.Email;
            return;
        }
        Leave();
    }

    private void Leave()
    {
        StopCooldown();
        _recovery = null;
        NewPassword = ConfirmPassword = "";
        var email = Email;
        // The address is passed on only if it looks like an email. Otherwise the entry form gets
        // null.
        _host.ShowEntry(AuthRules.LooksLikeEmail(email) ? email.Trim() : null);
    }

    /// <summary>
    /// Preview/design — the --design=forgot-* scenarios.
    /// </summary>
    internal void ApplyDesignData(string scenario)
    {
        switch (scenario)
        {
            case "forgot-code":
                OnPropertyChanged(nameof(CodeBody));
                // In design mode there is no request to start the countdown.
                Code = "4821";
                Cooldown = 42;
                Step = ResetStep.Code;
                break;
            case "forgot-password":
                Step = ResetStep.NewPassword;
                NewPassword = "Bluebell#2026";
                ConfirmPassword = "Bluebell#2026";
                break;
            case "forgot-done":
                Step = ResetStep.Done;
                break;
        }
    }
}
