using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using ZalvoVo.Desktop.Core.Auth;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Ui;
using static ZalvoVo.Desktop.Core.Localization.Loc;
namespace ZalvoVo.Desktop.Core.Security;

public sealed partial class ReauthPromptViewModel : ObservableObject
{
    readonly ReauthService? _svc;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Result does not run inline inside
    /// Complete while Submit or SignOut is still on the stack.
    /// </summary>
    readonly TaskCompletionSource<bool> _tcs =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    DispatcherTimer? _tick;
    /// <summary>True after a Windows prompt rejected the password, so the next
    /// native prompt is told of the miss.</summary>
    bool _lastWindowsWasWrong;

    public ReauthPromptViewModel(ReauthService? svc, string reason,
        ReauthPromptKind kind, bool screenLock)
    {
        _svc = svc;
        Reason = reason;
        ScreenLock = screenLock;
        _kind = kind;
        // Reads any existing lockout at construction, so the countdown shows at once rather than
        // after the first timer tick.
        UpdateLockout();
    }

    public Task<bool> Result => _tcs.Task;
    public string Reason { get; }
    /// <summary>The lock screen: cancelling is not possible, the sign-out
    /// escape hatch is shown, and the title/button say "unlock" instead of
    /// "confirm".</summary>
    public bool ScreenLock { get; }
    public bool CanCancel => !ScreenLock;
    public string? PersonName => Svc.Auth?.Profile?.FullName;
    public bool HasPersonName => ScreenLock && !string.IsNullOrWhiteSpace(PersonName);
    /// <summary>Design-time preview: commands do nothing.</summary>
    public bool IsPreview { get; init; }
    /// <summary>True when fresh proof was already given, so a passphrase may be created.</summary>
    internal bool ProofGiven { get; init; }

    public bool IsWindows => Kind == ReauthPromptKind.WindowsSignIn;
    public bool IsPassphrase => Kind == ReauthPromptKind.Passphrase;
    public bool IsCreate => Kind == ReauthPromptKind.CreatePassphrase;
    public bool IsNoPassphrase => Kind == ReauthPromptKind.NoPassphrase;
    public bool ShowConfirm => !IsNoPassphrase;
    public bool ShowSignOut => ScreenLock || IsNoPassphrase;
    /// <summary>
    /// The (int) cast truncates, so a window of 90 seconds would read as 1 minute.
    /// </summary>
    public string NoPassphraseText => T(ScreenLock
        ? "security-reauth.nopass.body"
        : "security-reauth.nopass.confirm_body",
        (int)ReauthService.FreshSignInWindow.TotalMinutes);
    public bool IsLockedOut => LockoutSeconds > 0;
    /// <summary>Submitting is blocked while busy or locked out.</summary>
    public bool CanSubmit => !IsBusy && !IsLockedOut;
    public string LockoutText => T("security-reauth.lockout", LockoutSeconds);
    public string Title => ScreenLock
        ? T("security-reauth.lock.title")
        : Kind == ReauthPromptKind.CreatePassphrase
            ? T("security-reauth.create.title")
            : T("security-reauth.title");
    public string ConfirmText => Kind switch
    {
        ReauthPromptKind.WindowsSignIn => T(ScreenLock
            ? "security-reauth.windows.unlock"
            : "security-reauth.windows.button"),
        ReauthPromptKind.CreatePassphrase => T("security-reauth.create.button"),
        _ => T(ScreenLock ? "security-reauth.unlock" : "security-reauth.confirm"),
    };
    public string Icon => ScreenLock ? "LockOutline"
        : Kind == ReauthPromptKind.WindowsSignIn ? "MicrosoftWindows" : "ShieldKeyOutline";

