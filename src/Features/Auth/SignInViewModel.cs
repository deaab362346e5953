/*
 * Hosts the sign-in screens. It keeps one AuthEntryViewModel for its whole life and swaps Current
 * between it and newly built setup or forgot-password child view models, setting Flow each time so
 * the IsEntryFlow, IsSetupFlow and IsForgotFlow flags follow. Each child is given this instance.
 * In design mode an environment variable picks a sample scenario to render.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Auth;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Auth;

public sealed partial class SignInViewModel : ViewModelBase
{
    public event Action? SignedIn;

    /// <summary>
    /// A backing field instead of an auto-property, so ApplyDesignData can set it after
    /// construction even though the public setter is init-only.
    /// </summary>
    private bool _isEmbedded;

    public bool IsEmbedded { get => _isEmbedded; init => _isEmbedded = value; }

    [ObservableProperty] private ViewModelBase _current;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEntryFlow), nameof(IsSetupFlow), nameof(IsForgotFlow))]
    private AuthFlow _flow;

    public bool IsEntryFlow => Flow == AuthFlow.Entry;
    public bool IsSetupFlow => Flow == AuthFlow.Setup;
    public bool IsForgotFlow => Flow == AuthFlow.Forgot;

    public AuthEntryViewModel Entry { get; }

    /// <summary>
    /// Forwards to Entry and keeps no value of its own; it raises no change notification itself.
    /// </summary>
    public string Email { get => Entry.Email; set => Entry.Email = value; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNotice))]
    private string? _notice;

    /// <summary>
    /// False for null, empty or whitespace-only notices.
    /// </summary>
    public bool HasNotice => !string.IsNullOrWhiteSpace(Notice);

    [RelayCommand]
    private void DismissNotice() => Notice = null;

    [RelayCommand]
    private void OpenPrivacy() => Core.Platform.Browser.Open("https://harborview.example/privacy");

    public string VersionText { get; } =
        "Harborview Suite " + (typeof(SignInViewModel).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");

    public SignInViewModel()
    {
        Entry = new AuthEntryViewModel(this);
        _current = Entry;
        if (PageViewModel.DesignMode)
            ApplyDesignData(Environment.GetEnvironmentVariable("ELTADOR_AUTH_RENDER"));
    }

    public void ShowEntry(string? prefillEmail = null)
    {
        // A blank or whitespace prefill keeps whatever email Entry already holds.
        if (!string.IsNullOrWhiteSpace(prefillEmail)) Entry.Email = prefillEmail!;
        Flow = AuthFlow.Entry;
        Current = Entry;
    }

    public void ShowSetup(string? identifier = null)
    {
        Flow = AuthFlow.Setup;
        // Each call builds a new SetupCodeViewModel, so earlier setup progress is dropped.
        Current = new SetupCodeViewModel(this, identifier);
    }

    public void ShowForgot(string? email = null)
    {
        Flow = AuthFlow.Forgot;
        Current = new ForgotPasswordViewModel(this, email);
    }

    internal void NotifySignedIn()
    {
        // Raises SignedIn only if the auth service already reports SignedIn; otherwise the call
        // does nothing.
        if (Svc.Auth.State == AuthState.SignedIn) SignedIn?.Invoke();
    }

    private void ApplyDesignData(string? scenario)
    {
        Entry.Email = "ava.thompson@example.com";
        // A null or unknown scenario leaves just the sample email on the entry view.
        switch (scenario)
        {
            case "embedded":    _isEmbedded = true; Entry.IsGoogleAvailable = true; break;
            case "entry-google": Entry.IsGoogleAvailable = true; break;
            case "entry-busy":  Entry.IsGoogleAvailable = true; Entry.Password = "correct-horse"; Entry.IsBusy = true; break;
            case "entry-error": Entry.IsGoogleAvailable = true; Entry.Password = "correct-horse"; Entry.ShowDesignError(); break;
            // Clears the sample email set above.
            case "google-waiting": Entry.IsGoogleAvailable = true; Entry.Email = ""; Entry.IsGoogleBusy = true; break;

            case "setup-code":
            case "setup-done":
            case "setup-code-bad":
            case "setup-password":
                // ShowSetup has just made Current a SetupCodeViewModel, so the cast below holds.
                ShowSetup();
                ((SetupCodeViewModel)Current).ApplyDesignData(scenario);
                break;

            case "forgot-email":
            case "forgot-code":
            case "forgot-done":
            case "forgot-password":
                ShowForgot("ava.thompson@example.com");
                ((ForgotPasswordViewModel)Current).ApplyDesignData(scenario);
                break;
        }
    }
}
