namespace ZalvoVo.Desktop.Core.Platform;

/// <summary>
/// The app's folders, created on first use (logging swallows write failures, so a missing folder
/// would lose every line). On Linux they follow XDG_CONFIG_HOME and XDG_DATA_HOME.
/// </summary>
public static class AppPaths
{
    private const string AppFolder = "ZalvoVo";

    public static string ConfigDir => Ensure(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), AppFolder);

    public static string SettingsFile => Path.Combine(ConfigDir, "settings.json");

    public static string CacheDir => Ensure(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), AppFolder, "cache");

    public static string LogDir => Ensure(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), AppFolder, "logs");

    /// <summary>The user's Downloads folder (not created here; a save creates it).</summary>
    public static string DefaultDownloadsDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    private static string Ensure(params string[] parts)
    {
        var dir = Path.Combine(parts);
        try { Directory.CreateDirectory(dir); } catch { /* the caller's write reports it */ }
        return dir;
    }
}
