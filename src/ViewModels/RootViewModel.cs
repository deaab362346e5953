using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.ViewModels.Shell;
using ZalvoVo.Desktop.Core.Auth;
using ZalvoVo.Desktop.Views.Shell;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Features.Auth;
using ZalvoVo.Desktop.Features.Auth.SecondStep;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Core.Config;
using ZalvoVo.Desktop.Features.SystemGates;
using ZalvoVo.Desktop.Setup;
using static ZalvoVo.Desktop.Core.Svc;

namespace ZalvoVo.Desktop.ViewModels;

/// <summary>
/// The root view-model: owns which top-level screen is up and routes between them.
/// Screens pass the concrete type at all times, so the UI follows the state with no messaging.
///
///   start -> try the stored session -> SignedIn      -> Shell
///                                   -> Offline        -> Offline (retryable)
///                                   -> SignedOut      -> SignIn
///
/// Sign-out returns to SignIn, never to a stale Shell behind it.
/// </summary>
public sealed partial class RootViewModel : ViewModelBase
{
    /// <summary>
    /// Views pick the screen from the concrete type of this value.
    /// </summary>
    [ObservableProperty] private ViewModelBase _current;

    /// <summary>
    /// Held apart from Current so the shell can be disposed after Current has moved to a gate or
    /// splash.
    /// </summary>
    private ShellViewModel _shell;

    /// <summary>Generation for route evaluations; a newer one wins.</summary>
    private int _routeGen;

    /// <summary>Staff sign-in revealed behind the parent launch lock until re-locked.</summary>
    private bool _staffSignInRevealed;

    /// <summary>
    /// Reason the app returned to sign-in, shown once on the sign-in card and then cleared.
    /// </summary>
    private string _entryNotice;

    /// <summary>
    /// Non-null only while the quiet reconnect runs; doubles as the already-running guard.
    /// </summary>
    private DispatcherTimer _reconnect;

    public async Task StartAsync()
    {
        Current = new SplashViewModel();

        // Subscribed before RestoreAsync so a state change during restore still routes.
        Auth.PropertyChanged += OnAuthChanged;

        // A fresh sign-in is noted for the MFA gate.
        Auth.FreshSignIn += MfaGate.NoteFreshSignIn;

        // The startup system-gate check, while the splash is up.
        await SystemGate.RefreshAsync();

        // Live re-evaluation of the allowlist while signed in.
        SystemGate.StartWatching();
        SystemGate.Changed += Route;

        // First run (or a setup older than this release's): the setup wizard comes first; its
        // Finish stamps the first-run marker. Then restore the session and route.
        if (!Settings.SetupCompleted || Settings.SetupVersion < SetupWizardViewModel.CurrentSetupVersion)
        {
            var finished = new TaskCompletionSource();
            Current = new SetupWizardViewModel(() => { Current = new SplashViewModel(); finished.TrySetResult(); });
            await finished.Task;
        }

        await Auth.RestoreAsync();
        // Routes explicitly in case restore raised no State change.
        Route();
    }

