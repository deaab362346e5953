/*
 * Shows desktop notifications as balloon tips on a notification-area icon owned by a hidden
 * window. The first ShowAsync call lazily creates that window, loads an icon and adds the tray
 * icon; each notification then modifies the icon's balloon fields. WindowProc receives the tray
 * callback message and either raises the app or runs the click handler saved by the latest
 * ShowAsync, and it re-adds the icon when the shell announces a restart. A setup or show exception
 * disables the notifier for the rest of its life, and Dispose removes the icon, the window and any
 * owned icon handle.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ZalvoVo.Desktop.Core.Notifications;

/// <summary>
/// Windows notifications without an AppUserModelID. The app owns a notification-area icon
/// and shows its notifications as balloons on it; clicking the icon (or the balloon) raises
/// this app. The icon is removed on dispose.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsTrayNotifier : INativeNotifier, IDisposable
{
    /// <summary>
    /// Together with _hwnd this identifies the icon in every Shell_NotifyIcon call built by
    /// NewData.
    /// </summary>
    private const int IconId = 1;

    /// <summary>
    /// Callback message the shell posts to the hidden window; 0x8000 is the start of the WM_APP
    /// range.
    /// </summary>
    private const int WM_APP_TRAY = 0x8000 + 1185;
    /// <summary>
    /// With version 4 set, these event codes arrive in the low word of lParam.
    /// </summary>
    private const int WM_LBUTTONUP = 0x0202;
    private const int NIN_SELECT = 0x0400;
    private const int NIN_KEYSELECT = 0x0401;
    private const int NIN_BALLOONUSERCLICK = 0x0405;

    // Referenced to pin the delegate we hand to the OS for the process lifetime.
    private static WndProc? _wndProc;

    /// <summary>
    /// The class name includes the process id; a repeat registration in the same process is
    /// tolerated in CreateMessageWindow.
    /// </summary>
    private readonly string _className =
        "ZalvoVoNotify_" + Environment.ProcessId;
    /// <summary>
    /// Zero if registration failed, which WindowProc checks so a zero message never matches.
    /// </summary>
    private readonly int _taskbarCreatedMsg;
    private IntPtr _hwnd;
    private IntPtr _icon;
    private bool _iconAdded;
    private bool _ownsIcon;
    /// <summary>
    /// Only the latest notification's handler is held; a new ShowAsync replaces it, and a balloon
    /// click consumes it.
    /// </summary>
    private Action? _pendingClick;
    /// <summary>
    /// Sticky: after a setup or show exception, ShowAsync returns false at once and never retries.
    /// </summary>
    private bool _failed;

    public string Name => "windows-tray";

    public WindowsTrayNotifier()
    {
        _taskbarCreatedMsg = RegisterWindowMessageW("TaskbarCreated");
    }

    /// <summary>
    /// Completes synchronously; the Task only matches the notifier interface.
    /// </summary>
    public Task<bool> ShowAsync(NativeNotification n)
    {
        if (_failed) return Task.FromResult(false);
        try
        {
            if (!EnsureIcon())
            {
                _failed = true;
                return Task.FromResult(false);
            }

            // With a loaded app icon the balloon uses it as a large user icon; otherwise urgency
            // picks the stock warning or info icon.
            var flags = NIIF_RESPECT_QUIET_TIME;
            if (_icon != IntPtr.Zero) flags |= NIIF_LARGE_ICON | NIIF_USER;
            else flags |= n.Urgent ? NIIF_WARNING : NIIF_INFO;
            if (!n.Sound) flags |= NIIF_NOSOUND;

            var data = NewData();
            data.uFlags = NIF_INFO;
            // Limits are one below the fixed buffers (64/256) to leave room for the terminator; a
            // 300-character body becomes 254 characters plus "…".
            data.szInfoTitle = Truncate(n.Title, 63);
            // An empty body is sent as a space, because an empty szInfo removes a balloon instead
            // of showing one.
            data.szInfo = Truncate(n.Body.Length == 0 ? " " : n.Body, 255);
            data.dwInfoFlags = flags;
            data.hBalloonIcon = _icon;
            // Milliseconds: 30 s for urgent notifications, 10 s otherwise.
            data.uTimeoutOrVersion = n.Urgent ? 30000 : 10000;

            // Stored before the call so a click on this balloon finds its own handler.
            _pendingClick = n.OnClick;
            var ok = Shell_NotifyIconW(NIM_MODIFY, ref data);
            if (!ok) Log.Warn($"notifications: Shell_NotifyIcon(NIM_MODIFY) failed ({Marshal.GetLastWin32Error()})");
            return Task.FromResult(ok);
        }
        catch (Exception ex)
        {
            Log.Error("notifications: windows tray notifier failed", ex);
            _failed = true;
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Order matters: the icon's callbacks need the window, and the icon handle must exist before
    /// it is added; if no app icon loads, AddIcon falls back to the stock icon.
    /// </summary>
    private bool EnsureIcon()
    {
        if (_iconAdded) return true;
        if (_hwnd == IntPtr.Zero && !CreateMessageWindow()) return false;
        if (_icon == IntPtr.Zero) LoadAppIcon();
        return AddIcon();
    }

    private bool AddIcon()
    {
        var data = NewData();
        data.uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_SHOWTIP;
        data.uCallbackMessage = WM_APP_TRAY;
        data.hIcon = _icon != IntPtr.Zero ? _icon : LoadIconW(IntPtr.Zero, IDI_APPLICATION);
        data.szTip = Truncate(Localization.Loc.T("notifications.tray.tooltip"), 127);

        // Adding fails if an icon with this window and id already exists, so a modify is tried
        // before giving up.
        if (!Shell_NotifyIconW(NIM_ADD, ref data) && !Shell_NotifyIconW(NIM_MODIFY, ref data))
        {
            Log.Warn($"notifications: Shell_NotifyIcon(NIM_ADD) failed ({Marshal.GetLastWin32Error()})");
            return false;
        }

        // Version 4 selects the callback format that WindowProc decodes; its result is not
        // checked.
        var v = NewData();
        v.uTimeoutOrVersion = NOTIFYICON_VERSION_4;
        Shell_NotifyIconW(NIM_SETVERSION, ref v);

        _iconAdded = true;
        return true;
    }

    private bool CreateMessageWindow()
    {
        // The static field keeps the delegate reachable while the OS holds its function pointer,
        // so it is not collected.
        _wndProc ??= WindowProc;
        var hInstance = GetModuleHandleW(null);
        var wc = new WNDCLASSEXW
        {
            cbSize = Marshal.SizeOf<WNDCLASSEXW>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
            hInstance = hInstance,
            lpszClassName = _className,
        };
        // RegisterClassExW returns 0 on failure; an already-registered class is still usable, so
        // only other errors abort.
        if (RegisterClassExW(ref wc) == 0)
        {
            var err = Marshal.GetLastWin32Error();
            if (err != ERROR_CLASS_ALREADY_EXISTS)
            {
                Log.Warn($"notifications: RegisterClassEx failed ({err})");
                return false;
            }
        }

        // Zero size, no style and no parent give an invisible window that exists only to receive
        // messages.
        _hwnd = CreateWindowExW(0, _className, "Re:Link Hub notifications",
            0, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, hInstance, IntPtr.Zero);
        if (_hwnd == IntPtr.Zero)
        {
            Log.Warn($"notifications: CreateWindowEx failed ({Marshal.GetLastWin32Error()})");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Windows needs a Win32 icon for the balloon; the app's icon is an Avalonia resource,
    /// so pull the exe's own embedded icon, falling back to an .ico file built from the app
    /// icon, falling back to the stock application icon.
    /// </summary>
    private void LoadAppIcon()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe))
            {
                var large = new IntPtr[1];
                // ExtractIconExW returns a handle the caller must destroy, hence _ownsIcon.
                if (ExtractIconExW(exe, 0, large, null, 1) > 0 && large[0] != IntPtr.Zero)
                {
                    _icon = large[0];
                    _ownsIcon = true;
                    return;
                }
            }

            // Second choice is an .ico file loaded from disk; if this also fails, _icon stays
            // zero.
            var ico = NotificationIcon.EnsureIcoFile();
            if (ico is not null)
            {
                _icon = LoadImageW(IntPtr.Zero, ico, IMAGE_ICON, 0, 0, LR_LOADFROMFILE | LR_DEFAULTSIZE);
                _ownsIcon = _icon != IntPtr.Zero;
            }
        }
        catch (Exception ex)
        {
            Log.Warn("notifications: could not load the app icon: " + ex.Message);
        }
    }

    private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam)
    {
        try
        {
            if (msg == WM_APP_TRAY)
            {
                // Under version 4 the low word of lParam carries the event code.
                var trayEvent = (int)(lParam.ToInt64() & 0xFFFF);
                if (trayEvent == WM_LBUTTONUP || trayEvent is NIN_SELECT or NIN_KEYSELECT)
                {
                    // Clicking the tray icon brings the app back.
                    DesktopNotifier.BringAppToFront();
                }
                else if (trayEvent == NIN_BALLOONUSERCLICK)
                {
                    // Read and clear, so a handler runs at most once; a later balloon click with
                    // no handler just raises the app.
                    var click = _pendingClick;
                    _pendingClick = null;
                    (click ?? DesktopNotifier.BringAppToFront)();
                }
                // Handled tray messages return zero without reaching DefWindowProcW.
                return IntPtr.Zero;
            }
            // Only an icon that was shown is restored; if AddIcon fails here, _iconAdded stays
            // false and the next ShowAsync retries through EnsureIcon.
            if (msg == _taskbarCreatedMsg && _taskbarCreatedMsg != 0 && _iconAdded)
            {
                // Explorer restarted and dropped the icon — put it back.
                _iconAdded = false;
                AddIcon();
                return IntPtr.Zero;
            }
        }
        catch (Exception ex)
        {
            // Exceptions must not cross back into native code; the message then goes to default
            // processing.
            Log.Error("notifications: tray callback failed", ex);
        }
        return DefWindowProcW(hwnd, msg, wParam, lParam);
    }

    public void Dispose()
    {
        try
        {
            // Deleting needs only the window and id from NewData, so this must run before the
            // window handle is cleared below.
            if (_iconAdded)
            {
                var data = NewData();
                Shell_NotifyIconW(NIM_DELETE, ref data);
                _iconAdded = false;
            }
            if (_hwnd != IntPtr.Zero)
            {
                DestroyWindow(_hwnd);
                _hwnd = IntPtr.Zero;
            }
            // Only handles this class created are destroyed; the stock icon from LoadIconW is
            // shared and left alone.
            if (_ownsIcon && _icon != IntPtr.Zero)
            {
                DestroyIcon(_icon);
                _icon = IntPtr.Zero;
            }
        }
        catch
        {
            // Best effort.
        }
    }

    /// <summary>
    /// cbSize must match the marshalled struct size; string fields start empty rather than null.
    /// </summary>
    private NOTIFYICONDATAW NewData() => new()
    {
        cbSize = Marshal.SizeOf<NOTIFYICONDATAW>(),
        hWnd = _hwnd,
        uID = IconId,
        szTip = "",
        szInfo = "",
        szInfoTitle = "",
    };

    /// <summary>
    /// Example with max 63: a 70-character title becomes its first 62 characters plus "…", 63 in
    /// all.
    /// </summary>
    private static string Truncate(string s, int max)
        => s.Length <= max ? s : s[..(max - 1)] + "…";

    // ---------------------------------------------------------------------------------
    // Win32 interop.
    // ---------------------------------------------------------------------------------

    private const int NIM_ADD = 0;
    private const int NIM_MODIFY = 1;
    private const int NIM_DELETE = 2;
    private const int NIM_SETVERSION = 4;

    private const int NIF_MESSAGE = 0x1;
    private const int NIF_ICON = 0x2;
    private const int NIF_TIP = 0x4;
    private const int NIF_INFO = 0x10;
    private const int NIF_SHOWTIP = 0x80;

    private const int NIIF_INFO = 0x1;
    private const int NIIF_WARNING = 0x2;
    private const int NIIF_USER = 0x4;
    private const int NIIF_NOSOUND = 0x10;
    private const int NIIF_LARGE_ICON = 0x20;
    private const int NIIF_RESPECT_QUIET_TIME = 0x80;

    private const int NOTIFYICON_VERSION_4 = 4;

    private const int IDI_APPLICATION = 32512;
    private const int IMAGE_ICON = 1;
    private const int LR_LOADFROMFILE = 0x10;
    private const int LR_DEFAULTSIZE = 0x40;

    private const int ERROR_CLASS_ALREADY_EXISTS = 1410;

    /// <summary>
    /// Field order and buffer sizes must match the native layout, since cbSize is computed from
    /// this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct NOTIFYICONDATAW
    {
        public int cbSize;
        public IntPtr hWnd;
        public int uID;
        public int uFlags;
        public int uCallbackMessage;
        public IntPtr hIcon;
        /// <summary>
        /// These fixed sizes set the Truncate limits of 127, 255 and 63 characters.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public int dwState;
        public int dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        /// <summary>
        /// A shared field: a timeout in ShowAsync, a version number in AddIcon.
        /// </summary>
        public int uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public int dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEXW
    {
        public int cbSize;
        public int style;
        public IntPtr lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public IntPtr hInstance;
        public IntPtr hIcon;
        public IntPtr hCursor;
        public IntPtr hbrBackground;
        public string lpszMenuName;
        public string lpszClassName;
        public IntPtr hIconSm;
    }

    /// <summary>
    /// Signature of the window procedure passed through lpfnWndProc.
    /// </summary>
    private delegate IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report the cause in the warnings above.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Shell_NotifyIconW(int dwMessage, ref NOTIFYICONDATAW lpData);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int ExtractIconExW(string lpszFile, int nIconIndex,
        IntPtr[]? phiconLarge, IntPtr[]? phiconSmall, int nIcons);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassExW(ref WNDCLASSEXW lpwcx);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowExW(int dwExStyle, string lpClassName,
        string? lpWindowName, int dwStyle, int x, int y, int nWidth, int nHeight,
        IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

    [DllImport("user32.dll")]
    private static extern IntPtr DefWindowProcW(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterWindowMessageW(string lpString);

    [DllImport("user32.dll")]
    private static extern IntPtr LoadIconW(IntPtr hInstance, IntPtr lpIconName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadImageW(IntPtr hInst, string name, int type,
        int cx, int cy, int fuLoad);

    /// <summary>
    /// Passing null gives the handle of the running executable's module.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandleW(string? lpModuleName);
}