    [ObservableProperty] string _passphrase = "";
    [ObservableProperty] string _confirmPassphrase = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsWindows), nameof(IsPassphrase),
        nameof(IsCreate), nameof(IsNoPassphrase), nameof(Title), nameof(ConfirmText),
        nameof(Icon), nameof(ShowConfirm), nameof(ShowSignOut))]
    ReauthPromptKind _kind;
    [ObservableProperty] string? _errorText;
    /// <summary>Amber notice — why the UI switched modes, not an error.</summary>
    [ObservableProperty] string? _noticeText;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSubmit))] bool _isBusy;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLockedOut),
        nameof(LockoutText), nameof(CanSubmit))]
    int _lockoutSeconds;

    internal void Opened()
    {
        if (IsPreview) return;
        _tick = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background,
            (_, _) => UpdateLockout());
        _tick.Start();
        // Auto-submits only for a non-lock confirmation that is not locked out. The lock screen
        // waits for the user to press unlock.
        if (IsWindows && !ScreenLock && !IsLockedOut) SubmitCommand.Execute(null); // Straight to the Windows prompt.
    }

    internal void Closed()
    {
        // The timer is stopped so it no longer updates a closed prompt.
        _tick?.Stop();
        _tick = null;
        Passphrase = ConfirmPassphrase = ""; // Don't leave secrets in a dead view model.
    }

    [RelayCommand]
    async Task Submit()
    {
        // CanSubmit also blocks re-entry while a submit is in flight or a lockout is running.
        if (IsPreview || _svc is null || !CanSubmit) return;
        ErrorText = null;
        IsBusy = true;
        try
        {
            switch (Kind)
            {
                case ReauthPromptKind.WindowsSignIn: await SubmitWindowsAsync(); break;
                case ReauthPromptKind.Passphrase: await SubmitPassphraseAsync(); break;
                case ReauthPromptKind.CreatePassphrase: await SubmitCreateAsync(); break;
            }
        }
        catch (Exception ex)
        {
            Log.Error("reauth prompt failed", ex);
            ErrorText = T("security-reauth.error.generic");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Verifies the OS account password through the native credential
    /// prompt; a wrong password re-prompts in place.</summary>
    async Task SubmitWindowsAsync()
    {
        if (!OperatingSystem.IsWindows()) { FallBackToPassphrase(); return; }
        // With no owner window the handle is 0, and the native prompt opens unowned.
        var handle = _svc!.OwnerWindow?.TryGetPlatformHandle()?.Handle ?? 0;
        while (true) // Wrong password → re-prompt in place; Esc/close owns the exit.
        {
            switch (await WindowsCredentialPrompt.PromptAsync(handle,
                    T("security-reauth.windows.caption"), Reason, _lastWindowsWasWrong))
            {
                case WindowsPromptResult.Verified:
                    _svc.RegisterSuccess();
                    Complete(true);
                    return;
                case WindowsPromptResult.Cancelled:
                    // A dismissed prompt proves nothing, so the next prompt is
                    // a first-time ask again.
                    _lastWindowsWasWrong = false;
                    if (!ScreenLock) Complete(false); // On the lock screen, only unlocking ends it.
                    return;
                case WindowsPromptResult.Unavailable:
                    FallBackToPassphrase();
                    return;
                case WindowsPromptResult.WrongCredentials:
                    _lastWindowsWasWrong = true;
                    // A true result means this failure started a lockout, so the loop stops
                    // instead of re-prompting.
                    if (_svc.RegisterFailure())
                    {
                        UpdateLockout();
                        ErrorText = T("security-reauth.error.too_many");
                        return;
                    }
                    ErrorText = T("security-reauth.error.wrong_windows", _svc.AttemptsLeft);
                    // Re-prompts with _lastWindowsWasWrong set, so the next native prompt reports
                    // the miss.
                    continue;
            }
        }
    }

    /// <summary>Windows was chosen but can't run. Fall back to whatever other
    /// verification exists on this account rather than dead-ending the user.</summary>
    void FallBackToPassphrase()
    {
        // The fallbacks are tried in order: the existing passphrase, then creating one (never on
        // the lock screen), then a Windows retry, and otherwise the no-passphrase view.
        if (_svc!.HasPassphrase)
        {
            _svc.MarkWindowsUnavailable(); // Stop offering Windows verification.
            Kind = ReauthPromptKind.Passphrase;
            NoticeText = T("security-reauth.windows.unavailable");
        }
        else if (!ScreenLock && _svc.CanSetPassphraseWithoutProof)
        {
            // No passphrase yet: let the user create one now.
            Kind = ReauthPromptKind.CreatePassphrase;
            NoticeText = T("security-reauth.windows.unavailable");
        }
        else if (OperatingSystem.IsWindows())
        {
            // Keep the Windows prompt and let the user retry.
            NoticeText = null;
            ErrorText = T("security-reauth.windows.unavailable_retry",
                (int)ReauthService.FreshSignInWindow.TotalMinutes);
        }
        else
            Kind = ReauthPromptKind.NoPassphrase;
    }

    async Task SubmitPassphraseAsync()
    {
        var userId = Svc.Auth?.UserId;
        // The attempt is copied before the await, so edits made during hashing do not change what
        // is checked.
        var attempt = Passphrase;
        if (userId is null || attempt.Length == 0)
        {
            ErrorText = T("security-reauth.error.empty");
            return;
        }
        // Hashing is slow — never on the UI thread.
        var ok = await Task.Run(() => PassphraseStore.Verify(userId, attempt));
        // The field is cleared whether or not the attempt matched.
        Passphrase = ""; // One attempt per entry; every prompt starts blank.
        if (ok)
        {
            _svc!.RegisterSuccess();
            Complete(true);
        }
        else if (_svc!.RegisterFailure())
        {
            UpdateLockout();
            ErrorText = T("security-reauth.error.too_many");
        }
        else
        {
            ErrorText = T("security-reauth.error.wrong_passphrase", _svc.AttemptsLeft);
        }
    }

    async Task SubmitCreateAsync()
    {
        var userId = Svc.Auth?.UserId;
        if (userId is null)
        {
            ErrorText = T("security-reauth.error.generic");
            return;
        }
        // Defense in depth: create mode is offered only when fresh proof is
        // possible, so if it somehow renders without proof, don't set.
        if (!ProofGiven && !_svc!.CanSetPassphraseWithoutProof)
        {
            // Both fields are cleared before switching mode, so no typed secret stays behind the
            // no-passphrase view.
            Passphrase = ConfirmPassphrase = "";
            Kind = ReauthPromptKind.NoPassphrase;
            return;
        }
        // Copied before the length, match and save steps, so all of them use the same text.
        var chosen = Passphrase;
        // The minimum length is checked before the confirmation match.
        if (chosen.Length < PassphraseStore.MinLength)
        {
            ErrorText = T("security-reauth.error.too_short", PassphraseStore.MinLength);
            return;
        }
        // The comparison is ordinal, so the entries must match character for character with no
        // culture or case folding.
        if (!string.Equals(chosen, ConfirmPassphrase, StringComparison.Ordinal))
        {
            ErrorText = T("security-reauth.error.mismatch");
            return;
        }
        await Task.Run(() => PassphraseStore.Set(userId, chosen));
        // Creating a passphrase is recorded as a success, the same as a verified entry.
        _svc!.RegisterSuccess();
        Svc.Toast?.Show(T("security-reauth.create.saved"), ToastKind.Success);
        Complete(true);
    }

    [RelayCommand]
    void Cancel()
    {
        if (IsPreview || ScreenLock) return;
        Complete(false);
    }

    /// <summary>Design-time preview hook: simulate an in-flight lockout
    /// countdown without exposing a setter on the bindable property.</summary>
    internal void ShowDesignLockout(int seconds) => LockoutSeconds = seconds;

    /// <summary>Ends the prompt unsuccessfully, also on the lock screen where
    /// Cancel is ignored.</summary>
    internal void CancelForLock() => Complete(false);

    /// <summary>Signs out from the prompt; the prompt ends only once the
    /// session is really signed out.</summary>
    [RelayCommand]
    async Task SignOut()
    {
        if (IsPreview || _svc is null || !ShowSignOut || IsBusy) return;
        ErrorText = null;
        IsBusy = true;
        // IsBusy is reset even if sign-out throws. In that case the exception leaves the command
        // and the state check below is skipped.
        try { await _svc.SignOutFromLockAsync(); }
        finally { IsBusy = false; }

        // Finish only when signed out; otherwise keep the prompt open and
        // show the failure.
        if (Svc.Auth is null || Svc.Auth.State == AuthState.SignedOut)
            Dispatcher.UIThread.Post(() => Complete(false), DispatcherPriority.Background);
        else
            ErrorText = T("security-reauth.error.signout_failed");
    }

    void UpdateLockout()
    {
        var until = _svc?.LockedOutUntil;
        // The remaining time is rounded up so the countdown never reads 0 while still locked. With
        // 2.1 s left it shows 3, and once the deadline passes it shows 0.
        LockoutSeconds = until is { } t && t > DateTimeOffset.UtcNow
            ? (int)Math.Ceiling((t - DateTimeOffset.UtcNow).TotalSeconds)
            : 0;
    }

    /// <summary>
    /// TrySetResult keeps the first outcome. A later Cancel, CancelForLock or sign-out after a
    /// success is ignored, and so is the reverse.
    /// </summary>
    void Complete(bool ok) => _tcs.TrySetResult(ok);
}
