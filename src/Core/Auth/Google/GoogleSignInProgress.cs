namespace ZalvoVo.Desktop.Core.Auth.Google;

// BrowserUrl carries the sign-in URL while waiting for the browser.
public enum GoogleSignInStage
{
    WaitingForBrowser,
    CheckingWithGoogle,
    CheckingAccount,
    SigningIn,
    LoadingAccount,
}

/// <summary>
/// GoogleSignInFlow sets BrowserUrl only with WaitingForBrowser.
/// </summary>
public sealed record GoogleSignInProgress(GoogleSignInStage Stage, string Message, string? BrowserUrl = null);
