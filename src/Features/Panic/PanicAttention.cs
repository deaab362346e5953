using System;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Platform.Desktop;

namespace ZalvoVo.Desktop.Features.Panic;

/// <summary>
/// Drawing the operator's eye to a ringing panic: bring the window to the
/// front and (on Windows) flash the caption and taskbar button until the
/// window comes forward. A quiet machine - or one whose player could not
/// start - gets this instead of, or alongside, the sound.
/// </summary>
public static class PanicAttention
{
    public static void Request(TopLevel? top)
    {
        // A null or non-Window top level gets no attention request.
        if (top is not Window w)
            return;
        DesktopIntegration.BringToFront(w);
        // Windows only: flash the caption and taskbar button.
        try
        {
            // A zero handle means no native window exists yet to flash.
            if (OperatingSystem.IsWindows() && w.TryGetPlatformHandle() is { } handle &&
                handle.Handle != IntPtr.Zero)
            {
                var info = new User32.FLASHWINFO
                {
                    cbSize = (uint)Marshal.SizeOf<User32.FLASHWINFO>(),
                    hwnd = handle.Handle,
                    dwFlags = User32.FLASHW_ALL | User32.FLASHW_TIMERNOFG,
                    uCount = uint.MaxValue,   // flash until the window is foreground
                    dwTimeout = 0
                };
                User32.FlashWindowEx(ref info);
            }
        }
        catch (Exception ex)
        {
            // A flash failure is only logged, so it never escapes into the panic handling.
            Log.Error("panic: could not raise the window", ex);
        }
    }

    private static class User32
    {
        public const uint FLASHW_ALL = 0x00000003;
        public const uint FLASHW_TIMERNOFG = 0x0000000C;

        /// <summary>
        /// Sequential layout and cbSize must match the native struct, or the call fails.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        public static extern bool FlashWindowEx(ref FLASHWINFO pwfi);
    }
}
