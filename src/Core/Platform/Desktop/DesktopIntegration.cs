using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace ZalvoVo.Desktop.Core.Platform.Desktop
{
    /// <summary>
    /// Every desktop hook applied to the main window as one step.
    ///
    /// <para>
    /// Order matters once, and only once: the window has to exist when it is restored,
    /// and the handler has to be installed before anything opens it.
    /// </para>
    /// </summary>
    public static class DesktopIntegration
    {
        /// <summary>Whether this launch was the automatic one that asked to stay in the tray.</summary>
        public static bool StartMinimised(IEnumerable<string>? args)
        {
            // Null args means a normal launch. The match ignores case, so "--Minimised" also
            // counts.
            return args != null
                && args.Any(a => string.Equals(a, LaunchAtLogin.MinimisedArg, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Meant to run once per main window, because each call adds its Opened and Exit handlers
        /// again.
        /// </summary>
        public static void Attach(IClassicDesktopStyleApplicationLifetime desktop, Window main, Func<Task>? signOut = null)
        {
            WindowPlacement.Restore(main);
            WindowPlacement.Track(main);
            CaptureProtection.Attach(main);
            TrayIntegration.Install(desktop, main, signOut);

            // A second launch is still a launch the user asked for, and a window that
            // stays invisible when they asked for one is the bug they would report.
            SingleInstance? instance = SingleInstance.Current;
            // Only the primary instance listens for wake-ups.
            if (instance != null && instance.IsPrimary)
            {
                // The wake-up arguments are ignored. Any second launch simply brings this window
                // back.
                instance.Activated += args => Dispatcher.UIThread.Post(() => BringToFront(main));
            }

            // --minimised is the launcher's way to start without stealing focus from
            // whatever the user was doing.
            if (StartMinimised(desktop.Args))
            {
                main.WindowState = WindowState.Minimized;
                // Opening must not take focus from whatever the user has in front.
                main.ShowActivated = false;

                // Hiding once the window has opened keeps it out of the taskbar. Only
                // where there is a tray to come back from, or there would be no window
                // to be brought back.
                if (OperatingSystem.IsWindows())
                {
                    main.Opened += (_, _) =>
                    {
                        // Checked when the window opens, not at attach time. The tray has to be
                        // ready by then.
                        if (TrayIntegration.CanHideToTray)
                        {
                            main.Hide();
                        }
                    };
                }
            }

            // The notice waits until there is a window it can be centred on.
            main.Opened += (_, _) => CrashHandler.ShowPreviousCrashNoticeIfAny();

            // What happens if the app is genuinely terminating: the tray icon first,
            // then the single-instance lock.
            desktop.Exit += (_, _) =>
            {
                // The tray icon goes before the lock is released.
                TrayIntegration.Dispose();
                SingleInstance.Current?.Dispose();
            };
        }

        /// <remarks>
        /// Restores a window that has been minimised or hidden and brings it forward.
        /// </remarks>
        public static void BringToFront(Window window)
        {
            // Off the UI thread the call posts itself and returns at once, so callers never wait
            // for the window.
            if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                // Avalonia window calls are only safe on the UI thread. The tray menu
                // already lands there; a single-instance wake-up does not, in general.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => BringToFront(window));
                return;
            }

            try
            {
                window.ShowActivated = true;

                // A hidden window has to be shown before its state or activation mean anything.
                if (!window.IsVisible)
                {
                    window.Show();
                }

                if (window.WindowState == WindowState.Minimized)
                {
                    window.WindowState = WindowState.Normal;
                }

                window.Activate();

                // Skipped when Topmost is already set, so a window pinned on top stays pinned.
                if (OperatingSystem.IsWindows() && !window.Topmost)
                {
                    // Topmost already set stays set. Flipping it on and off only gives
                    // Activate() something to be honoured with.
                    window.Topmost = true;
                    window.Topmost = false;
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; callers never see an exception from here.
                Log.Warn($"could not bring the window forward: {ex.GetType().Name}");
            }
        }
    }
}
