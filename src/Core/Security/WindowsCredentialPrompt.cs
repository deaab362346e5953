namespace ZalvoVo.Desktop.Core.Security;

public enum WindowsPromptResult { Verified, Cancelled, Unavailable, WrongCredentials }

/// <summary>
/// Stand-in for the Windows credential prompt (CredUI with a LogonUser check), an operating-system
/// sign-in service that is not rebuilt here. It answers <see cref="WindowsPromptResult.Unavailable"/>,
/// so the re-auth prompt falls back to the app passphrase, as it does wherever CredUI is missing.
/// </summary>
public static class WindowsCredentialPrompt
{
    public static Task<WindowsPromptResult> PromptAsync(nint ownerHandle, string caption, string message, bool lastWasWrong)
        => Task.FromResult(WindowsPromptResult.Unavailable);
}
