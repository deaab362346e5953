using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Logging;
using Microsoft.AspNetCore.Builder;
using Xunit;
using ZalvoVo.Backend;
using ZalvoVo.Desktop;
using ZalvoVo.Desktop.Core;

[assembly: AvaloniaTestApplication(typeof(ZalvoVo.Tests.Harness))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// One app and dispatcher for the run, as the services are initialised once: a dispatcher reset
// between tests could meet a background post (realtime, timers) and leave the next test without
// a run loop (PlatformNotSupportedException from PushFrame).
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace ZalvoVo.Tests;

/// <summary>
/// One stand-in backend for the run, started in-process before anything reads the app's
/// configuration, and a fresh settings folder; the app runs headless against it.
/// </summary>
public static class Harness
{
    public static StandIn Backend { get; private set; } = null!;
    public static WebApplication BackendHost { get; private set; } = null!;
    public static string Home { get; } = Path.Combine(Path.GetTempPath(), "zalvovo-tests-" + Guid.NewGuid().ToString("N")[..8]);

    /// <summary>Binding errors and warnings Avalonia logged since the last <see cref="TakeBindingErrors"/>.</summary>
    private static readonly List<string> BindingErrors = new();

    [ModuleInitializer]
    internal static void Start()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        Environment.SetEnvironmentVariable("HOME", Home);
        // GetFolderPath answers "" for a folder that does not exist yet, and the app's cache and
        // logs would then land in the working directory.
        Directory.CreateDirectory(Path.Combine(Home, "config"));
        Directory.CreateDirectory(Path.Combine(Home, "data"));
        StartBackend("http://127.0.0.1:0");
        Environment.SetEnvironmentVariable("ZALVOVO_BACKEND_URL", Backend.Url);
        Environment.SetEnvironmentVariable("ZALVOVO_GOOGLE_AUTHORIZE_URL", Backend.Url + "/google/authorize");
        Environment.SetEnvironmentVariable("ZALVOVO_GOOGLE_TOKEN_URL", Backend.Url + "/google/token");
    }

    private static void StartBackend(string urls)
    {
        BackendHost = BackendApp.Build(urls, dataDir: Path.Combine(Home, "backend"));
        BackendHost.StartAsync().GetAwaiter().GetResult();
        Backend = BackendApp.Of(BackendHost);
    }

    /// <summary>Stops the stand-in (the app sees it offline) until <see cref="RestartBackend"/>.</summary>
    public static async Task StopBackendAsync() => await BackendHost.StopAsync();

    /// <summary>Starts the stand-in again on the same address with the same data folder.</summary>
    public static void RestartBackend()
    {
        var url = Backend.Url;
        StartBackend(url);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    private static bool _init;

    /// <summary>Initialises the app's services once, as App does at start.</summary>
    public static void InitApp()
    {
        if (_init) return;
        _init = true;
        Svc.Init(Application.Current!);
        Logger.Sink = new BindingSink();
        // The run starts past the first-run setup wizard (SetupTests walks it itself).
        Svc.Settings.SetupCompleted = true;
        Svc.Settings.SetupVersion = ZalvoVo.Desktop.Setup.SetupWizardViewModel.CurrentSetupVersion;
    }

    private static ZalvoVo.Desktop.ViewModels.RootViewModel? _root;

    /// <summary>
    /// A new root screen, as at a program start. The previous one stops following the session
    /// (the tests share one set of services, where a real run has one root).
    /// </summary>
    public static ZalvoVo.Desktop.ViewModels.RootViewModel NewRoot()
    {
        InitApp();
        ReleasePrompts();
        RefusePrompts();
        if (_root is { } old) Release(old);
        return _root = new ZalvoVo.Desktop.ViewModels.RootViewModel();
    }

    /// <summary>Stops a root screen from following the session and the system gates.</summary>
    public static void Release(ZalvoVo.Desktop.ViewModels.RootViewModel old)
    {
        Svc.Auth.PropertyChanged -= (System.ComponentModel.PropertyChangedEventHandler)
            Delegate.CreateDelegate(typeof(System.ComponentModel.PropertyChangedEventHandler), old, "OnAuthChanged");
        ZalvoVo.Desktop.Features.SystemGates.SystemGate.Changed -= (Action)Delegate.CreateDelegate(typeof(Action), old, "Route");
    }

    /// <summary>The seeded account of a role (see README).</summary>
    public static (string Email, string Password) Account(string role) => ($"{role}@nursery.test", $"{role}-pass");

    /// <summary>
    /// Cancels a re-auth prompt an earlier test left open (a root screen's passphrase offer on a
    /// window since closed): it would hold the one-prompt-at-a-time gate for the rest of the run.
    /// </summary>
    public static void ReleasePrompts()
    {
        var open = typeof(ZalvoVo.Desktop.Core.Security.ReauthService)
            .GetField("_open", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .GetValue(Svc.Reauth) as ZalvoVo.Desktop.Core.Security.ReauthPromptViewModel;
        if (open is { ScreenLock: false }) open.CancelCommand.Execute(null);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Signs in as a seeded role through the app's auth service (identity loaded).</summary>
    public static async Task SignInAsync(string role)
    {
        InitApp();
        ReleasePrompts();
        RefusePrompts();
        // A shell opens on the last page shown; each test's opens on home, not an earlier test's page.
        Svc.Settings.LastPage = null;
        var (email, password) = Account(role);
        var r = await Svc.Auth.SignInWithPasswordAsync(email, password);
        Assert.True(r.IsOk, r.ErrorMessage);
    }

    /// <summary>
    /// Points the re-authentication prompts at a window never shown, so a sign-in's passphrase
    /// offer (from root screens of earlier tests) is refused at once instead of waiting forever on
    /// a window an earlier test closed. A test that answers prompts attaches its own window after.
    /// </summary>
    private static void RefusePrompts() => Svc.Reauth.AttachTo(new Avalonia.Controls.Window());

    /// <summary>Waits, running the UI jobs, until the condition holds (or fails after a while).</summary>
    public static async Task WaitUntil(Func<bool> condition, int timeoutMs = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out waiting");
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    public static List<string> TakeBindingErrors()
    {
        lock (BindingErrors)
        {
            var copy = BindingErrors.ToList();
            BindingErrors.Clear();
            return copy;
        }
    }

    private sealed class BindingSink : ILogSink
    {
        public bool IsEnabled(LogEventLevel level, string area) =>
            level >= LogEventLevel.Warning && area == LogArea.Binding;

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
            Log(level, area, source, messageTemplate, Array.Empty<object?>());

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] values)
        {
            if (!IsEnabled(level, area)) return;
            var text = messageTemplate;
            foreach (var v in values)
            {
                var i = text.IndexOf('{');
                var j = i < 0 ? -1 : text.IndexOf('}', i);
                text = j < 0 ? text : text[..i] + v + text[(j + 1)..];
            }
            // A null step on the path (no page yet) is not a wrong name.
            if (text.EndsWith("Value is null.")) return;
            lock (BindingErrors) BindingErrors.Add($"{source?.GetType().Name}: {text}");
        }
    }

    /// <summary>Stands in for the shell: answers dialogs, keeps toasts and what pages asked to open.</summary>
    public sealed class FakeShell(bool answer = true) : ZalvoVo.Desktop.Core.Ui.IDialogService,
        ZalvoVo.Desktop.Core.Ui.IToastService, ZalvoVo.Desktop.Core.Navigation.INavigator
    {
        public List<string> Toasts { get; } = [];
        public List<(string Key, object? Param)> Opened { get; } = [];
        public bool Answer { get; set; } = answer;
        public Task<bool> ConfirmAsync(string title, string message, string? confirmText = null, string? cancelText = null, bool destructive = false)
            => Task.FromResult(Answer);
        public Task AlertAsync(string title, string message) { Toasts.Add(title + ": " + message); return Task.CompletedTask; }
        public void Show(string message, ZalvoVo.Desktop.Core.Ui.ToastKind kind = ZalvoVo.Desktop.Core.Ui.ToastKind.Info) => Toasts.Add(message);
        public void GoTo(string featureKey) => Opened.Add((featureKey, null));
        public void Open(string featureKey, object? parameter = null) => Opened.Add((featureKey, parameter));
        public void Push(ZalvoVo.Desktop.ViewModels.PageViewModel page) { }
        public void Back() { }
        public bool CanGoBack => false;
    }

    /// <summary>Signs in as the role with <see cref="FakeShell"/> as the shell's services.</summary>
    public static async Task<FakeShell> SignInWithFakeShellAsync(string role)
    {
        await SignInAsync(role);
        var ui = new FakeShell();
        Svc.Dialogs = ui; Svc.Toast = ui; Svc.Nav = ui;
        return ui;
    }
}
