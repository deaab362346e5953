using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.ViewModels;

using ZalvoVo.Desktop.Features.Admin.Visitors;
namespace ZalvoVo.Desktop.Features.Auth.SecondStep;

/// <summary>
/// Drives the set-up-your-app screen: renders the QR and manual key from the
/// server's <c>otpauth://</c> URI and verifies the first code the user types.
/// </summary>
public sealed partial class MfaEnrolViewModel : ViewModelBase
{
    private readonly Action _onEnrolled;
    private readonly Action? _onCancel;
    /// <summary>
    /// This flag ensures _onEnrolled is invoked at most once.
    /// </summary>
    private bool _finished;
    private CancellationTokenSource? _copiedReset;
    /// <summary>
    /// This is set only through the initializer in Design, and it keeps AbandonAsync off the
    /// server.
    /// </summary>
    private bool IsDesign { get; init; }

    public bool Mandatory { get; }

    /// <param name="mandatory"><c>true</c> when MFA is required (no way to go
    /// back); <c>false</c> for optional enrolment.</param>
    /// <param name="onEnrolled">Invoked once the code verifies.</param>
    /// <param name="onCancel">Optional-mode “Not now”; ignored when mandatory.</param>
    public MfaEnrolViewModel(bool mandatory, Action onEnrolled, Action? onCancel = null)
    {
        Mandatory = mandatory;
        _onEnrolled = onEnrolled;
        _onCancel = onCancel;
    }

    [ObservableProperty]
    private bool _isStarting;

