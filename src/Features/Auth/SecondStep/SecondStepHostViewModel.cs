using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.ViewModels;
using Avalonia.Threading;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Auth.SecondStep;

/// <summary>
/// The host for the second step of sign-in — the full screen area that replaces the
/// sign-in card until the step is passed. Owns the decision, the current child step and
/// the sign-out confirmation; forwards the child events to the caller.
/// </summary>
public sealed partial class SecondStepHostViewModel : ViewModelBase
{
    // The account being signed in — shown so the user can confirm it is the right one.
    public string SignedInAs { get; }
    public bool HasSignedInAs => !string.IsNullOrWhiteSpace(SignedInAs);

    /// <summary>
    /// SignOutBody is recomputed whenever the child step changes, because its wording depends on
    /// it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SignOutBody))]
    private ViewModelBase? _current;
    [ObservableProperty] private bool _showSignOutConfirm;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConfirmSignOutCommand))] private bool _isSigningOut;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RetryCommand))] private bool _isChecking;
    [ObservableProperty] private bool _checkFailed;

    // The sign-out warning's wording depends on what is on screen: partway through an
    // enrolment, dropping out means the account is missing something it will be asked
    // for at the next sign-in, so the dialog says so — ending the session without
    // enrolling would otherwise be silent.
    public string SignOutBody => Loc.T(Current is MfaEnrolViewModel
                                    || (Current as TwoStepMethodViewModel) is { IsEnrolling: true }
        ? "auth-mfa.signout.body_enrol"
        : "auth-mfa.signout.body");

    /// <summary>
    /// Stays Through for hosts built without a decision, such as the method picker.
    /// </summary>
    public MfaDecision Decision { get; private set; } = MfaDecision.Through;

    public SecondStepHostViewModel(MfaDecision decision, Action onPassed)
    {
        _onPassed = onPassed;
        // The profile's display name is preferred; the decision's email is the fallback.
        SignedInAs = SignedInLine(Svc.Auth.Profile?.DisplayName ?? decision.Email);
        Apply(decision);
    }

    // Host without a decision to apply: the caller sets the step shown.
    private SecondStepHostViewModel(string? signedInName, Action onPassed)
    {
        _onPassed = onPassed;
        SignedInAs = SignedInLine(signedInName);
    }

    /// <summary>
    /// A blank name yields an empty line, which makes HasSignedInAs false.
    /// </summary>
    private static string SignedInLine(string? name) =>
        string.IsNullOrWhiteSpace(name) ? "" : Loc.T("auth-mfa.signed_in_as", name);

    /// <summary>
    /// Open the method picker with no decision to apply; the picker loads its own state.
    /// Passing through raises <paramref name="onDone"/>.
    /// </summary>
    public static SecondStepHostViewModel ForMethodPicker(Action onDone)
    {
        var host = new SecondStepHostViewModel(Svc.Auth.Profile?.DisplayName, onDone);
        var picker = new TwoStepMethodViewModel(host.Pass);
        host.Current = picker;
        // Loading is started without awaiting; design mode skips it so previews make no service
        // calls.
        if (!PageViewModel.DesignMode) _ = picker.LoadAsync();
        return host;
    }

    private void Apply(MfaDecision d)
    {
        Decision = d;
        CheckFailed = false;
        switch (d.Requirement)
        {
            case MfaRequirement.None:
                // Posted rather than called because Apply runs from the constructor; this way the
                // caller's callback runs after construction has returned.
                Dispatcher.UIThread.Post(Pass);
                break;
            case MfaRequirement.EnrolTotp:
                var enrol = new MfaEnrolViewModel(true, Pass);
                Current = enrol;
                if (!PageViewModel.DesignMode) _ = enrol.StartAsync();
                break;
            case MfaRequirement.TotpChallenge:
                Current = new MfaChallengeViewModel(d.IsStaffType, d.Email, Pass);
                break;
            case MfaRequirement.OtpChallenge:
                // Any channel value other than "sms", including null, falls back to email, and the
                // destination shown follows the chosen channel.
                var channel = d.OtpChannel == "sms" ? "sms" : "email";
                var otp = new OtpChallengeViewModel(
                    channel,
                    channel == "sms" ? d.Phone : d.Email, Pass);
                Current = otp;
                if (!PageViewModel.DesignMode) _ = otp.StartAsync();
                break;
            default:
                // An unrecognised requirement leaves no child step, so the failed-check view with
                // Retry is what the user sees.
                Current = null; // CheckFailed view shows instead
                CheckFailed = true;
                break;
        }
    }

    private void Pass()
    {
        // Children, the posted call for no requirement and a later Retry can all reach Pass; the
        // flag makes MarkPassed and the callback run at most once for this host.
        if (_passed) return;
        _passed = true;
        MfaGate.MarkPassed();
        _onPassed();
    }

    private readonly Action _onPassed;
    private bool _passed;

    private bool CanRetry() => !IsChecking;

    [RelayCommand(CanExecute = nameof(CanRetry))]
    private async Task Retry()
    {
        // IsChecking disables Retry so evaluations never overlap; CheckFailed is cleared first so
        // the failed view hides while the check runs.
        IsChecking = true; CheckFailed = false;
        try { Apply(await MfaGate.EvaluateAsync()); }
        finally { IsChecking = false; }
    }

    [RelayCommand] private void AskSignOut() => ShowSignOutConfirm = true;
    [RelayCommand] private void StaySignedIn() => ShowSignOutConfirm = false;

    private bool CanConfirmSignOut() => !IsSigningOut;

    [RelayCommand(CanExecute = nameof(CanConfirmSignOut))]
    private async Task ConfirmSignOut()
    {
        IsSigningOut = true;
        try
        {
            // Abandon an enrol left mid-way.
            if (Current is MfaEnrolViewModel enrol) await enrol.AbandonAsync();
            if (Current is TwoStepMethodViewModel { Enrol: { } pickerEnrol }) await pickerEnrol.AbandonAsync();
            MfaGate.ForgetPending();
            await Svc.Auth.SignOutAsync();
        }
        catch (Exception e) { Log.Error("sign-out from the second step failed", e); }
        finally
        {
            // Runs even when a step above throws: the error is only logged, the busy flag clears
            // so sign-out can be tried again, and the dialog closes.
            IsSigningOut = false;
            ShowSignOutConfirm = false;
        }
    }

    // ---- design-time ----

    public static SecondStepHostViewModel Design(string variant = "enrol")
    {
        var h = new SecondStepHostViewModel("Ava Thompson", () => { });
        switch (variant)
        {
            case "enrol-wrong": h.Current = MfaEnrolViewModel.Design(true, "wrong-code"); break;
            case "enrol-loading": h.Current = MfaEnrolViewModel.Design(true, "loading"); break;
            case "enrol-error": h.Current = MfaEnrolViewModel.Design(true, "start-error"); break;
            case "enrol-done": h.Current = MfaEnrolViewModel.Design(true, "done"); break;
            case "challenge": h.Current = MfaChallengeViewModel.Design(true, "ready"); break;
            case "challenge-parent": h.Current = MfaChallengeViewModel.Design(false, "ready"); break;
            case "challenge-wrong": h.Current = MfaChallengeViewModel.Design(true, "wrong-code"); break;
            case "challenge-verified": h.Current = MfaChallengeViewModel.Design(true, "verified"); break;
            case "reset-sent": h.Current = MfaChallengeViewModel.Design(false, "reset-sent"); break;
            case "reset-done": h.Current = MfaChallengeViewModel.Design(false, "reset-done"); break;
            case "otp-sms": h.Current = OtpChallengeViewModel.Design("sms", "ready"); break;
            case "otp-email": h.Current = OtpChallengeViewModel.Design("email", "ready"); break;
            case "otp-wrong": h.Current = OtpChallengeViewModel.Design("sms", "wrong-code"); break;
            case "otp-exhausted": h.Current = OtpChallengeViewModel.Design("sms", "exhausted"); break;
            case "picker": h.Current = TwoStepMethodViewModel.Design("sms", true); break;
            case "picker-none": h.Current = TwoStepMethodViewModel.Design("none", true); break;
            case "picker-staff": h.Current = TwoStepMethodViewModel.Design("staff", true); break;
            case "picker-loading": h.Current = TwoStepMethodViewModel.Design("loading", true); break;
            case "picker-error": h.Current = TwoStepMethodViewModel.Design("error", true); break;
            // The picker while enrolling.
            case "picker-enrol": h.Current = TwoStepMethodViewModel.Design("enrol", true); break;
            case "checking": h.IsChecking = true; break;
            case "check-failed": h.CheckFailed = true; break;
            case "signout":
                h.Current = MfaEnrolViewModel.Design(true, "ready");
                h.ShowSignOutConfirm = true;
                break;
            default: h.Current = MfaEnrolViewModel.Design(true, "ready"); break;
        }
        return h;
    }
}
