using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Auth;
using ZalvoVo.Desktop.Core.Brokers;
using ZalvoVo.Desktop.Core.Cache;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Platform;
using ZalvoVo.Desktop.Core.Realtime;
using ZalvoVo.Desktop.Core.Security;
using ZalvoVo.Desktop.Core.Ui;

namespace ZalvoVo.Desktop.ViewModels;

/// <summary>
/// A page shown in the shell. The shell loads it once when it is first shown
/// (<see cref="EnsureLoadedAsync"/>); Refresh loads it again. In the designer no backend is
/// touched: <see cref="ApplyDesignData"/> fills the page instead.
/// </summary>
public abstract partial class PageViewModel : ViewModelBase
{
    /// <summary>True inside the XAML designer.</summary>
    public static bool DesignMode => Design.IsDesignMode;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isEmpty;

    private Task? _firstLoad;

    /// <summary>String-table key of the page title.</summary>
    protected virtual string TitleKey => "";

    public virtual string Title => TitleKey.Length == 0 ? "" : Loc.T(TitleKey);

    public virtual string? Subtitle => null;

    /// <summary>Fetches the page's data. Sets its own state; the wrapper only tracks IsLoading.</summary>
    protected virtual Task LoadAsync() => Task.CompletedTask;

    /// <summary>Fills the page with sample data for the designer.</summary>
    public virtual void ApplyDesignData() { }

    public virtual void OnActivated() { }

    public virtual void OnDeactivated() { }

    /// <summary>Asked before the shell navigates away; false keeps the page.</summary>
    public virtual Task<bool> CanLeaveAsync() => Task.FromResult(true);

    /// <summary>Re-reads the title strings, after a language change.</summary>
    public void RefreshTitle()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Subtitle));
    }

    public Task EnsureLoadedAsync()
    {
        if (DesignMode) { ApplyDesignData(); return Task.CompletedTask; }
        return _firstLoad ??= RunLoadAsync();
    }

    [RelayCommand]
    private Task Refresh() => RunLoadAsync();

    private async Task RunLoadAsync()
    {
        IsLoading = true;
        try { await LoadAsync(); }
        catch (Exception ex)
        {
            Log.Error($"{GetType().Name} load failed", ex);
            ErrorMessage = Loc.T("common.load_failed");
        }
        finally { IsLoading = false; }
    }

    // --- shortcuts to the shared services ---------------------------------------------------
    protected static SupabaseClient Api => Svc.Api;
    protected static INavigator Nav => Svc.Nav;
    protected static IToastService Toast => Svc.Toast;
    protected static IDialogService Dialogs => Svc.Dialogs;
    protected static ReauthService Reauth => Svc.Reauth;
    protected static RealtimeService Realtime => Svc.Realtime;
    protected static DiskCache Cache => Svc.Cache;
    protected static FileService Files => Svc.Files;
    protected static AppEvents Events => Svc.Events;
}