    /// <summary>Set when <c>enrolTotp</c> failed; the QR cannot be drawn without it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStartError))]
    private string? _startError;
    public bool HasEnrolment => Enrolment is not null;
    public bool HasStartError => StartError is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasEnrolment), nameof(SecretGrouped), nameof(CodeEntryEnabled))]
    [NotifyCanExecuteChangedFor(nameof(VerifyCommand), nameof(OpenInAppCommand))]
    private TotpEnrolment? _enrolment;

    /// <summary>Rendered from <see cref="Enrolment"/>.<c>Uri</c> on the client,
    /// never fetched — so it encodes the exact same URI the app would paste.</summary>
    [ObservableProperty] private Bitmap? _qr;

    /// <summary>Six digits.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(VerifyCommand))]
    private string _code = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(VerifyCommand))]
    [NotifyPropertyChangedFor(nameof(CodeEntryEnabled), nameof(VerifyLabel))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;
    public bool HasError => Error is not null;

    [ObservableProperty] private bool _hasCodeError;

    /// <summary>Bumped on each wrong code so the shake re-plays on repeats.</summary>
    [ObservableProperty] private int _errorTick;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CodeEntryEnabled))]
    private bool _isDone;

    public bool CodeEntryEnabled => !IsBusy && !IsDone && Enrolment is not null;
    public string VerifyLabel => Loc.T(IsBusy ? "auth-mfa.verifying" : "auth-mfa.enrol.verify");

    [ObservableProperty] private bool _copied;

    /// <summary>
    /// Seconds the device clock is off when the check finds it wrong, otherwise
    /// <c>null</c>. Started by <see cref="StartAsync"/> and settled again in
    /// <see cref="Verify"/> after a wrong code.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasClockSkew), nameof(ClockSkewTitle))]
    private int? _clockSkewSeconds;

    public bool HasClockSkew => ClockSkewSeconds is not null;

    /// <summary>Whether an app can open the enrolment URI; set by
    /// <see cref="StartAsync"/>.</summary>
    [ObservableProperty] private bool _canOpenInApp;

    /// <summary>Cancel is offered only on the optional path.</summary>
    public bool ShowCancel => !Mandatory && _onCancel is not null;

    public string SecretGrouped => Enrolment is { } e ? SecretFormat.Grouped(e.Secret) : "";
    public string Subtitle => Loc.T(Mandatory ? "auth-mfa.enrol.subtitle_required" : "auth-mfa.enrol.subtitle_optional");
    public string ClockSkewTitle => ClockSkewSeconds is { } s ? Loc.T("auth-mfa.clock.title", s) : "";

    // ---- Commands ---------------------------------------------------------------

    [RelayCommand]
    private Task Retry() => StartAsync();

    public async Task StartAsync()
    {
        // A second start while one is running, such as a repeated Retry, is dropped.
        if (IsStarting) return;
        IsStarting = true;
        StartError = null;
        // Clearing Enrolment disables Verify and OpenInApp and hides the old QR until the new
        // result arrives.
        Enrolment = null;
        Qr = null;

        try
        {
            // Both run alongside the enrolment request, so the QR does not wait on them.
            var skewTask = ClockCheck.SkewSecondsIfWrongAsync();
            var handlerTask = AuthenticatorApp.HasHandlerAsync();

            var result = await MfaApi.EnrolTotpAsync();
            if (result is ApiResult<TotpEnrolment>.Ok ok)
            {
                Enrolment = ok.Value;
                Qr = BadgeQr.Render(ok.Value.Uri);
            }
            else
                // The user's fix is the same either way — try again.
                StartError = result.ErrorMessage ?? Loc.T("auth-mfa.enrol.start_failed");

            // Awaited after the enrolment result, so the clock warning and open-in-app flag are
            // set even when enrolment failed.
            ClockSkewSeconds = await skewTask;
            CanOpenInApp = await handlerTask;
        }
        finally
        {
            // Cleared in finally so a failed or thrown start still lets Retry run again.
            IsStarting = false;
        }
    }

    /// <summary>
    /// Only the length is checked; exactly six characters enables Verify.
    /// </summary>
    private bool CanVerify() => !IsBusy && !IsDone && Enrolment is not null && Code.Length == 6;

    /// <summary>
    /// Publish the challenge and verify the code as one server action. On a
    /// wrong code the clock is checked, since a skewed device clock is a
    /// common cause.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanVerify))]
    private async Task Verify()
    {
        // Captured before the await, so the factor verified is the one the code was typed for,
        // even if a retry replaces Enrolment meanwhile.
        var enrolment = Enrolment;
        if (enrolment is null) return;
        IsBusy = true;
        Error = null;
        HasCodeError = false;

        try
        {
            var outcome = await MfaApi.ChallengeAndVerifyAsync(enrolment.FactorId, Code);
            if (outcome is MfaOutcome.Passed)
            {
                // The 1100 ms pause lets the success view show before Finish hands over. A
                // user-triggered Finish during the pause is allowed, and the _finished guard keeps
                // the callback to one call.
                IsDone = true;                  // success surface replaces the form
                await Task.Delay(1100);
                Finish();
                return;
            }
            // A cancelled outcome leaves no error and keeps the typed code. The finally block
            // still clears IsBusy.
            if (outcome is not MfaOutcome.Failed failed) return;   // cancelled

            Error = failed.Message;
            HasCodeError = true;
            ErrorTick++;
            Code = "";

            if (failed.WrongCode)
                // Awaited, so a wrong code can be explained by a skewed clock.
                ClockSkewSeconds ??= await ClockCheck.SkewSecondsIfWrongAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <remarks>
    /// Does nothing until the code has verified, and runs only once.
    /// </remarks>
    [RelayCommand]
    private void Finish()
    {
        if (_finished || !IsDone) return;
        _finished = true;
        _onEnrolled();
    }

    [RelayCommand(CanExecute = nameof(HasEnrolment))]
    private void OpenInApp()
    {
        if (Enrolment is { } e && !AuthenticatorApp.TryOpen(e.Uri))
            Error = Loc.T("auth-mfa.enrol.open_failed");
    }

    // ---- Abandonment ------------------------------------------------------------

    [RelayCommand(CanExecute = nameof(ShowCancel))]
    private async Task Cancel()
    {
        // This check also holds when the method is invoked directly rather than through the
        // command.
        if (!ShowCancel) return;
        // Awaited first, so the pending factor is dropped before the cancel callback navigates
        // away.
        await AbandonAsync();
        _onCancel?.Invoke();
    }

    /// <summary>
    /// Drops the pending factor when the user leaves before verifying.
    /// Best-effort — failures are ignored.
    /// </summary>
    public async Task AbandonAsync()
    {
        // There is nothing to drop once verified or before an enrolment exists. Design instances
        // never call the server, and errors are swallowed so leaving always proceeds.
        if (IsDone || Enrolment is null || IsDesign) return;
        try { await MfaApi.UnenrolUnverifiedAsync(); }
        catch { }
    }

    // ---- Secret copy ------------------------------------------------------------

    /// <summary>
    /// Shows the copied confirmation for a moment; a later copy cancels the
    /// pending reset rather than racing it.
    /// </summary>
    public async void MarkCopied()
    {
        Copied = true;
        // Cancelling the earlier delay makes it throw instead of clearing Copied. Copies at 0 s
        // and 1 s leave the confirmation showing until 2.6 s.
        _copiedReset?.Cancel();
        var cts = _copiedReset = new CancellationTokenSource();
        try
        {
            await Task.Delay(1600, cts.Token);
            Copied = false;
        }
        catch (TaskCanceledException) { /* a later copy re-armed us. */ }
    }

    // ---- Design harness ---------------------------------------------------------

    /// <remarks>Static data, no real enrolment.</remarks>
    public static MfaEnrolViewModel Design(bool mandatory = true, string state = "ready")
    {
        // A mandatory design instance gets no cancel callback, so ShowCancel is false as in the
        // real required flow.
        var vm = new MfaEnrolViewModel(mandatory, () => { }, mandatory ? null : () => { }) { IsDesign = true };
        switch (state)
        {
            case "loading":
                vm.IsStarting = true;
                break;
            case "start-error":
                vm.StartError = Loc.T("auth-mfa.enrol.start_failed");
                break;
            case "done":
                vm.Enrolment = new TotpEnrolment("design-factor", "JBNLP9EKEHLU2YDTXV5HFRTRGT0MHGYI",
                    "otpauth://totp/Eltador%20Hub:user%40example.org?secret=JBNLP9EKEHLU2YDTXV5HFRTRGT0MHGYI&issuer=Eltador%20Hub&algorithm=SHA1&digits=6&period=30");
                vm.Qr = BadgeQr.Render(vm.Enrolment.Uri);
                vm.IsDone = true;
                break;
            default:
                vm.Enrolment = new TotpEnrolment("design-factor", "JBNLP9EKEHLU2YDTXV5HFRTRGT0MHGYI",
                    "otpauth://totp/Eltador%20Hub:user%40example.org?secret=JBNLP9EKEHLU2YDTXV5HFRTRGT0MHGYI&issuer=Eltador%20Hub&algorithm=SHA1&digits=6&period=30");
                vm.Qr = BadgeQr.Render(vm.Enrolment.Uri);
                if (state == "wrong-code")
                {
                    vm.Error = Loc.T("auth-mfa.err.wrong_code");
                    vm.HasCodeError = true;
                    // The 94 is a sample value that makes the clock warning render.
                    vm.ClockSkewSeconds = 94;
                }
                else vm.Code = "4829";          // too short — Verify stays disabled
                break;
        }
        return vm;
    }

    // From [ObservableProperty]: clear the shown failure the moment the user
    // edits, so a stale error never outlives the attempt it belonged to.
    partial void OnCodeChanged(string value)
    {
        // The empty value Verify writes after a wrong code skips this branch, so the message it
        // just set stays on screen until the user types again.
        if (value.Length > 0 && HasCodeError) { HasCodeError = false; Error = null; }
    }
}
