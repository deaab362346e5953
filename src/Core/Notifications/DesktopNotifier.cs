using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Ui;

namespace ZalvoVo.Desktop.Core.Notifications;

/// <summary>
/// The desktop's one notification entry point. <see cref="T:ZalvoVo.Desktop.Core.Notifications.DesktopNotifier" /> decides WHETHER to
/// speak and WHAT to say (the opt-in gate, the privacy redaction, burst limiting); <see cref="T:ZalvoVo.Desktop.Core.Notifications.INativeNotifier" />
/// implementations only know HOW to put a balloon on a given OS.
///
/// Every platform goes through this one seam, so turning notifications off, hiding child names
/// and rate-limiting are defined exactly once.
/// </summary>
public sealed class DesktopNotifier : IDisposable
{
    private const int BurstLimit = 4;
    private static readonly TimeSpan BurstWindow = TimeSpan.FromSeconds(15);

    // The same text arriving again within this window is not shown a second time. Matching is on
    // the title and body, not on any id.
    private static readonly TimeSpan DuplicateWindow = TimeSpan.FromSeconds(10);
    private readonly Queue<DateTime> _recent = new();
    private readonly Dictionary<string, DateTime> _lastByText = new();

    private List<INativeNotifier>? _backends;
    private int _suppressed;
    private DispatcherTimer? _summaryTimer;
    private bool _exitHooked;
    private bool _disposed;

    /// <summary>What the last shown notification actually went through — a backend's name or "in-app".</summary>
    public string LastChannel { get; private set; } = "none";

    // ---------------------------------------------------------------------
    //  Raising a notification
    // ---------------------------------------------------------------------

    /// <summary>Convenience for the common case. Safe to call from any thread.</summary>
    public void Notify(string title, string body, string? topic = null) =>
        Notify(new DesktopNotification(title, body, topic));

    public void Notify(DesktopNotification n)
    {
        if (_disposed || n is null) return;
        // Everything that touches the dedup, burst and summary state runs on the UI thread, so
        // those collections need no lock. The task is discarded because ShowAsync catches and logs
        // its own exceptions.
        if (Dispatcher.UIThread.CheckAccess()) _ = ShowAsync(n);
        else Dispatcher.UIThread.Post(() => _ = ShowAsync(n));
    }

    /// <summary>
    /// Whether a notification of this kind goes out. A master switch first, then the per-topic one,
    /// and nothing else. Defaults to on. Exposed on its own (not only through Notify) so a caller
    /// can check once, up front.
    /// </summary>
    public bool IsEnabled(string? topic = null)
    {
        var s = Svc.Settings;
        if (s is null || !s.DesktopNotifications) return false;

        // No topic, or one without a stored preference, is never withheld: this is an opt-out.
        if (string.IsNullOrEmpty(topic) || topic == "urgent") return true;
        // A missing dictionary or missing key compares null or false against true and so allows;
        // only a stored false withholds. For example, {"events": false} blocks "events" and allows
        // "homework".
        return s.NotificationTopics?.TryGetValue(topic, out var allowed) != true || allowed;
    }

    // ---------------------------------------------------------------------
    //  Privacy
    //
    //  Child names are redacted here, in the app, before anything reaches the OS notification
    //  centre: text a notifier has already drawn cannot be taken back.
    // ---------------------------------------------------------------------

    private static bool HideChildNames => Svc.Settings?.HideChildNamesInNotifications ?? true;

    /// <summary>
    /// What to say in place of a child's name: the placeholder when names are hidden or unknown,
    /// otherwise the forename.
    /// </summary>
    public string ChildName(string? fullName, bool sentenceStart = false)
    {
        if (HideChildNames || string.IsNullOrWhiteSpace(fullName))
            return Loc.T(sentenceStart ? "notifications.a_child_start" : "notifications.a_child");

        // Just the forename, like the rest of the app.
        return fullName.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
    }

    /// <summary>
    /// Replaces every supplied child name in <paramref name="text"/> with the child placeholder when
    /// names are hidden; otherwise returns the text unchanged.
    /// </summary>
    public string? Redact(string? text, params string?[] childNames)
    {
        if (!HideChildNames) return text;

        return NotificationText.Redact(text, childNames, Loc.T("notifications.a_child"));
    }

    // ---------------------------------------------------------------------

    /// <summary>
    /// Sends a test notification straight to the native surface, skipping the topic gate and the
    /// suppression path. When notifications are switched off, says so in an in-app toast instead.
    /// </summary>
    public void SendTest()
    {
        var s = Svc.Settings;
        if (s is not null && !s.DesktopNotifications)
        {
            Svc.Toast?.Show(Loc.T("notifications.test.off"), ToastKind.Warning);
            return;
        }
        Dispatcher.UIThread.Post(() => _ = ShowAsync(new DesktopNotification(Loc.T("notifications.test.title"), Loc.T("notifications.test.body")), true));
    }

