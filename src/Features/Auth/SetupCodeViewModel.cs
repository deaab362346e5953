/*
 * Runs a three-step setup flow. Verify sends the identifier and code to "setup.verify" with
 * purpose "relink". On success it keeps the values it sent and moves to the password step.
 * Complete sends those same values plus the new password to "setup.complete", works out an email
 * to show, and moves to Done. SignInNow then hands the email and password to the host's entry
 * screen. IsBusy gates every command except SignInNow and stops field edits from clearing Error
 * while a request is running.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Auth;

/// The three-step device-setup journey: enter your email or phone and the emailed code → choose your
/// password → done. The password checklist is the shared shape, here bound to the new password and its
/// confirmation.
public sealed partial class SetupCodeViewModel : ViewModelBase
{
    /// <summary>
    /// The owning sign-in view model; Back and SignInNow use it to leave this flow.
    /// </summary>
    private readonly SignInViewModel _host;

    // Set once the server has verified the code — setup.complete takes the same values back.
    private string? _verifiedIdentifier;
    /// <summary>
    /// Only Verify sets these two, and only after the server accepts the code, so editing the
    /// fields afterwards does not change what Complete sends.
    /// </summary>
    private string? _verifiedCode;
    /// <summary>
    /// Null means no email is known, so DoneBody shows the no-email text and SignInNow does not
    /// pre-fill a sign-in.
    /// </summary>
    private string? _completedEmail;

    /// <summary>
    /// StepNumber and the &gt;= checks read SetupStep's underlying values, so the enum's declared
    /// order matters.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCodeStep), nameof(IsPasswordStep), nameof(IsDoneStep), nameof(StepNumber),
        nameof(StepText), nameof(ShowBack), nameof(Step2Reached), nameof(Step3Reached))]
    private SetupStep _step;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(VerifyCommand), nameof(CompleteCommand), nameof(BackCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(VerifyCommand))]
    private string _identifier;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(VerifyCommand))]
    [NotifyPropertyChangedFor(nameof(CodeHasBadChars), nameof(CodeProgressText))]
    private string _code = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PasswordTitle), nameof(DoneTitle))]
    private string _fullName = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CompleteCommand))]
    private string _password = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CompleteCommand))]
    private string _confirmPassword = "";

    public PasswordChecklistViewModel Checklist { get; } = new();

    public SetupCodeViewModel(SignInViewModel host, string identifier)
    {
        _host = host;
        _identifier = identifier ?? "";
    }

    /// <summary>
    /// Both checklist inputs are passed on every change, so match-dependent items stay current
    /// whichever field was edited.
    /// </summary>
    partial void OnPasswordChanged(string value)
    {
        Checklist.Update(value, ConfirmPassword);
        if (!IsBusy) Error = null;
    }

    partial void OnConfirmPasswordChanged(string value)
    {
        Checklist.Update(Password, value);
        if (!IsBusy) Error = null;
    }

    public bool IsCodeStep => Step == SetupStep.Code;
    public bool IsPasswordStep => Step == SetupStep.Password;
    public bool IsDoneStep => Step == SetupStep.Done;

    public int StepNumber => (int)Step + 1;
    public string StepText => Loc.T("auth-entry.step_of", StepNumber, 3);
    public bool Step2Reached => Step >= SetupStep.Password;
    public bool Step3Reached => Step >= SetupStep.Done;
    public bool ShowBack => Step != SetupStep.Done;

    public bool CodeHasBadChars => AuthRules.SetupCodeHasBadChars(Code);
    public string CodeProgressText => Loc.T("auth-entry.setup.code.progress", Code.Length, AuthRules.SetupCodeLength);

    partial void OnIdentifierChanged(string value) { if (!IsBusy) Error = null; }

    /// <summary>
    /// Assigning the cleaned text re-enters this handler; on that pass cleaned equals value, so the
    /// error is cleared only once and the loop ends.
    /// </summary>
    partial void OnCodeChanged(string value)
    {
        var cleaned = AuthRules.CleanSetupCode(value);
        if (cleaned != value) { Code = cleaned; return; }
        if (!IsBusy) Error = null;
    }

    /// <summary>
    /// Verify needs a non-blank identifier and a code of exactly SetupCodeLength characters with no
    /// bad characters.
    /// </summary>
    private bool CanVerify() => !IsBusy
        && Identifier.Trim().Length > 0
        && Code.Length == AuthRules.SetupCodeLength && !CodeHasBadChars;

    [RelayCommand(CanExecute = nameof(CanVerify))]
    private async Task Verify()
    {
        IsBusy = true;
        Error = null;
        try
        {
            var identifier = AuthRules.CleanIdentifier(Identifier);
            // This trimmed, upper-cased code is the one stored for setup.complete.
            var code = Code.Trim().ToUpperInvariant();
            var result = await Svc.People.CallAsync<SetupVerifyResponse>("setup.verify", new
            {
                identifier,
                code,
                purpose = "relink",
            });

            // A failed call gets a mapped message with a fallback key. A reply that says invalid
            // uses the server's text, or the generic invalid text when that is blank.
            if (result is not ApiResult<SetupVerifyResponse>.Ok ok)
            {
                Error = AuthErrors.For(result, "auth-entry.setup.verify_failed");
                return;
            }
            if (!ok.Value.Valid)
            {
                Error = string.IsNullOrWhiteSpace(ok.Value.Error) ? Loc.T("auth-entry.setup.invalid") : ok.Value.Error;
                return;
            }

            // The cleaned values that were actually sent are stored, not the raw field text.
            _verifiedIdentifier = identifier;
            _verifiedCode = code;
            FullName = ok.Value.FullName ?? "";
            Step = SetupStep.Password;
        }
        catch (System.Exception ex)
        {
            // Only the exception type name is logged, not its message.
            Log.Error($"setup.verify failed ({ex.GetType().Name})");
            Error = Loc.T("auth-entry.setup.verify_failed");
        }
        finally { IsBusy = false; }
    }

    public string PasswordTitle
    {
        get
        {
            // The named title is used only when FirstName returns a non-empty string.
            var first = AuthRules.FirstName(FullName);
            return string.IsNullOrEmpty(first) ? Loc.T("auth-entry.setup.password.title")
                : Loc.T("auth-entry.setup.password.title_named", first);
        }
    }

    /// <summary>
    /// Only the checklist is checked here; Complete checks the match and the password rules again
    /// itself.
    /// </summary>
    private bool CanComplete() => !IsBusy && Checklist.AllMet;

    [RelayCommand(CanExecute = nameof(CanComplete))]
    private async Task Complete()
    {
        // Without verified values there is nothing to send, so the flow returns to the code step.
        if (_verifiedIdentifier is null || _verifiedCode is null) { Step = SetupStep.Code; return; }
        if (Password != ConfirmPassword) { Error = Loc.T("auth-entry.error.passwords_differ"); return; }
        if (!AuthRules.PasswordOk(Password)) { Error = Loc.T("auth-entry.error.password_rules"); return; }

        IsBusy = true;
        Error = null;
        try
        {
            var result = await Svc.People.CallAsync<SetupCompleteResponse>("setup.complete", new
            {
                identifier = _verifiedIdentifier,
                code = _verifiedCode,
                newPassword = Password,
                purpose = "relink",
            });

            if (result is not ApiResult<SetupCompleteResponse>.Ok ok)
            {
                Error = AuthErrors.For(result, "auth-entry.setup.complete_failed");
                return;
            }
            if (!ok.Value.Ok)
            {
                Error = string.IsNullOrWhiteSpace(ok.Value.Error) ? Loc.T("auth-entry.setup.complete_failed") : ok.Value.Error;
                return;
            }

            _completedEmail = !string.IsNullOrWhiteSpace(ok.Value.Email) ? ok.Value.Email
                : _verifiedIdentifier.Contains('@') ? _verifiedIdentifier : null;
            // DoneBody reads a plain field, so its change is raised by hand before the Done view
            // appears.
            OnPropertyChanged(nameof(DoneBody));
            Step = SetupStep.Done;
        }
        catch (System.Exception ex)
        {
            Log.Error($"setup.complete failed ({ex.GetType().Name})");
            Error = Loc.T("auth-entry.setup.complete_failed");
        }
        finally { IsBusy = false; }
    }

    public string DoneTitle
    {
        get
        {
            var first = AuthRules.FirstName(FullName);
            return string.IsNullOrEmpty(first) ? Loc.T("auth-entry.setup.done.title")
                : Loc.T("auth-entry.setup.done.title_named", first);
        }
    }
    public string DoneBody => _completedEmail is null ? Loc.T("auth-entry.setup.done.body_noemail")
        : Loc.T("auth-entry.setup.done.body", _completedEmail);

    /// Carry the email and password just used into the normal sign-in.
    [RelayCommand]
    private void SignInNow()
    {
        // The password is captured first because clearing the fields also updates the checklist
        // and clears the error.
        var passwordSoFar = Password;
        Password = ConfirmPassword = "";
        _host.ShowEntry(_completedEmail);
        // Sign-in is pre-filled only when an email is known; otherwise the entry screen just
        // opens.
        if (_completedEmail is not null) _host.Entry.SignInWith(_completedEmail, passwordSoFar);
    }

    private bool CanBack() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanBack))]
    private void Back()
    {
        Error = null;
        // On the password step the verified values are kept, so a later Verify overwrites them.
        // Done has no case, which matches ShowBack being false there.
        switch (Step)
        {
            case SetupStep.Code: _host.ShowEntry(null); break;
            case SetupStep.Password: Password = ConfirmPassword = ""; Step = SetupStep.Code; break;
        }
    }

    /// <summary>
    /// Fills sample values for design previews. The scenario picks a short code, mismatched
    /// passwords, or a finished state with a known email.
    /// </summary>
    internal void ApplyDesignData(string scenario)
    {
        Identifier = "07700 900123";
        Code = "7KQ2MX9P";
        FullName = "Ava Thompson";
        switch (scenario)
        {
            case "setup-code-bad":
                Code = "7KQ2MX0";
                break;
            case "setup-password":
                Step = SetupStep.Password;
                Password = "Sunflower7";
                ConfirmPassword = "Sunflower";
                break;
            case "setup-done":
                // DoneBody reads a plain field, so its change is raised here by hand, as in
                // Complete.
                _completedEmail = "ava.thompson@example.com";
                OnPropertyChanged(nameof(DoneBody));
                Step = SetupStep.Done;
                break;
        }
    }
}
