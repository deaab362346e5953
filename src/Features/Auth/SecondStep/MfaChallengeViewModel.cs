using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Auth.SecondStep;

/// <summary>
/// Second-step challenge: verifies an existing authenticator code, or lets a non-staff
/// user reset the factor with a code sent by email. Any success hands off through the
/// callback given at construction, at most once.
/// </summary>
public sealed partial class MfaChallengeViewModel : ViewModelBase
{
    private readonly Action _onPassed;
    private bool _passed;

    /// <summary>
    /// Changing the pane rechecks all three pane-bound commands.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCodePane), nameof(IsResetSentPane), nameof(IsResetDonePane), nameof(ShowLostHelp)), NotifyCanExecuteChangedFor(nameof(VerifyCommand), nameof(ConfirmResetCommand), nameof(ContinueAfterResetCommand))]
    private ChallengePane _pane = ChallengePane.Code;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(VerifyCommand), nameof(RequestResetCommand)), NotifyPropertyChangedFor(nameof(CodeEntryEnabled), nameof(VerifyLabel))]
    private bool _isBusy;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    /// <summary>
    /// Whether <see cref="Error"/> belongs to the code row; typing a new code clears it.
    /// </summary>
    [ObservableProperty]
    private bool _hasCodeError;

    /// <summary>Bumped on every failed attempt, so an identical message still registers
    /// as a new error.</summary>
    [ObservableProperty]
    private int _errorTick;

    public bool IsStaffType { get; }
    public string? Email { get; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(VerifyCommand)), NotifyPropertyChangedFor(nameof(CodeEntryEnabled), nameof(Title), nameof(Body), nameof(ShowLostHelp))]
    private bool _isVerified;

    /// <summary>Set only after a wrong code, when the device clock looks off.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasClockSkew), nameof(ClockSkewTitle))]
    private int? _clockSkewSeconds;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(VerifyCommand))]
    private string _code = "";

    public MfaChallengeViewModel(bool isStaffType, string? email, Action onPassed)
    {
        IsStaffType = isStaffType;
        Email = email;
        _onPassed = onPassed;
    }

    public bool IsCodePane => Pane == ChallengePane.Code;
    public bool IsResetSentPane => Pane == ChallengePane.ResetSent;
    public bool IsResetDonePane => Pane == ChallengePane.ResetDone;
    public bool HasError => Error is not null;
    public bool HasResetError => ResetError is not null;

    public bool CodeEntryEnabled => !IsBusy && !IsVerified;

    public bool ResetEntryEnabled => !ResetBusy;

    public bool ShowLostHelp => IsCodePane && !IsVerified;

    public bool ShowParentReset => !IsStaffType;

    public string Title => Loc.T(IsVerified ? "auth-mfa.verified.title" : "auth-mfa.challenge.title");
    public string Body => Loc.T(IsVerified ? "auth-mfa.verified.body" : "auth-mfa.challenge.body");
    public string VerifyLabel => Loc.T(IsBusy ? "auth-mfa.verifying" : "auth-mfa.verify");
    public string ResendLabel => Loc.T(ResetSending ? "auth-mfa.reset.sending" : "auth-mfa.reset.resend");
    /// <summary>
    /// Falls back to a generic phrase when Mask.Email gives null.
    /// </summary>
    public string ResetBody => Loc.T("auth-mfa.reset.body", Mask.Email(Email) ?? Loc.T("auth-mfa.otp.your_email"));
    public string ClockSkewTitle => ClockSkewSeconds is int skew ? Loc.T("auth-mfa.clock.title", skew) : "";
    public bool HasClockSkew => ClockSkewSeconds is not null;

    /// <summary>Nothing to start: the challenge waits for the user's code.</summary>
    public Task StartAsync() => Task.CompletedTask;

    /// <summary>
    /// Only the length is checked, so any six characters enable Verify.
    /// </summary>
    private bool CanVerify() => IsCodePane && !IsBusy && !IsVerified && Code.Length == 6;

    [RelayCommand(CanExecute = nameof(CanVerify))]
    private async Task Verify()
    {
        IsBusy = true;
        Error = null; HasCodeError = false;
        try
        {
            switch (await MfaApi.VerifyExistingAsync(Code))
            {
                case MfaOutcome.Passed:
                    // Let the checkmark show before handing off.
                    IsVerified = true;
                    // IsBusy stays true until the finally block, so the inputs stay disabled
                    // through the pause.
                    await Task.Delay(900);
                    Pass();
                    return;
                case MfaOutcome.Failed failed:
                    // A failed code wipes the input so the user starts the next one fresh.
                    Error = failed.Message; HasCodeError = true; ErrorTick++;
                    // The guard in OnCodeChanged skips an empty value, so clearing the input here
                    // keeps the error just set.
                    Code = "";
                    // One clock lookup per screen, only for a wrong code.
                    if (failed.WrongCode)
                        ClockSkewSeconds ??= await ClockCheck.SkewSecondsIfWrongAsync();
                    return;
            }
        }
        finally { IsBusy = false; }
    }

    private void Pass()
    {
        // _onPassed runs at most once, whether the verify path or the reset path gets here.
        if (_passed) return;
        _passed = true;
        _onPassed();
    }

    /// <summary>The email reset is offered only to non-staff accounts, and never while
    /// another request is running.</summary>
    private bool CanRequestReset() => !ResetSending && !ResetBusy && !IsBusy && !IsStaffType;

    [RelayCommand(CanExecute = nameof(CanRequestReset))]
    private async Task RequestReset()
    {
        // Without an email, no request is sent and the error shows on the code pane.
        if (string.IsNullOrWhiteSpace(Email)) { Error = Loc.T("auth-mfa.challenge.no_email"); return; }
        ResetSending = true;
        Error = null;
        try
        {
            switch (await MfaApi.ResetRequestAsync(Email!))
            {
                // This must stay above the general Ok case, which would otherwise catch the
                // admin-only result.
                case ApiResult<MfaResetRequested>.Ok { Value.AdminOnly: true }:
                    Error = Loc.T("auth-mfa.challenge.admin_only");
                    return;
                case ApiResult<MfaResetRequested>.Ok:
                    // Every successful request, resends included, starts the ResetSent pane with
                    // an empty code and no error.
                    ResetCode = ""; ResetError = null; HasResetCodeError = false;
                    Pane = ChallengePane.ResetSent;
                    break;
                // A 403 is reported the same way as the admin-only flag. It must stay above the
                // general Error case.
                case ApiResult<MfaResetRequested>.Error { Status: 403 }:
                    Error = Loc.T("auth-mfa.challenge.admin_only");
                    return;
                case ApiResult<MfaResetRequested>.Error e:
                    // The error goes to whichever pane is showing, so a failed resend appears in
                    // the reset row.
                    if (IsResetSentPane) ResetError = e.Message; else Error = e.Message;
                    break;
            }
        }
        finally { ResetSending = false; }
    }

    /// <summary>
    /// Only the length is checked, as with the main code.
    /// </summary>
    private bool CanConfirmReset() => IsResetSentPane && !ResetBusy && ResetCode.Length == 6;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConfirmResetCommand))]
    private string _resetCode = "";

    // A stale code error clears as soon as the user types again.
    partial void OnCodeChanged(string value)
    {
        // The length guard matters: the code is wiped right after a failure is reported, and that
        // clear must not erase the error it follows. Only errors flagged as code errors clear
        // here, so a reset-request error stays while typing.
        if (value.Length > 0 && HasCodeError) { HasCodeError = false; Error = null; }
    }

    // Same stale-error clear, for the ResetSent pane.
    partial void OnResetCodeChanged(string value)
    {
        if (value.Length > 0 && HasResetCodeError) { HasResetCodeError = false; ResetError = null; }
    }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConfirmResetCommand), nameof(RequestResetCommand)), NotifyPropertyChangedFor(nameof(ResetEntryEnabled))]
    private bool _resetBusy;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RequestResetCommand)), NotifyPropertyChangedFor(nameof(ResendLabel))]
    private bool _resetSending;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasResetError))]
    private string? _resetError;

    [ObservableProperty]
    private bool _hasResetCodeError;

    [ObservableProperty]
    private int _resetErrorTick;

    [RelayCommand(CanExecute = nameof(CanConfirmReset))]
    private async Task ConfirmReset()
    {
        // Without an email, this returns without showing anything.
        if (string.IsNullOrWhiteSpace(Email)) return;
        ResetBusy = true;
        ResetError = null;
        try
        {
            switch (await MfaApi.ResetConfirmAsync(Email!, ResetCode))
            {
                // An Ok reply whose Ok flag is false counts as an incorrect code.
                case ApiResult<MfaResetConfirmed>.Ok { Value.Ok: true }:
                    // No auto-advance: the ResetDone pane's Continue button passes the gate.
                    Pane = ChallengePane.ResetDone;
                    return;
                case ApiResult<MfaResetConfirmed>.Ok:
                    ResetError = Loc.T("auth-mfa.err.incorrect"); HasResetCodeError = true; ResetErrorTick++;
                    // Clearing the input keeps the error, because OnResetCodeChanged ignores an
                    // empty value.
                    ResetCode = "";
                    return;
                case ApiResult<MfaResetConfirmed>.Error e:
                    ResetError = e.Message; HasResetCodeError = true; ResetErrorTick++;
                    ResetCode = "";
                    break;
            }
        }
        finally { ResetBusy = false; }
    }

    [RelayCommand]
    private void BackToCode()
    {
        // Drop any reset-flow error before returning to the code pane.
        ResetError = null;
        // ResetCode keeps its value. A later successful request empties it.
        Pane = ChallengePane.Code;
    }

    /// <summary>The explicit move off <see cref="ChallengePane.ResetDone"/>, which is only
    /// entered after a confirmed reset.</summary>
    [RelayCommand(CanExecute = nameof(IsResetDonePane))]
    private void ContinueAfterReset()
    {
        // Checked again here as well as in CanExecute, so a direct call from another pane does
        // nothing.
        if (Pane == ChallengePane.ResetDone) Pass();
    }

    public static MfaChallengeViewModel Design(bool staff = true, string state = "ready") => new(staff, "ava.thompson@example.org", () => { })
    {
        // An unrecognised state gets the "ready" values. The partial codes "2819" and "73" keep
        // Verify and Confirm disabled.
        Code = state == "verified" ? "281904" : state is "wrong-code" or "reset-sent" or "reset-done" ? "" : "2819",
        Error = state == "wrong-code" ? Loc.T("auth-mfa.err.wrong_code") : null,
        HasCodeError = state == "wrong-code",
        ClockSkewSeconds = state == "wrong-code" ? 94 : null,
        IsVerified = state == "verified",
        Pane = state == "reset-sent" ? ChallengePane.ResetSent : state == "reset-done" ? ChallengePane.ResetDone : ChallengePane.Code,
        ResetCode = state == "reset-sent" ? "73" : ""
    };
}
