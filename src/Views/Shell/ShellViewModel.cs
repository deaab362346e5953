using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.ViewModels;
using Material.Icons;

namespace ZalvoVo.Desktop.Views.Shell;

/// <summary>
/// The application shell: the left sidebar, the current page, the back stack and the
/// confirmation dialog / toasts it exposes for the pages inside it.
///
/// The sidebar lists only the tabs whose feature the signed-in user can see.
/// </summary>
public sealed partial class ShellViewModel : ViewModelBase, INavigator, IToastService, IDialogService, IDisposable
{
    /// <summary>The tabs the product is built with — Home, Support, Account — in display order.</summary>
    private static readonly (string Key, string Title, MaterialIconKind Icon)[] TabSpec =
    {
        ("home", "Home", MaterialIconKind.HomeOutline),
        ("support", "Support", MaterialIconKind.Lifebuoy),
        ("account", "Account", MaterialIconKind.AccountCircleOutline),
    };

    private readonly Stack<PageViewModel> _stack = new();

    /// <summary>Current numeric badge per feature key; a missing key reads back as 0.</summary>
    private readonly Dictionary<string, int> _badges =
        new(StringComparer.OrdinalIgnoreCase);

    [ObservableProperty] private PageViewModel? _currentPage;
    [ObservableProperty] private DialogVm? _dialog;
    [ObservableProperty] private bool _canGoBack;

    /// <summary>True while the shown page supplies its own header in its content, and the
    /// shell-level one is therefore suppressed — see <see cref="IDrawsOwnHeader"/>.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowPageHeader))]
    private bool _pageDrawsOwnHeader;

    private string? _currentKey;

