namespace ZalvoVo.Desktop.Features.Settings;

/// <summary>
/// The seams the Settings screen pulls from the shell. Assigned once in
/// <c>MainWindow</c>.
/// </summary>
public static class SettingsHooks
{
    /// <summary>Runs the setup wizard over the current settings. <c>true</c> when it ended at the dashboard.</summary>
    public static Func<Task<bool>>? RunSetupAgain { get; set; }

    /// <summary>
    /// Checks for an update and returns the release notes once one is downloaded and ready —
    /// empty string if there is none.
    /// </summary>
    public static Func<Task<string>>? CheckForUpdates { get; set; }
}