    /// <summary>
    /// Sends one notification for real, bypassing the suppression path (window-focused, burst
    /// limit), and returns whether a native surface accepted it. A missing title or body falls
    /// back to the translated test strings.
    /// </summary>
    public async Task<bool> SendTestAsync(string? title = null, string? body = null,
        bool? sound = null)
    {
        if (_disposed) return false;
        try
        {
            var native = new NativeNotification(
                AppName: Loc.T("notifications.app_name"),
                Title: NotificationText.Clip(title ?? Loc.T("notifications.test.title"), 120),
                Body: NotificationText.Clip(body ?? Loc.T("notifications.test.body"), 400),
                Sound: sound ?? Svc.Settings?.NotificationSounds ?? true,
                Urgent: false,
                // Clicking a test notification only brings the app forward.
                OnClick: BringAppToFront);
            return await ShowNativeAsync(native);
        }
        catch (Exception ex)
        {
            Log.Warn($"notifications: test notification failed: {ex.GetType().Name}");
            return false;
        }
    }

    /// <summary>The window that is shown to a user clicking a notification.</summary>
    private static Window? MainWindow
    {
        get
        {
            return Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
                ? desktop.MainWindow
                : null;
        }
    }

    private async Task ShowAsync(DesktopNotification n, bool forceNative = false)
    {
        try
        {
            // An urgent notification is checked under "urgent", which IsEnabled lets through
            // whenever the master switch is on, whatever its topic.
            if (!forceNative && !IsEnabled(n.Urgent ? "urgent" : n.Topic)) return;

            // A forced notification still respects an explicit master switch.
            if (forceNative && Svc.Settings is { DesktopNotifications: false }) return;

            var title = n.Title ?? "";
            var body = n.Body ?? "";

            // Redaction runs before clipping so that a name cut in half at the limit cannot escape
            // the match.
            if (HideChildNames && n.ChildNames?.Count > 0)
            {
                var placeholder = Loc.T("notifications.a_child");
                title = NotificationText.Redact(title, n.ChildNames, placeholder);
                body = NotificationText.Redact(body, n.ChildNames, placeholder);
            }

            title = NotificationText.Clip(title, 120);
            body = NotificationText.Clip(body, 400);
            // Checked after redaction and clipping, so anything that ends up with no text at all
            // is dropped rather than shown blank.
            if (title.Length == 0 && body.Length == 0) return;

            // An Urgent notification is never deduplicated, moved in-app or burst-limited, and a
            // forced one skips all of these as well.
            if (!forceNative && !n.Urgent)
            {
                // Deduplication runs before the focus check, so a repeat is dropped even when it
                // would only have been a toast. Its key is the clipped, redacted text, which is
                // exactly what would be shown.
                if (IsDuplicate(title, body)) return;

                // Someone already looking at the app sees it as an in-app toast rather than a
                // second balloon.
                var window = MainWindow;
                if (window is { IsActive: true })
                {
                    ShowInApp(title, body, n.Urgent);
                    return;
                }

                // Only notifications that reach the native surface take a slot. Toasts shown while
                // the window is focused do not count against the limit.
                if (!TakeBurstSlot())
                {
                    QueueSummary();
                    return;
                }
            }

            var native = new NativeNotification(
                AppName: Loc.T("notifications.app_name"),
                Title: title,
                Body: body,
                Sound: Svc.Settings?.NotificationSounds ?? true,
                Urgent: n.Urgent,
                OnClick: () => OpenTarget(n, true));

            // A false result here covers both an empty backend list and every backend refusing.
            if (await ShowNativeAsync(native)) return;

            // No native backend accepted it, so it is shown inside the app instead of being lost.
            ShowInApp(title, body, n.Urgent);
        }
        catch (Exception ex)
        {
            Log.Error("notifications: could not show a notification", ex);
        }
    }

    /// <summary>Every backend that could work here, most capable first. Cheap after the first call.</summary>
    private List<INativeNotifier> Backends()
    {
        if (_backends is not null) return _backends;

        _backends = new List<INativeNotifier>();
        // In the designer the empty list is cached and HookExit is skipped, so every notification
        // there becomes a toast.
        if (Avalonia.Controls.Design.IsDesignMode) return _backends;

        if (OperatingSystem.IsWindows()) _backends.Add(new WindowsTrayNotifier());
        else if (OperatingSystem.IsLinux()) _backends.Add(new LinuxNotifier());
        else if (OperatingSystem.IsMacOS()) _backends.Add(new MacNotifier());

        HookExit();
        return _backends;
    }

    /// <summary>Tries each backend in turn; true once one of them has accepted the notification.</summary>
    private async Task<bool> ShowNativeAsync(NativeNotification native)
    {
        foreach (var backend in Backends())
        {
            bool ok;
            // A backend that throws is treated like one that declined, and the next one is still
            // tried.
            try { ok = await backend.ShowAsync(native); }
            catch (Exception ex) { Log.Warn($"notifications: {backend.Name} threw: {ex.Message}"); ok = false; }

            if (!ok) continue;

            LastChannel = backend.Name;
            return true;
        }
        return false;
    }