    public ShellViewModel()
    {
        // Registered before the first page is created, so that page can reach this shell through
        // Svc.
        Svc.Nav = this;
        Svc.Toast = this;
        Svc.Dialogs = this;

        BuildSidebar();

        // The chosen start page (LastPage) if the user can see it, else home, otherwise the first
        // visible tab. With no visible tab, no page is shown.
        var start = ValidLanding(Svc.Settings?.LastPage) ?? ValidLanding("home") ?? Tabs.FirstOrDefault()?.Key;
        if (start is not null) GoTo(start);

        Loc.Instance.PropertyChanged += OnLanguageChanged;
        Svc.Auth.ProfileChanged += OnProfileChanged;

        if (!PageViewModel.DesignMode)
        {
            // Surface any announcement published since this device last
            // looked, once the first page is on screen.
            Dispatcher.UIThread.Post(async () =>
            {
                // Caught here because nothing awaits this posted task; a failure is only logged.
                try { await Features.SystemGates.SystemAnnouncements.ShowIfNewAsync(); }
                catch (Exception ex) { Log.Warn($"announcements: {ex.Message}"); }
            }, DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Posted to the UI thread, because bindings must be notified there whichever thread raised the
    /// event.
    /// </summary>
    private void OnProfileChanged() => Dispatcher.UIThread.Post(() =>
    {
        OnPropertyChanged(nameof(UserName));
        OnPropertyChanged(nameof(UserInitials));
        OnPropertyChanged(nameof(UserSubtitle));
    });

    // --- the signed-in user, for the sidebar footer -------------------------------
    public string UserName => Svc.Auth.Profile?.DisplayName ?? "";

    public string UserInitials => Svc.Auth.Profile?.Initials ?? "?";

    /// <summary>
    /// The brand name wins. Only without one does the first role's label show.
    /// </summary>
    public string UserSubtitle => Svc.Auth.Brand?.Name ?? PrimaryRoleLabel;

    private string PrimaryRoleLabel
    {
        get
        {
            var role = Svc.Auth.Roles.FirstOrDefault();
            // A role such as "admin" is looked up as "role.admin".
            return role is null ? "" : Loc.T($"role.{role}");
        }
    }

    // ------------------------------------------------------------------------------

    private void OnLanguageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        BuildSidebar();
        CurrentPage?.RefreshTitle();
    }

    /// <summary>The sidebar: only the tabs whose feature the signed-in user can see.</summary>
    public ObservableCollection<NavItemVm> Tabs { get; } = new();
    public ObservableCollection<ToastVm> Toasts { get; } = new();

    // --- commands wired to the sidebar / footer / dialogs --------------------------

    [RelayCommand]
    private void OpenSettings()
    {
        // Keep the Account section focused and let Settings slide over it, rather than
        // navigating away from the workspace.
        if (_currentKey != "account") GoToNow("account");
        Open("settings");
    }

    [RelayCommand]
    private void OpenAccount() => GoTo("account");

    [RelayCommand]
    private void CancelDialog() => Dialog?.CancelCommand.Execute(null);

    [RelayCommand]
    private void LockNow() => Svc.Reauth.LockNow();

    [RelayCommand]
    private void RefreshPage()
    {
        var page = CurrentPage;
        // Skipped while the page is loading, so loads never overlap.
        if (page is { IsLoading: false }) page.RefreshCommand.Execute(null);
    }

    /// <summary>Rebuild the sidebar from the current catalog + permissions.</summary>
    public void RebuildSidebar() => BuildSidebar();

    /// <summary>True when the shell-level page header should show — see
    /// <see cref="PageDrawsOwnHeader"/>.</summary>
    public bool ShowPageHeader => CurrentPage is not null && !PageDrawsOwnHeader;

    /// <summary>The shown page's intended reading width while it supplies its own header —
    /// see <see cref="INarrowPage"/>.</summary>
    public double HeaderMaxWidth => CurrentPage is INarrowPage ? 680 : double.PositiveInfinity;

    /// <summary>Called when the shell window closes: stop language/profile reactions, clear
    /// the back stack and dispose the current page.</summary>
    public void Dispose()
    {
        // Unsubscribing from the shared services lets this shell be collected after close.
        Loc.Instance.PropertyChanged -= OnLanguageChanged;
        Svc.Auth.ProfileChanged -= OnProfileChanged;
        var page = CurrentPage;
        // Cleared before disposal, so the page is deactivated through OnCurrentPageChanged first.
        CurrentPage = null;
        _stack.Clear();
        // A page that throws while disposing must not stop the window from closing.
        if (page is IDisposable d) { try { d.Dispose(); } catch { } }
    }

    partial void OnCurrentPageChanged(PageViewModel? oldValue, PageViewModel? newValue)
    {
        PageDrawsOwnHeader = newValue is IDrawsOwnHeader;
        // Still raised by hand because ShowPageHeader also depends on CurrentPage, not only on
        // PageDrawsOwnHeader.
        OnPropertyChanged(nameof(ShowPageHeader));
        OnPropertyChanged(nameof(HeaderMaxWidth));
        // The header properties above are refreshed on every call, but a page set to itself is
        // neither deactivated nor reactivated.
        if (ReferenceEquals(oldValue, newValue)) return;

        try { oldValue?.OnDeactivated(); }
        catch (Exception ex) { Log.Error("page deactivate failed", ex); }

        try { newValue?.OnActivated(); }
        catch (Exception ex) { Log.Error("page activate failed", ex); }
    }

    // --- sidebar construction ------------------------------------------------------

    private void BuildSidebar()
    {
        Tabs.Clear();
        // Read from _currentKey before the rebuild, so a rebuilt sidebar keeps the highlight.
        // Badges carry over from _badges the same way.
        var active = TabFor(_currentKey);
        foreach (var tab in TabSpec)
        {
            var feature = FeatureCatalog.Find(tab.Key);
            // Features missing from the catalog or hidden from this user get no tab.
            if (feature is null || !feature.IsVisibleTo(Svc.Auth)) continue;

            Tabs.Add(new NavItemVm(tab.Key, tab.Title, tab.Icon, GoTo)
            {
                IsActive = tab.Key == active,
                Badge = _badges.GetValueOrDefault(tab.Key),
            });
        }
    }

    private static MaterialIconKind ParseIcon(string? name)
        => Enum.TryParse<MaterialIconKind>(name, out var kind) ? kind : MaterialIconKind.Plus;

    // --- navigation ----------------------------------------------------------------

    /// <summary>Jump straight to a feature, clearing the back stack.</summary>
    public void GoTo(string featureKey) => _ = LeaveThenAsync(() => GoToNow(featureKey));

    private void GoToNow(string featureKey)
    {
        // The Support tab is the person's own conversation; staff-type accounts get the inbox there.
        var feature = FeatureCatalog.Find(featureKey == "support" && Svc.Auth.IsStaffish ? "support-inbox" : featureKey);
        if (feature is null) return;
        // Hidden features skip the visibility check, so they can be reached by key even though
        // they never appear in the sidebar.
        if (!feature.Meta.Hidden && !feature.IsVisibleTo(Svc.Auth)) return;

        // GoTo starts a fresh history, so Back cannot return past a tab switch.
        _stack.Clear();
        _currentKey = featureKey;

        var tab = TabFor(featureKey);
        foreach (var nav in Tabs) nav.IsActive = nav.Key == tab;

        Show(feature.Create());

        // In design mode nothing is persisted.
        if (PageViewModel.DesignMode) return;
        Svc.Settings.LastPage = featureKey;   // remember where we left off
        Svc.Settings.Save();
    }

    /// <summary>Open a feature on top of the current page (pushed, so Back returns to it).</summary>
    public void Open(string featureKey, object? parameter = null)
    {
        var feature = FeatureCatalog.Find(featureKey);
        if (feature is null) { Log.Warn($"Open: no feature '{featureKey}'"); return; }
        // If the page cannot be created, the current page stays on screen.
        try { Push(feature.Create(parameter)); }
        catch (Exception ex) { Log.Error($"Open: could not create '{featureKey}'", ex); }
    }

    public void Push(PageViewModel page)
    {
        // The current page is saved before it is replaced, so Back returns to it.
        if (CurrentPage is not null) _stack.Push(CurrentPage);
        Show(page);
    }

    public void Back()
    {
        // Nothing to go back to, so the page is not asked to leave.
        if (_stack.Count == 0) return;
        _ = LeaveThenAsync(BackNow);
    }

    private void BackNow()
    {
        // Checked again because the stack can change while the leave check is awaited.
        if (_stack.Count == 0) return;
        // Setting CurrentPage directly, rather than through Show, leaves the restored page as it
        // was; EnsureLoadedAsync is not called again.
        CurrentPage = _stack.Pop();
        CanGoBack = _stack.Count > 0;
    }

    [RelayCommand]
    private void GoBack() => Back();

    /// <summary>Let the current page refuse the leave before navigating; the move is dropped
    /// if it refuses or another page was shown in the meantime.</summary>
    private async Task LeaveThenAsync(Action go)
    {
        var page = CurrentPage;
        if (page is not null && !PageViewModel.DesignMode)
        {
            bool ok;
            try { ok = await page.CanLeaveAsync(); }
            catch (Exception ex) { Log.Error("page leave check failed", ex); ok = true; }
            // The await gives other navigation a chance to run, so the move is dropped both when
            // the page refuses and when a different page became current meanwhile; otherwise a
            // stale request would overwrite the newer page.
            if (!ok || !ReferenceEquals(CurrentPage, page)) return;
        }
        try { go(); }
        catch (Exception ex) { Log.Error("navigation failed", ex); }
    }

    /// <summary>
    /// Sets the numeric badge over one sidebar tab by feature key.
    /// A value matching no tab is only remembered, and 0 clears it.
    /// </summary>
    public void SetBadge(string featureKey, int count)
        => Dispatcher.UIThread.Post(() =>
        {
            // Negative counts clamp to 0 and clear the entry. For example, SetBadge("support", -3)
            // hides the badge.
            count = Math.Max(0, count);
            if (count == 0) _badges.Remove(featureKey);
            else _badges[featureKey] = count;
            // Matched case-insensitively, like the _badges keys, so "Support" and "support" set
            // the same tab.
            foreach (var tab in Tabs)
                if (string.Equals(tab.Key, featureKey, StringComparison.OrdinalIgnoreCase))
                    tab.Badge = count;
        });

    /// <summary>Shows a page and updates the back state to match the stack.</summary>
    private void Show(PageViewModel page)
    {
        CurrentPage = page;
        CanGoBack = _stack.Count > 0;
        // The shell owns the page's life, not the sidebar's: a page is loaded as soon as it
        // is shown, however it was opened.
        page.EnsureLoadedAsync();
    }

    // --- dialogs & toasts ----------------------------------------------------------

    [RelayCommand]
    private async Task SignOut()
    {
        // A page may be mid-save: let it refuse the leave before the dialog.
        var page = CurrentPage;
        // Asked before the dialog, so a page mid-save can stop sign-out without a prompt.
        if (page is not null && !await page.CanLeaveAsync()) return;

        bool ok = await ConfirmAsync(Loc.T("shell.signout.title"), Loc.T("shell.signout.body"),
            Loc.T("shell.signout.confirm"), destructive: false);
        if (ok) await Svc.Auth.SignOutAsync();
    }

    // --- IToastService -------------------------------------------------------------

    public void Show(string message, ToastKind kind = ToastKind.Info)
    {
        var toast = new ToastVm(message, kind);
        Toasts.Add(toast);
        // Errors stay 6 s and other kinds 3.5 s. The continuation runs off the UI thread, so the
        // removal is posted back to it.
        _ = Task.Delay(kind == ToastKind.Error ? 6000 : 3500).ContinueWith(_ =>
            Dispatcher.UIThread.Post(() => Toasts.Remove(toast)));
    }

    // --- IDialogService ------------------------------------------------------------

    public Task<bool> ConfirmAsync(string title, string message,
        string? confirmText = null, string? cancelText = null, bool destructive = false)
    {
        var tcs = new TaskCompletionSource<bool>();
        Dialog = new DialogVm(title, message,
            confirmText ?? Loc.T("common.ok"), cancelText ?? Loc.T("common.cancel"),
            destructive, showCancel: true, onClose: result =>
            {
                Dialog = null;
                // TrySetResult means a second close of the same dialog is ignored instead of
                // throwing.
                tcs.TrySetResult(result);
            });
        return tcs.Task;
    }

    public Task AlertAsync(string title, string message)
    {
        var tcs = new TaskCompletionSource<bool>();
        // There is no cancel button, so any close resolves the alert.
        Dialog = new DialogVm(title, message, Loc.T("common.ok"), "",
            false, showCancel: false, onClose: _ =>
            {
                Dialog = null;
                tcs.TrySetResult(true);
            });
        return tcs.Task;
    }

    // --- pure key mapping ----------------------------------------------------------

    /// <summary>Which tab should light up for a feature key? Support maps to itself, the
    /// account-related features (Settings, data rights, forms, two-step enrolment) to
    /// Account, and everything else, null included, to Home.</summary>
    private static string TabFor(string? featureKey)
        => featureKey switch
        {
            "support" => "support",
            "account" or "settings"
                or "data-rights" or "forms"
                or "two-step-enrol" => "account",
            _ => "home",
        };

    /// <summary>Returns the key when it names a feature in the catalog that the user can
    /// see; null otherwise, and for a null key.</summary>
    internal static string? ValidLanding(string? key)
    {
        // A null key has no landing page.
        if (key is null) return null;
        var feature = FeatureCatalog.Find(key);
        return feature is not null && feature.IsVisibleTo(Svc.Auth) ? key : null;
    }
}

/// <summary>One sidebar tab.</summary>
public sealed partial class NavItemVm : ObservableObject
{
    private readonly Action<string> _go;

    public NavItemVm(string key, string title, MaterialIconKind icon, Action<string> go)
    {
        _go = go;
        Key = key; Title = title; Icon = icon;
    }

    public string Key { get; }
    public string Title { get; }
    public MaterialIconKind Icon { get; }

    [ObservableProperty] private bool _isActive;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasBadge), nameof(BadgeText))]
    private int _badge;

    /// <summary>True while there's anything to show; 0 hides the badge.</summary>
    public bool HasBadge => Badge > 0;

    /// <summary>The count shown, capped at 99 — "99+" past that.</summary>
    public string BadgeText => Badge > 99 ? "99+" : Badge.ToString();

    /// <summary>
    /// Tabs navigate through the shell's GoTo, so leave checks apply.
    /// </summary>
    [RelayCommand] private void Open() => _go(Key);
}

/// <summary>One toast in the corner stack.</summary>
public sealed class ToastVm
{
    public ToastVm(string message, ToastKind kind)
    {
        Message = message;
        Kind = kind;
    }

    public string Message { get; }
    public ToastKind Kind { get; }

    /// <summary>
    /// Info sets none of these flags.
    /// </summary>
    public bool IsError => Kind == ToastKind.Error;
    public bool IsSuccess => Kind == ToastKind.Success;
    public bool IsWarning => Kind == ToastKind.Warning;
}
