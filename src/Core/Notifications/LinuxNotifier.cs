using System.Diagnostics;

namespace ZalvoVo.Desktop.Core.Notifications;

/// <summary>
/// Desktop notifications on Linux through <c>notify-send</c> (libnotify), which speaks to the
/// session's org.freedesktop.Notifications service. Without it, or without a notification
/// server, the notifier falls back to the in-app toast.
/// </summary>
internal sealed class LinuxNotifier : INativeNotifier
{
    public string Name => "notify-send";

    public async Task<bool> ShowAsync(NativeNotification n)
    {
        try
        {
            var psi = new ProcessStartInfo("notify-send") { UseShellExecute = false, RedirectStandardError = true };
            psi.ArgumentList.Add("--app-name=" + n.AppName);
            psi.ArgumentList.Add("--urgency=" + (n.Urgent ? "critical" : "normal"));
            if (NotificationIcon.EnsurePngFile() is { } icon) psi.ArgumentList.Add("--icon=" + icon);
            psi.ArgumentList.Add(n.Title);
            if (n.Body.Length > 0) psi.ArgumentList.Add(n.Body);
            using var p = Process.Start(psi);
            if (p is null) return false;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await p.WaitForExitAsync(cts.Token);
            return p.ExitCode == 0;
        }
        catch (Exception ex)
        {
            Log.Warn("notify-send unavailable: " + ex.GetType().Name);
            return false;
        }
    }

    public void Dispose() { }
}
