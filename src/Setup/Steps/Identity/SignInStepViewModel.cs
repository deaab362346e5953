using System;
using System.Threading.Tasks;
using Avalonia.Utilities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Auth;
using ZalvoVo.Desktop.Features.Auth;
using ZalvoVo.Desktop.Setup.Engine;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Setup.Steps.Identity;

/// <summary>
/// The identity gate. Fresh install: the sign-in form. Returning staff: the
/// stored session is restored and the step confirms the account. A device with
/// no connection waits for the network rather than signing out.
/// </summary>
[SetupStep("identity.sign-in", Phase = SetupPhase.Identity, Order = 40, Rerunnable = false)]
public sealed partial class SignInStepViewModel : ViewModelBase, ISetupStep, ISetupStepPresentation,
    IWeakEventSubscriber<System.ComponentModel.PropertyChangedEventArgs>
{
    private bool _designMode;
    private bool _subscribed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChecking), nameof(IsSignedOut), nameof(IsSignedIn),
        nameof(IsOffline), nameof(CanContinue))]
    private SignInStepMode _mode;

    [ObservableProperty]
    private SignInViewModel? _signIn;

    [ObservableProperty]
    private AccountSummaryViewModel? _account;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanContinue))]
    [NotifyCanExecuteChangedFor(nameof(UseDifferentAccountCommand), nameof(RetryCommand))]
    private bool _isBusy;

    public bool ShowsOwnHeader => true;

    public bool IsChecking => Mode == SignInStepMode.Checking;
    public bool IsSignedOut => Mode == SignInStepMode.SignedOut;
    public bool IsSignedIn => Mode == SignInStepMode.SignedIn;
    public bool IsOffline => Mode == SignInStepMode.Offline;

    public string TitleKey => "setup-identity.signin.rail";

    /// <summary>There is no skipping sign-in — every page after it needs the account.</summary>
    public bool IsSkippable => false;

    /// <summary>Continue is only offered once there is a confirmed signed-in staff member.</summary>
    public bool CanContinue => Mode == SignInStepMode.SignedIn && !IsBusy && (_designMode || Svc.Auth.State == AuthState.SignedIn);

    public bool ShouldShow() => true;

    public Task OnEnterAsync()
    {
        if (PageViewModel.DesignMode)
        {
            // Design data is applied once, so a chosen variant survives re-entry.
            if (!_designMode)
            {
                ApplyDesignData();
            }
            return Task.CompletedTask;
        }

        Subscribe();
        Sync();

        // Fresh install has no stored session: put the form in front of the staff
        // member. A re-run over an existing session stays signed in — "Use a
        // different account" is the deliberate sign-out.
        if (Svc.Auth.State == AuthState.RestoringSession)
        {
            // Not awaited, so the step shows at once in Checking mode while the session is
            // restored.
            _ = RunAsync(IdentityFlow.EnsureRestoredAsync);
        }

        return Task.CompletedTask;
    }

    public Task<bool> OnLeavingAsync() => Task.FromResult(CanContinue);

    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task UseDifferentAccount() => RunAsync(IdentityFlow.SignOutAsync);

    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task Retry() => RunAsync(IdentityFlow.ReloadAsync);

    private bool CanAct() => !IsBusy;

    private async Task RunAsync(Func<Task> work)
    {
        IsBusy = true;
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            Log.Error("setup sign-in step action failed", ex);
        }
        finally
        {
            // Runs even when the action throws, so the buttons come back and Mode matches whatever
            // state the service ended in.
            IsBusy = false;
            Sync();
        }
    }

    private void Subscribe()
    {
        // Re-entering the step must not add a second subscription.
        if (_subscribed)
        {
            return;
        }
        _subscribed = true;
        WeakEvents.ThreadSafePropertyChanged.Subscribe(Svc.Auth, this);
    }

    void IWeakEventSubscriber<System.ComponentModel.PropertyChangedEventArgs>.OnEvent(object? sender,
        WeakEvent ev, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null property name means every property changed.
        if (e.PropertyName is nameof(AuthService.State) or nameof(AuthService.Profile)
            or nameof(AuthService.Roles) or null)
        {
            Sync();
        }
    }

    private void Sync()
    {
        // Keeps the real auth state from overwriting the design data.
        if (_designMode)
        {
            return;
        }

        AuthService auth = Svc.Auth;
        switch (auth.State)
        {
            case AuthState.SignedIn:
                Account = AccountSummaryViewModel.From(auth);
                Mode = SignInStepMode.SignedIn;
                break;

            case AuthState.SignedOut:
                // A new form is built only when none exists or when leaving a signed-in account.
                // Other sign-out updates keep the current form and what was typed in it.
                if (SignIn is null || Mode == SignInStepMode.SignedIn)
                {
                    // Coming from a signed-in account, the email field is cleared so the next
                    // staff member starts blank.
                    SignIn = NewSignIn(prefillEmail: Mode != SignInStepMode.SignedIn);
                }
                Account = null;
                Mode = SignInStepMode.SignedOut;
                break;

            case AuthState.Offline:
                // Keep the SignIn instance if we're switching away from it, so a half-typed
                // password survives bringing the network back.
                Mode = SignInStepMode.Offline;
                break;

            default:
                Mode = SignInStepMode.Checking;
                break;
        }

        // Raised even when Mode is unchanged, because CanContinue also reads Svc.Auth.State, which
        // raises no change on this object.
        OnPropertyChanged(nameof(CanContinue));
    }

    private SignInViewModel NewSignIn(bool prefillEmail)
    {
        var signIn = new SignInViewModel();
        if (!prefillEmail)
        {
            signIn.Email = "";
        }
        // Re-reads the auth state as soon as the form reports success, without waiting for the
        // service's property change.
        signIn.SignedIn += Sync;
        return signIn;
    }

    public void ApplyDesignData(string variant = "form")
    {
        // Set first, so Sync ignores later updates and CanContinue skips the auth check.
        _designMode = true;
        Account = new AccountSummaryViewModel("Ava Thompson", "AT", "ava.thompson@example.org", "Room Leader",
            new[] { "staff" });
        SignIn = new SignInViewModel { Email = "ava.thompson@example.org" };
        Mode = variant switch
        {
            "done" => SignInStepMode.SignedIn,
            "checking" => SignInStepMode.Checking,
            "offline" => SignInStepMode.Offline,
            _ => SignInStepMode.SignedOut,
        };
        OnPropertyChanged(nameof(CanContinue));
    }
}
