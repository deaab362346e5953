/*
 * Base view model for one observation section of a child's record. LoadAsync binds a child, then
 * either shows a design-mode state chosen by an environment variable or registers with
 * ObservationStore and fetches data. Fetched data and data pushed through ApplyShared both go
 * through ApplyAsync, which sets the error and stale text before passing data without an error to
 * the subclass's ApplyDataAsync. HasContent is computed from the loading, error and empty flags,
 * and each flag's change hook raises its notification.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;

public abstract partial class ObservationSectionBase : ViewModelBase, IChildRecordSection
{
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private string? _staleNote;

    public abstract string TitleKey { get; }

    public string ChildName => Child?.Name ?? "";

    public bool HasContent => !IsLoading && ErrorMessage == null && !IsEmpty;

    protected HubChild? Child { get; private set; }

    protected abstract Task ApplyDataAsync(ChildObservationData data);

    public abstract void ApplyDesignData();

    partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(HasContent));

    partial void OnErrorMessageChanged(string? value) => OnPropertyChanged(nameof(HasContent));

    partial void OnIsEmptyChanged(bool value) => OnPropertyChanged(nameof(HasContent));

    public async Task LoadAsync(HubChild child)
    {
        Child = child;
        OnPropertyChanged(nameof(ChildName));
        if (PageViewModel.DesignMode)
        {
            // Design mode picks a preview state: "loading" and "error" set only the flag or the
            // message, "empty" applies blank data to a placeholder child, and any other value
            // shows the subclass's sample data.
            switch (System.Environment.GetEnvironmentVariable("OBS_DESIGN_STATE"))
            {
                case "loading":
                    IsLoading = true;
                    return;
                case "error":
                    ErrorMessage = Loc.T("child-sec-observations.design.offline");
                    return;
                case "empty":
                    EnsureDesignChild();
                    await ApplyDataAsync(new ChildObservationData());
                    return;
                default:
                    ApplyDesignData();
                    return;
            }
        }
        // Registers this section for the child with the store before the first, non-forced fetch.
        ObservationStore.Listen(child.Id, this);
        await ReloadAsync(force: false);
    }

    /// <summary>
    /// Retry passes force: true to the store, unlike the initial load.
    /// </summary>
    [RelayCommand]
    private Task Retry() => ReloadAsync(force: true);

    private async Task ReloadAsync(bool force)
    {
        // With no bound child there is nothing to fetch, so the flags are left unchanged.
        if (Child == null) return;
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var data = await ObservationStore.GetAsync(Child.Id, force, this);
            await ApplyAsync(data);
        }
        catch (System.Exception ex)
        {
            Log.Error($"{GetType().Name}.LoadAsync failed", ex);
            ErrorMessage = Loc.T("common.load_failed");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Declared async void so callers need not await it; exceptions are caught and logged here
    /// because no task exists to carry them back.
    /// </summary>
    internal async void ApplyShared(ChildObservationData data)
    {
        try
        {
            await ApplyAsync(data);
        }
        catch (System.Exception ex)
        {
            Log.Error($"{GetType().Name}.ApplyShared failed", ex);
        }
    }

    private async Task ApplyAsync(ChildObservationData data)
    {
        ErrorMessage = data.Error;
        StaleNote = data.StaleSince is { } staleSince
            ? Loc.T("child-sec-observations.stale", Formats.DateAndTime(staleSince))
            : null;
        // Error data resets IsEmpty so the error shows instead of the empty state, and the
        // subclass's current data is not touched.
        if (data.Error != null)
        {
            IsEmpty = false;
            return;
        }
        await ApplyDataAsync(data);
    }

    protected void EnsureDesignChild()
    {
        // Keeps a child that LoadAsync has already set.
        if (Child != null) return;
        Child = ObservationsDesign.Child;
        OnPropertyChanged(nameof(ChildName));
    }
}
