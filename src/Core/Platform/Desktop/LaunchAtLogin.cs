using System;
using System.IO;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace ZalvoVo.Desktop.Core.Platform.Desktop;

/// <summary>
/// The autostart entry for Windows and Linux.
///
/// On Windows this is a value under the per-user Run key; on Linux an XDG autostart
/// desktop entry. A platform this class does not know gets an honest answer.
///
/// An older build left a shortcut in the Startup folder. It is removed whenever the
/// Windows entry is written at all - turned on, or off - so the app does not start twice.
/// </summary>
public static class LaunchAtLogin
{
    /// <summary>
    /// StartMinimised matches this same spelling, ignoring case.
    /// </summary>
    public const string MinimisedArg = "--minimised";

    /// <summary>Per-user Run key.</summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private const string DesktopFileName = "zalvovo.desktop";

    /// <summary>
    /// The Run value name. The legacy shortcut is derived from it: "Re:Link Hub" becomes "Re-Link
    /// Hub.lnk", because a colon is not allowed in a Windows file name.
    /// </summary>
    private static readonly string ValueName = "Re:Link Hub";

    /// <summary>The shortcut an older build placed in the Startup folder.</summary>
    private static readonly string LegacyLinkName = ValueName.Replace(":", "-") + ".lnk";

    /// <summary>Whether this platform claims any of it.</summary>
    public static bool IsSupported => OperatingSystem.IsWindows() || OperatingSystem.IsLinux();

    public static bool IsEnabled
    {
        get
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
                    // An empty value counts as off. The legacy shortcut is checked after it, so an
                    // older install still reads as on.
                    if (key?.GetValue(ValueName) is string cmd && cmd.Length > 0)
                    {
                        return true;
                    }
                    return File.Exists(LegacyLinkPath);
                }