    private void OnAuthChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AuthService.State)) return;
        // Posted to the UI thread because Current drives the view.
        Dispatcher.UIThread.Post(Route);
    }

    private void Route() => _ = RouteAsync();

    private async Task RouteAsync()
    {
        // Captured before any await; a later RouteAsync bumps it and this run then abandons its
        // result.
        var gen = ++_routeGen;
        // The setup wizard signs in inside its own step; routing waits until it has finished.
        if (Current is SetupWizardViewModel) return;
        switch (Auth.State)
        {
            case AuthState.SignedIn:
                // A staff identity must not enter the parent/professional workspace. Sign it out
                // and return to the sign-in screen saying why.
                if (ParentBrand.IsStaffType(Auth.Roles))
                {
                    // Kept until the SignedOut branch puts it on the sign-in card.
                    _entryNotice = "This app is for parents and external professionals. Staff please use ZalvoVo.";
                    // Shell dropped and splash shown before the await, so the staff identity never
                    // sees the workspace meanwhile.
                    _shell?.Dispose();
                    _shell = null;
                    Current = new SplashViewModel();
                    await Auth.SignOutAsync();
                    return;
                }

                // Already past the second step: only re-check gates, never rerun MfaGate.
                if (Current is ShellViewModel or SystemGateViewModel or RoleProblemViewModel) { OpenShellGated(); return; }
                // The second-step host is interactive and final -- a routing
                // re-evaluation (a Changed event, a queued UI-thread post) must not tear it down
                // or start a second MfaGate run mid-gate.
                if (Current is SecondStepHostViewModel) return;

                // Coming from the sign-in screen means a fresh sign-in.
                var fresh = Current is SignInViewModel;

                // Show the splash while the MFA gate evaluates, never the
                // previous session's shell half-built.
                Current = new SplashViewModel();
                var decision = await MfaGate.EvaluateAsync(fresh);
                // A newer route() call, or a sign-in/out that landed while we awaited, wins.
                if (gen != _routeGen || Auth.State != AuthState.SignedIn) return;

                if (!decision.NeedsSecondStep) OpenShellGated();
                else Current = new SecondStepHostViewModel(decision, OpenShellAfterSecondStep);
                break;

            case AuthState.Offline:
                // Quiet, recoverable, invisible: a transient dip never bounces an open session
                // to the retry screen. Toast instead.
                if (Current is ShellViewModel)
                {
                    // Toast may be null; the notice is then skipped.
                    Toast?.Show(Loc.T("core.offline.toast"), ToastKind.Warning);
                    // Safe to repeat: a running reconnect timer is left alone.
                    StartQuietReconnect();
                    break;
                }
                Current = new OfflineViewModel();
                break;

            case AuthState.SignedOut:
                // Leaving the authenticated world: drop the shell and any open child window,
                // which belongs to the session that just ended.
                _shell?.Dispose();
                _shell = null;
                // Abandon any in-flight second-step gate AND its cache.
                MfaGate.ForgetPending();
                // Close all open grace states at session end.
                Reauth.ClearGrace();
                // The gate host (if any) belongs to the session that
                // just ended.
                (Current as SystemGateViewModel)?.Dispose();
                // Launch lock takes the place of the sign-in screen while signed out.
                if (SystemGate.Evaluate(signedIn: false, _staffSignInRevealed)
                    == GateKind.LaunchLock)
                {
                    Current = new SystemGateViewModel(GateKind.LaunchLock, Route, () => { _staffSignInRevealed = true; Route(); });
                    break;
                }
                if (Current is SignInViewModel signIn)
                {
                    // The existing sign-in screen is kept so its state persists; the notice is
                    // shown once, then cleared.
                    if (_entryNotice != null) { signIn.Notice = _entryNotice; _entryNotice = null; }
                    break;
                }
                Current = new SignInViewModel { Notice = _entryNotice };
                _entryNotice = null;
                break;

            default:
                // Any other state gets the splash until it settles.
                Current = new SplashViewModel();
                break;
        }
    }

    private void OpenShell()
    {
        Current = _shell = new ShellViewModel();
    }

    /// <summary>
    /// Quiet recoverable reconnect while an open shell is offline -- a
    /// transient dip never bounces an open session to the retry screen (that remains
    /// OfflineViewModel, shown only from launch). Bounded: stops the moment the state
    /// leaves Offline, and silently stands down if the screen is no longer the shell.
    /// </summary>
    private void StartQuietReconnect()
    {
        if (_reconnect != null) return;
        _reconnect = new Avalonia.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(30),   // a steady recoverable cadence, no storm
        };
        _reconnect.Tick += async (_, _) =>
        {
            // Stops once back online or once the shell is no longer current.
            if (Auth.State != AuthState.Offline || Current is not ShellViewModel)
            {
                _reconnect?.Stop();
                // Nulled so a later Offline dip can start a fresh timer.
                _reconnect = null;
                return;
            }
            // LoadIdentityAsync preserves Offline inside its own catch.
            try { await Auth.LoadIdentityAsync(offlineIsOk: true); } catch { /* stay quiet */ }
        };
        _reconnect.Start();
    }

    /// <summary>
    /// Opens the shell unless a system gate applies. A gate replaces the
    /// content in place and never signs out; a signed-in identity with no usable mapped role
    /// gets <see cref="ZalvoVo.Desktop.Features.SystemGates.RoleProblemViewModel"/> instead
    /// of the shell. Network takes priority.
    /// </summary>
    private void OpenShellGated()
    {
        // Signed-in path: network counts as satisfied and the staff reveal does not apply.
        var gate = SystemGate.Evaluate(signedIn: true, staffSignInRevealed: false);
        if (gate != GateKind.None)
        {
            // Same gate already up: keep it rather than rebuild.
            if (Current is SystemGateViewModel g && g.Kind == gate) return;
            // A gate does not sign out: release whatever shell the session left behind so a
            // later recovery starts clean, then replace the content with the gate screen in place.
            (Current as SystemGateViewModel)?.Dispose();
            _shell?.Dispose();
            _shell = null;
            Current = new SystemGateViewModel(gate, Route, null);
            return;
        }
        (Current as SystemGateViewModel)?.Dispose();
        // Role is checked only once no gate applies.
        if (!SystemGate.HasUsableRole)
        {
            if (Current is not RoleProblemViewModel)
                Current = new RoleProblemViewModel(Route);
            return;
        }
        // An open shell is kept, and lock restore and passphrase offer are not rerun.
        if (Current is ShellViewModel) return;
        OpenShell();
        // A killed prior process leaves a persisted grace lock -- restore it so a
        // relaunch can't dodge it. No-op if Settings holds no lock.
        Reauth.RestoreLockIfNeeded();
        // Tenant PIN protection: a signed-in, unlocked parent with no local second factor
        // gets one offered (set / skip) before any sensitive data.
        _ = Reauth.OfferPassphraseSetupAsync();
    }

    /// <summary>
    /// async void because it is handed over as a plain callback.
    /// </summary>
    private async void OpenShellAfterSecondStep()
    {
        await Auth.LoadIdentityAsync(offlineIsOk: true);
        // A sign-out or reroute may have landed during the reload; open only if still signed in
        // and the host is still current.
        if (Auth.State == AuthState.SignedIn && Current is SecondStepHostViewModel)
            OpenShellGated();
    }
}

/// <summary>
/// Interim visual shown while the root view-model routes.
/// </summary>
public sealed partial class SplashViewModel : ViewModelBase;
