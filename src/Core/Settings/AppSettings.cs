using System.Text.Json;
using Avalonia.Controls;
using ZalvoVo.Desktop.Core.Platform;

namespace ZalvoVo.Desktop.Core.Settings;

/// <summary>
/// Durable preferences only — never tokens or content. Small JSON at the path given by
/// <c>AppPaths.SettingsFile</c>, written atomically through a temporary file.
/// </summary>
public sealed class AppSettings
{
    private static readonly JsonSerializerOptions Opts = new()
    {
        WriteIndented = true,
        // Keys are written exactly as the property names (no camelCasing) and read case-insensitively,
        // so an existing settings.json keeps loading.
        PropertyNameCaseInsensitive = true,
    };

    // --- Setup ---
    public bool SetupCompleted { get; set; }
    public int SetupVersion { get; set; }
    public DateTimeOffset? SetupCompletedAt { get; set; }
    public string? TimeZoneId { get; set; }

    public string Language { get; set; } = "en-GB";
    public string DateFormat { get; set; } = "dd/MM/yyyy";
    public bool Use24HourClock { get; set; } = true;
    public string FirstDayOfWeek { get; set; } = "Monday";

    // --- Preferences ---
    public string Theme { get; set; } = "Dark";
    // ---------------- Accessibility ----------------
    public double TextScale { get; set; } = 1.0;   // 0.85 / 0.90 / 1.0 / 1.15 / 1.30
    public bool HighContrast { get; set; }
    public bool ReducedMotion { get; set; }
    public bool CompactDensity { get; set; }

    public string UpdateChannel { get; set; } = "stable";
    public bool AutoCheckUpdates { get; set; } = true;
    public bool ConfirmBeforeDelete { get; set; } = true;

    // --- Notifications ---
    public bool DesktopNotifications { get; set; } = true;
    public bool NotificationSounds { get; set; } = true;
    // Per-topic switches, keyed by interaction kind (e.g. "kin.request", "payment.paid").
    public Dictionary<string, bool> NotificationTopics { get; set; } = new();

    // Hide the child's name in notifications, so one can't be read over someone's shoulder. On by default.
    public bool HideChildNamesInNotifications { get; set; } = true;

    // ---------------- Trust, security & appearance ----------------

    // Start with OS launch — this flag is the ON/OFF state we present.
    public bool LaunchAtLogin { get; set; }

    // Minimise to the notification area instead of the taskbar on X / minimise.
    public bool MinimiseToTray { get; set; }

    // Capture protection: asks the OS to exclude the main window from screen sharing / capture.
    // Default OFF.
    public bool ProtectFromScreenCapture { get; set; }

    public string? DownloadsFolder { get; set; }
    /// <summary>
    /// Derived from DownloadsFolder, so it is kept out of the file. A null DownloadsFolder always
    /// resolves to the current default rather than a saved copy of it.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string EffectiveDownloadsFolder => DownloadsFolder ?? AppPaths.DefaultDownloadsDir;

    // Recorded acknowledgement of the privacy notice shown at first sign-in — evidence of notice,
    // not consent. PrivacyNoticeVersion lets a future notice re-prompt.
    public bool PrivacyAcknowledged { get; set; }
    public DateTimeOffset? PrivacyAcknowledgedAt { get; set; }
    public int PrivacyNoticeVersion { get; set; }

    // ---------------- Sign-in and navigation ----------------
    public string? LastSignedInEmail { get; set; }
    public string? LastPage { get; set; }
    public string? StartPage { get; set; }

    // ---------------- Sidebar customisation ----------------

    // Features the user has hidden from the sidebar.
    public List<string> HiddenFeatures { get; set; } = new();

    // The user's ordering of movable sidebar items.
    public List<string> FeatureOrder { get; set; } = new();

    // ---------------- Inactivity auto-lock ----------------
    public bool AutoLockEnabled { get; set; } = true;
    /// <summary>
    /// Zero or a negative value disables the lock just as AutoLockEnabled = false does, because
    /// AutoLockMonitor returns early on &lt;= 0.
    /// </summary>
    public int AutoLockMinutes { get; set; } = 10;

    // ---------------- Window geometry ----------------
    // Nullable so an absent value means "no opinion" and the shell keeps its caller-supplied size.
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public int? WindowX { get; set; }
    public int? WindowY { get; set; }
    public bool WindowMaximised { get; set; }

    // --- Extension seam ----------------------------------------
    // Free-form string→string pairs for preferences that don't yet have a typed field. Saved in the same
    // atomic file as everything else.
    public Dictionary<string, string> Extra { get; set; } = new();

    // ---------------------------------------------------------------

    public static AppSettings Load()
    {
        // Any read or parse failure falls back to defaults and is only logged, so a broken file
        // never stops startup. The file stays as it is until the next Save replaces it. A file
        // holding the JSON literal null also yields defaults.
        try
        {
            if (File.Exists(AppPaths.SettingsFile))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile), Opts) ?? new();
        }
        catch (Exception ex) { Log.Warn("settings unreadable, using defaults: " + ex.Message); }
        // Reached when there is no file yet or it could not be read.
        return new();
    }

    /// <summary>
    /// Failures are logged, not thrown, so a caller cannot tell whether the save happened.
    /// </summary>
    public void Save()
    {
        try
        {
            // The whole file goes to a sibling .tmp first and is then moved over settings.json. A
            // crash mid-write leaves the previous settings intact, not a truncated file. A
            // leftover .tmp is overwritten on the next Save.
            var tmp = AppPaths.SettingsFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Opts));
            File.Move(tmp, AppPaths.SettingsFile, true);
        }
        catch (Exception ex) { Log.Error("could not save settings", ex); }
    }
}
