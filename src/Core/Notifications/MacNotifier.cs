/*
 * Shows a macOS notification by running osascript with a one-line AppleScript command built from
 * the notification's text. It reports success only when the process starts and exits with code
 * zero. Any exception, such as osascript being absent, is logged and returns false.
 */
using System.Diagnostics;

namespace ZalvoVo.Desktop.Core.Notifications;

/// <summary>Desktop notifications on macOS through <c>osascript</c>'s <c>display notification</c>.</summary>
internal sealed class MacNotifier : INativeNotifier
{
    public string Name => "osascript";

    public async Task<bool> ShowAsync(NativeNotification n)
    {
        // Backslashes are escaped before quotes so the added backslashes are not doubled; for
        // example, a"b becomes "a\"b".
        static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        try
        {
            var script = $"display notification {Quote(n.Body)} with title {Quote(n.AppName)} subtitle {Quote(n.Title)}"
                         + (n.Sound ? " sound name \"default\"" : "");
            var psi = new ProcessStartInfo("osascript") { UseShellExecute = false };
            psi.ArgumentList.Add("-e");
            psi.ArgumentList.Add(script);
            using var p = Process.Start(psi);
            if (p is null) return false;
            await p.WaitForExitAsync();
            return p.ExitCode == 0;
        }
        catch (Exception ex)
        {
            Log.Warn("osascript unavailable: " + ex.GetType().Name);
            return false;
        }
    }

    public void Dispose() { }
}
