using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ZalvoVo.Desktop.Core;

namespace ZalvoVo.Desktop.Setup.Steps.Device;

/// <summary>Best-effort probes of the OS's own accessibility state. Every one degrades to
/// "not detected" rather than guessing — a wrong green tick is worse than none.</summary>
public static class OsAccessibility
{
    // Windows: the per-user "show animations" switch (a.k.a. client area animation).
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(
        uint uiAction, uint uiParam, ref int pvParam, uint fWinIni);

    private const uint SpiGetClientAreaAnimation = 0x1042;

    /// <summary>True when reduced motion is on, false when animations are allowed, null when
    /// the platform offers no answer.</summary>
    public static bool? PrefersReducedMotion()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                int animationsOn = 1;
                // The value is read only when the call succeeds. Zero means animations are off,
                // which counts as reduced motion. A failed call gives null, not a guess.
                return SystemParametersInfo(SpiGetClientAreaAnimation, 0, ref animationsOn, 0)
                    ? animationsOn == 0
                    : null;
            }

            if (OperatingSystem.IsLinux())
            {
                // GNOME's setting, when there is one. "false" means reduced motion.
                var gnome = Run("gsettings", "get org.gnome.desktop.interface enable-animations")
                    ?.Trim();
                // Only an exact "true" or "false" counts. A missing key, an error or any other
                // output gives null.
                return gnome switch { "false" => true, "true" => false, _ => null };
            }
        }
        catch (System.Exception e)
        {
            // Probing never blocks the screen or changes anything.
            Log.Warn("reduced-motion probe failed: " + e.Message);
        }
        // Reached on other platforms and after any caught failure.
        return null;
    }

    /// <summary>True when there is a screen reader settings page to open: always on Windows,
    /// on Linux when GNOME's control centre is on the path.</summary>
    public static bool CanOpenScreenReaderSettings =>
        OperatingSystem.IsWindows()
        || (OperatingSystem.IsLinux() && OnPath("gnome-control-center"));

    public static void OpenScreenReaderSettings()
    {
        try
        {
            // The ms-settings URI only resolves through the shell. On Linux the binary is started
            // directly.
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo("ms-settings:easeofaccess-narrator")
                { UseShellExecute = true });
            else if (OperatingSystem.IsLinux())
                Process.Start(new ProcessStartInfo("gnome-control-center", "universal-access")
                { UseShellExecute = false });
        }
        catch (System.Exception e)
        {
            // Never fatal.
            Log.Warn("could not open screen reader settings: " + e.Message);
        }
    }

    /// <summary>Runs a command with a short timeout; null on any failure or when the tool is
    /// missing.</summary>
    private static string Run(string file, string args)
    {
        // Checking PATH first turns a missing tool into null without starting a process.
        if (!OnPath(file)) return null;

        var psi = new ProcessStartInfo(file, args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var p = Process.Start(psi);
        if (p is null) return null;
        // Waits at most 1.5 seconds. A hung tool is killed, and a failure to kill it is ignored,
        // because the answer is null either way.
        if (!p.WaitForExit(1500)) { try { p.Kill(); } catch { } return null; }
        // A non-zero exit gives null even if the tool printed something.
        return p.ExitCode == 0 ? p.StandardOutput.ReadToEnd() : null;
    }

    /// <summary>
    /// Looks for the exact file name in each PATH directory, with no extension added. An unset PATH
    /// finds nothing.
    /// </summary>
    private static bool OnPath(string file) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Any(dir => File.Exists(Path.Combine(dir, file)));
}
