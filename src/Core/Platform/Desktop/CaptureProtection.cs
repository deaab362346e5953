using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Core.Platform.Desktop;

/// <summary>
/// Asks Windows to leave the main window out of screen captures and sharing
/// (SetWindowDisplayAffinity) while the setting is on or a sensitive page holds a request.
/// Elsewhere there is no such service and this does nothing.
/// </summary>
public static class CaptureProtection
{
    private const uint WdaNone = 0, WdaExcludeFromCapture = 0x11;
    private static Window? _window;
    private static int _requests;

    public static void Attach(Window window)
    {
        _window = window;
        window.Opened += (_, _) => Apply();
    }

    /// <summary>Protects the window until the returned handle is disposed.</summary>
    public static IDisposable Request()
    {
        Interlocked.Increment(ref _requests);
        Apply();
        return new Release();
    }

    /// <summary>Re-reads the setting and the open requests.</summary>
    public static void Apply()
    {
        if (!OperatingSystem.IsWindows() || _window?.TryGetPlatformHandle()?.Handle is not { } hwnd) return;
        var on = _requests > 0 || Svc.Settings?.ProtectFromScreenCapture == true;
        try { SetWindowDisplayAffinity(hwnd, on ? WdaExcludeFromCapture : WdaNone); }
        catch (Exception ex) { Log.Warn("capture protection failed: " + ex.GetType().Name); }
    }

    private sealed class Release : IDisposable
    {
        private int _done;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 1) return;
            Interlocked.Decrement(ref _requests);
            Avalonia.Threading.Dispatcher.UIThread.Post(Apply);
        }
    }

    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);
}
