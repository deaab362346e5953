/*
 * Opens URLs and folders through the desktop: Windows uses shell execution, macOS the open command
 * and other systems xdg-open. Reveal selects the file in Explorer on Windows and otherwise opens
 * the folder through TryOpen.
 */
using System.Diagnostics;

namespace ZalvoVo.Desktop.Core.Platform;

/// <summary>Hands URLs (https, mailto, tel) and folders to the desktop.</summary>
public static class Browser
{
    public static void Open(string url) => TryOpen(url);

    public static bool TryOpen(string url)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            else
                Process.Start(new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open", url)
                { UseShellExecute = false });
            return true;
        }
        catch (Exception ex)
        {
            // Only the part before any query string is logged, so query parameters stay out of the
            // log.
            Log.Warn($"could not open {url.Split('?')[0]}: {ex.GetType().Name}");
            return false;
        }
    }

    /// <summary>Shows a folder, or the folder holding a file, in the file manager.</summary>
    public static void Reveal(string path)
    {
        // Only an existing file gets Explorer's select form; folders and missing paths fall
        // through.
        if (OperatingSystem.IsWindows() && File.Exists(path))
        {
            try { Process.Start("explorer.exe", $"/select,\"{path}\""); return; }
            catch (Exception ex) { Log.Warn("reveal failed: " + ex.GetType().Name); }
        }
        TryOpen(Directory.Exists(path) ? path : Path.GetDirectoryName(path) ?? path);
    }
}
