/*
 * Installs a tray icon with open, sign-out and quit items on Windows and Linux, and hooks the main
 * window's Closing so that a user close either hides to the tray or minimises when the
 * MinimiseToTray setting is on. All state is static. Quit sets _quitting before shutting down, so
 * OnClosing lets the shutdown close through. The sign-out item is enabled only while auth is
 * SignedIn or Offline, and it is refreshed whenever auth reports a State change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using ZalvoVo.Desktop.Core.Auth;
using ZalvoVo.Desktop.Core.Config;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Core.Platform.Desktop;

/// <summary>
/// Tray icon and close-to-tray.
/// </summary>
public static class TrayIntegration
{
    private static TrayIcon? _tray;
    private static NativeMenuItem? _signOutItem;
    /// <summary>
    /// Set only by Quit and never reset.
    /// </summary>
    private static bool _quitting;

    /// <summary>
    /// Only Windows hides to the tray; Linux falls back to minimising in OnClosing.
    /// </summary>
    public static bool CanHideToTray => OperatingSystem.IsWindows() && _tray is not null;

    public static bool IsQuitting => _quitting;

    public static void Install(
        IClassicDesktopStyleApplicationLifetime desktop,
        Window main,
        Func<Task>? signOut = null)
    {
        // Windows and Linux only; a failing tray never throws out of here.
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsLinux())
        {
            // Returning here also skips the Closing hook, so other platforms close normally.
            return;
        }
        try
        {
            var open = new NativeMenuItem(Loc.T("desktop-integration.tray.open"));
            open.Click += (_, _) => DesktopIntegration.BringToFront(main);

            _signOutItem = new NativeMenuItem(Loc.T("desktop-integration.tray.signout"));
            // The handler is an async lambda posted to the dispatcher, so its exceptions are
            // caught and logged inside it rather than escaping.
            _signOutItem.Click += (_, _) => Dispatcher.UIThread.Post(async () =>
            {
                DesktopIntegration.BringToFront(main);
                try
                {
                    // A null signOut delegate selects DefaultSignOut.
                    await (signOut ?? DefaultSignOut)();
                }
                catch (Exception ex)
                {
                    Log.Error("tray sign-out failed", ex);
                }
            });

            var quit = new NativeMenuItem(Loc.T("desktop-integration.tray.quit"));
            quit.Click += (_, _) => Quit(desktop, main);

            var menu = new NativeMenu();
            menu.Items.Add(open);
            menu.Items.Add(_signOutItem);
            menu.Items.Add(new NativeMenuItemSeparator());
            menu.Items.Add(quit);

            _tray = new TrayIcon
            {
                Icon = BrandAssets.Icon,
                ToolTipText = Loc.T("desktop-integration.tray.tooltip"),
                Menu = menu,
                IsVisible = true,
            };
            _tray.Clicked += (_, _) => DesktopIntegration.BringToFront(main);

            if (Avalonia.Application.Current is { } app)
            {
                // Without a current Application, the icon is built but never registered.
                TrayIcon.SetIcons(app, [_tray]);
            }

            // Sets the initial enabled state before any auth change arrives.
            UpdateSignOutItem();
            if (Svc.Auth is { } auth)
            {
                auth.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == "State")
                    {
                        // Posted so that the menu item is only touched on the UI thread, whichever
                        // thread raised the event.
                        Dispatcher.UIThread.Post(UpdateSignOutItem);
                    }
                };
            }
        }
        catch (Exception ex)
        {
            // Tray unavailable; the window still works.
            Log.Warn($"tray icon unavailable: {ex.GetType().Name}");
            // A null tray makes CanHideToTray false, so OnClosing uses the Linux minimise path or
            // lets the close proceed.
            _tray = null;
        }

        // This is outside the try, so close handling is installed even when the tray failed.
        main.Closing += (_, e) => OnClosing(main, e);
    }

    private static void UpdateSignOutItem()
    {
        if (_signOutItem is null)
        {
            return;
        }
        // A missing auth service counts as signed out, which disables the item.
        var state = Svc.Auth?.State ?? AuthState.SignedOut;
        _signOutItem.IsEnabled = state is AuthState.SignedIn
            or AuthState.Offline;
    }

    private static async Task DefaultSignOut()
    {
        // Same copy as the shell menu item; without a dialogs service
        // the tray signs out without asking.
        if (Svc.Dialogs is null)
        {
            await Svc.Auth.SignOutAsync();
            return;
        }
        // Signs out only when the user confirms; declining leaves the session as it was.
        if (await Svc.Dialogs.ConfirmAsync(
                Loc.T("shell.signout.title"),
                Loc.T("shell.signout.body"),
                Loc.T("shell.signout.confirm")))
        {
            await Svc.Auth.SignOutAsync();
        }
    }

    private static void OnClosing(Window main, WindowClosingEventArgs e)
    {
        if (_quitting)
        {
            return;
        }
        // Only a user closing the window is subject to the setting.
        if (e.CloseReason != WindowCloseReason.WindowClosing || e.IsProgrammatic)
        {
            return;
        }
        // A null settings service counts as the setting being off.
        if (Svc.Settings?.MinimiseToTray != true)
        {
            return;
        }
        // On Windows with no tray icon, neither branch applies and the window closes.
        if (CanHideToTray)
        {
            e.Cancel = true;
            // Saved before hiding because no later close will save it.
            WindowPlacement.Save(main);
            main.Hide();
            return;
        }
        // Hiding without a tray icon would leave no way back; minimise instead.
        if (OperatingSystem.IsLinux())
        {
            e.Cancel = true;
            main.WindowState = WindowState.Minimized;
        }
    }

    public static void Quit(IClassicDesktopStyleApplicationLifetime desktop, Window main)
    {
        // Set before Shutdown so that any Closing raised during shutdown returns early instead of
        // being cancelled.
        _quitting = true;
        WindowPlacement.Save(main);
        desktop.Shutdown();
    }

    public static void Dispose()
    {
        try
        {
            if (_tray is not null)
            {
                _tray.IsVisible = false;
                // Failures are ignored, and _tray is still cleared afterwards, so CanHideToTray
                // becomes false.
                _tray.Dispose();
            }
        }
        catch { }
        _tray = null;
    }
}