                if (OperatingSystem.IsLinux())
                {
                    return File.Exists(LinuxEntryPath);
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"autostart probe failed: {ex.GetType().Name}");
            }

            // Unknown platforms and failed probes both read as off.
            return false;
        }
    }

    /// <summary>
    /// Writes the entry.
    /// </summary>
    public static Outcome Enable(bool minimised = false) => Apply(true, minimised);

    public static Outcome Disable() => Apply(false, false);

    /// <summary>Shared by both directions so an off-switch also removes anything an old build left behind.</summary>
    public static Outcome Apply(bool enabled, bool minimised)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                return ApplyWindows(enabled, minimised);
            }
            if (OperatingSystem.IsLinux())
            {
                return ApplyLinux(enabled, minimised);
            }

            // Turning off where nothing can exist is already done.
            return enabled ? Outcome.Unsupported : Outcome.Ok;
        }
        catch (Exception ex)
        {
            Log.Warn($"autostart {(enabled ? "enable" : "disable")} failed: {ex.GetType().Name}: {ex.Message}");
            // Any failure in either platform branch, including registry and file errors, is
            // reported as Blocked.
            return Outcome.Blocked;
        }
    }

    /// <summary>The real binary, <c>APPIMAGE</c>'s path included.</summary>
    internal static string? Executable
    {
        get
        {
            // Under an AppImage the process path is a mount point that only exists while
            // the app is running. APPIMAGE is the archive itself, which is what has to go
            // on a command line.
            string? archive = Environment.GetEnvironmentVariable("APPIMAGE");
            // An empty APPIMAGE counts as unset. ProcessPath can itself be null, which callers
            // treat as Unsupported.
            return string.IsNullOrEmpty(archive) ? Environment.ProcessPath : archive;
        }
    }

    private static string LegacyLinkPath
    {
        get
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            // Empty when the Startup folder cannot be resolved; callers test for that before
            // touching the file.
            return string.IsNullOrWhiteSpace(folder) ? "" : Path.Combine(folder, LegacyLinkName);
        }
    }

    /// <summary>
    /// The per-user key only (using the machine one would be the wrong scope, and would need elevation).
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static Outcome ApplyWindows(bool enabled, bool minimised)
    {
        // Always, on either branch, so the old shortcut never survives next to the Run value.
        string legacy = LegacyLinkPath;
        if (!string.IsNullOrEmpty(legacy) && File.Exists(legacy))
        {
            // A shortcut that will not delete is only logged, and the Run value is still written.
            try { File.Delete(legacy); }
            catch (Exception ex) { Log.Warn($"old startup shortcut not removed: {ex.GetType().Name}"); }
        }

        using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
        if (key == null)
        {
            // Without the key no value can exist, so turning off has already succeeded.
            return enabled ? Outcome.Blocked : Outcome.Ok;
        }

        if (!enabled)
        {
            // Removing an absent value is not an error, so this is safe to run unconditionally.
            key.DeleteValue(ValueName, throwOnMissingValue: false);
            return Outcome.Ok;
        }

        string? exe = Executable;
        if (string.IsNullOrEmpty(exe))
        {
            return Outcome.Unsupported;
        }

        // REG_SZ, quoted, unexpanded.
        string value = "\"" + exe + "\"" + (minimised ? " " + MinimisedArg : "");
        // For C:\Program Files\Hub\hub.exe started minimised, the value is "C:\Program
        // Files\Hub\hub.exe" --minimised. The quotes keep the space from splitting the path.
        key.SetValue(ValueName, value, RegistryValueKind.String);

        // Read back rather than reporting the SetValue above as the truth of the disk.
        string? written = key.GetValue(ValueName) as string;
        // A value read back that differs from what was written counts as Blocked, even though
        // SetValue returned.
        return written != null && string.Equals(written, value) ? Outcome.Ok : Outcome.Blocked;
    }

    private static string LinuxEntryPath
    {
        get
        {
            string? xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // A blank or unset XDG_CONFIG_HOME falls back to ~/.config, giving
            // ~/.config/autostart/zalvovo.desktop.
            string config = string.IsNullOrWhiteSpace(xdg)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config")
                : xdg;
            return Path.Combine(config, "autostart", DesktopFileName);
        }
    }

    private static Outcome ApplyLinux(bool enabled, bool minimised)
    {
        string path = LinuxEntryPath;

        if (!enabled)
        {
            if (File.Exists(path))
            {
                // Turning off an entry that was never there is still Ok.
                File.Delete(path);
            }
            return Outcome.Ok;
        }

        string? exe = Executable;
        if (string.IsNullOrEmpty(exe))
        {
            return Outcome.Unsupported;
        }

        // The autostart directory may not exist yet on a fresh profile.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        string desktop = new System.Text.StringBuilder()
            .AppendLine("[Desktop Entry]")
            .AppendLine("Type=Application")
            .AppendLine("Name=Re:Link Hub")
            .AppendLine($"Exec={QuoteForDesktopEntry(exe)}{(minimised ? " " + MinimisedArg : "")}")
            .AppendLine("Terminal=false")
            .AppendLine("X-GNOME-Autostart-enabled=true")
            .ToString();

        // Write beside it and move, so a half-written file never sits where a DE will read it.
        string tmp = path + ".tmp";
        // A leftover .tmp from an earlier failed run is simply overwritten.
        File.WriteAllText(tmp, desktop);
        // Replaces an existing entry, so enabling twice updates the Exec line in place.
        File.Move(tmp, path, overwrite: true);
        return Outcome.Ok;
    }

    /// <summary>
    /// Exec arguments are not shell-interpreted, but an executable path may contain
    /// spaces. Quote it and escape the characters the spec gives meaning.
    /// </summary>
    private static string QuoteForDesktopEntry(string path)
    {
        var sb = new System.Text.StringBuilder("\"");
        foreach (char c in path)
        {
            // /opt/my app/hub becomes "/opt/my app/hub", and a $ in the path becomes \$.
            if (c is '"' or '\\' or '`' or '$')
            {
                sb.Append('\\');
            }
            sb.Append(c);
        }
        return sb.Append('"').ToString();
    }

    /// <summary>
    /// Blocked means something refused the write. Unsupported means there is nothing to register or
    /// nowhere to register it.
    /// </summary>
    public enum Outcome
    {
        /// <summary>Written (or, for an off-switch, gone).</summary>
        Ok,

        /// <summary>Would not write - locked-down key or read-only location.</summary>
        Blocked,

        /// <summary>No mechanism exists here, or no executable to register.</summary>
        Unsupported,
    }
}
