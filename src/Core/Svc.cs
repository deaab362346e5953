using ZalvoVo.Desktop.Core.Auth;
using ZalvoVo.Desktop.Core.Brokers;
using ZalvoVo.Desktop.Core.Cache;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Notifications;
using ZalvoVo.Desktop.Core.Platform;
using ZalvoVo.Desktop.Core.Realtime;
using ZalvoVo.Desktop.Core.Security;
using ZalvoVo.Desktop.Core.Settings;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Core.Updates;

namespace ZalvoVo.Desktop.Core;

/// <summary>
/// Service locator holding the app's shared services for the single desktop window.
/// </summary>
public static class Svc
{
    private static Avalonia.Application _app;

    public static void Init(Avalonia.Application app)
    {
        // _app is set before ApplyTheme and ApplyAccessibility, because both return early while it
        // is null.
        _app = app;

        // Settings first, because theme and language read from them at construction
        Settings = AppSettings.Load();

        // Api is created before the brokers and AuthService, which take it in their constructors.
        Api = new SupabaseClient();
        People = new Broker(Api, "hub-people");
        Manage = new Broker(Api, "hub-manage");
        Auth = new AuthService(Api);

        // Language is applied after Settings has loaded, because it reads Settings.Language.
        Loc.Instance.SetLanguage(Settings.Language);
        ApplyTheme();
        ApplyAccessibility();
    }

    /// <summary>Apply the accessibility/appearance settings (theme, scale, motion, density) to the app.</summary>
    public static void ApplyAccessibility()
    {
        // Before Init has run, this does nothing.
        if (_app is null) return;
        Accessibility.Apply(Settings);
    }

    /// <summary>Pin the app to the light theme.</summary>
    public static void ApplyTheme()
    {
        if (_app is null) return;
        // The app is light-only by design, and the accessibility contrast change is a strengthened accent, not a dark
        // palette. Keeping the request explicit prevents silently inheriting Windows dark mode from resource lookup.
        _app.RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Light;
    }

    /// <summary>Supabase API client.</summary>
    public static SupabaseClient Api { get; private set; }

    /// <summary>Broker for the hub-people function.</summary>
    public static Broker People { get; private set; }

    /// <summary>Broker for the hub-manage function.</summary>
    public static Broker Manage { get; private set; }

    public static AuthService Auth { get; private set; }
    public static AppSettings Settings { get; private set; }

    /// <summary>Flow navigator, set by ShellViewModel.</summary>
    public static INavigator Nav { get; set; }

    /// <summary>Toast service, set by ShellViewModel.</summary>
    public static IToastService Toast { get; set; }

    /// <summary>Dialog service, set by ShellViewModel.</summary>
    public static IDialogService Dialogs { get; set; }

    /// <summary>Disk cache.</summary>
    public static DiskCache Cache { get; } = new();

    /// <summary>File service.</summary>
    public static FileService Files { get; } = new();

    /// <summary>Recent-auth prompt before sensitive actions.</summary>
    public static ReauthService Reauth { get; } = new();

    /// <summary>Live Supabase Realtime subscriptions.</summary>
    public static RealtimeService Realtime { get; } = new();

    /// <summary>Desktop notifications.</summary>
    public static DesktopNotifier Notifier { get; } = new();

    /// <summary>Velopack auto-updates.</summary>
    public static UpdateService Updates { get; } = new();

    /// <summary>App-wide event bus for mutations and settings.</summary>
    public static AppEvents Events { get; } = new();
}