    private void ShowInApp(string title, string body, bool urgent)
    {
        LastChannel = "in-app";
        // For example, "Trip" and "Bring a coat" become "Trip — Bring a coat". If one of the two
        // is empty, the other is shown alone.
        var line = body.Length == 0 ? title : title.Length == 0 ? body : $"{title} — {body}";
        Svc.Toast?.Show(line, urgent ? ToastKind.Error : ToastKind.Info);
    }

    // ---------------------------------------------------------------------
    //  What a click does
    //
    //  The app is brought forward and, when the notification names a feature, the navigator is
    //  asked to open it.
    // ---------------------------------------------------------------------

    private static void OpenTarget(DesktopNotification n, bool bringToFront)
    {
        // Raised FIRST, and on its own, so a click on a balloon always brings the app forward even
        // when opening the target fails.
        if (bringToFront) BringAppToFront();
        // Both posts go to the UI dispatcher in order, so the window is raised before navigation
        // starts.
        if (string.IsNullOrEmpty(n.OpenFeature)) return;

        Dispatcher.UIThread.Post(() =>
        {
            try { Svc.Nav?.Open(n.OpenFeature!, n.OpenParameter); }
            catch (Exception ex)
            {
                Log.Warn($"notifications: could not open '{n.OpenFeature}': {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Brings the app's window to the front: shows it, restores it from minimized and activates it.
    /// </summary>
    public static void BringAppToFront()
    {
        Dispatcher.UIThread.Post(() =>
        {
            var window = MainWindow;
            if (window is null) return;

            try
            {
                // The window is shown before it is restored and restored before it is activated;
                // activating a hidden or minimized window has no visible effect.
                if (!window.IsVisible) window.Show();
                if (window.WindowState == Avalonia.Controls.WindowState.Minimized)
                    window.WindowState = Avalonia.Controls.WindowState.Normal;
                window.Activate();

                // On Windows, Activate() alone may not bring a background process forward;
                // toggling Topmost does.
                if (OperatingSystem.IsWindows())
                {
                    window.Topmost = true;
                    window.Topmost = false;
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"notifications: could not bring the window forward: {ex.Message}");
            }
        });
    }

    // ---------------------------------------------------------------------
    //  Burst limiting
    // ---------------------------------------------------------------------

    private bool IsDuplicate(string title, string body)
    {
        // The timestamp is kept from the first sighting and is not refreshed by repeats. With a 10
        // s window, text sent at 0 s and 5 s appears once; sent again at 11 s, it appears again.
        var now = DateTime.UtcNow;

        // Pruned on every call, so the dictionary is bounded by how busy the app is and never by
        // how long it has been running.
        foreach (var stale in _lastByText.Where(kv => now - kv.Value > DuplicateWindow).Select(kv => kv.Key).ToList())
            _lastByText.Remove(stale);

        var key = title + "\n" + body;
        if (_lastByText.ContainsKey(key)) return true;

        _lastByText[key] = now;
        return false;
    }

    private bool TakeBurstSlot()
    {
        var now = DateTime.UtcNow;
        while (_recent.Count > 0 && now - _recent.Peek() > BurstWindow) _recent.Dequeue();
        if (_recent.Count >= BurstLimit) return false;
        _recent.Enqueue(now);
        return true;
    }

    private void QueueSummary()
    {
        _suppressed++;
        // One timer per burst: it starts at the first held-back notification, and every later one
        // only adds to the count until it fires.
        if (_summaryTimer is not null) return;

        _summaryTimer = new DispatcherTimer { Interval = BurstWindow };
        _summaryTimer.Tick += (_, _) =>
        {
            _summaryTimer?.Stop();
            _summaryTimer = null;

            var n = _suppressed;
            _suppressed = 0;
            // The count can be zero if the tick has nothing left to report, and then nothing is
            // sent.
            if (n <= 0) return;

            // A fresh window begins now, so the summary does not itself fall foul of the burst limit.
            _recent.Clear();
            // The summary takes the ordinary, non-urgent path. It can therefore still become a
            // toast if the window is focused, or be dropped as a duplicate of the same count
            // within the dedup window.
            _ = ShowAsync(new DesktopNotification(
                Loc.T("notifications.app_name"),
                n == 1 ? Loc.T("notifications.more_one") : Loc.T("notifications.more_many", n)));
        };
        _summaryTimer.Start();
        return;
    }

    // ---------------------------------------------------------------------
    //  Shutdown
    // ---------------------------------------------------------------------

    private void HookExit()
    {
        // Backends() calls this only when it first builds its list, and the flag stops the
        // handlers from being added twice.
        if (_exitHooked) return;
        _exitHooked = true;

        // The backends are disposed when the app exits, so nothing they own outlives it.
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Exit += (_, _) => Dispose();

        // This also covers an exit that bypasses the desktop lifetime. Dispose returns early on
        // repeat calls, so both handlers firing is harmless.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Dispose();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // Stopping the timer here means a pending summary of held-back notifications is never
        // shown.
        _summaryTimer?.Stop();
        if (_backends is null) return;

        foreach (var backend in _backends)
        {
            try { backend.Dispose(); } catch { /* shutting down — nothing left to clean up into */ }
        }
    }
}
