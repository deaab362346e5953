/*
 * Loads a child's food and drink observations, groups them into days and shows the newest days in
 * Days, up to five unless the user asks for all. LoadAsync records the child and reads once, then
 * subscribes to the care channel so later changes trigger quiet re-reads. ReadAsync hands rows to
 * Take, which groups and filters them; Show then rebuilds the visible slice, and Raise refreshes
 * the derived flags after each step. Dispose ends the live subscription.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Care;

/// <summary>What food and drink the child has had, by day. Fed by
/// <see cref="CareApi.FoodDrinkAsync"/> and kept live by the care channel.</summary>
[ChildRecordSection("food-drink", Order = 50, SideColumn = true)]
public sealed partial class FoodDrinkSectionViewModel : ViewModelBase, IChildRecordSection,
    ICollapsibleSection, IDisposable
{
    private string _childId = "";
    private string _firstName = "";

    /// <summary>
    /// Every grouped day, newest first; Days holds at most FirstDays of these unless ShowAll is on.
    /// </summary>
    private List<FoodDay> _all = new();
    private const int FirstDays = 5;

    private IDisposable _live;

    public ObservableCollection<FoodDay> Days { get; } = new();

    [ObservableProperty] private bool _isReady;
    [ObservableProperty] private bool _isReloading;
    [ObservableProperty] private string _loadError;
    [ObservableProperty] private bool _showAll;

    public string TitleKey => "child-sec-care.food.title";
    public bool HasDays => Days.Count > 0;
    /// <summary>
    /// True only after a successful load that produced no days, so the section collapses only then
    /// and stays open while loading or on error.
    /// </summary>
    public bool ShowEmpty => IsReady && LoadError == null && _all.Count == 0;
    public bool IsCollapsed => ShowEmpty;
    public bool ShowError => IsReady && LoadError != null;

    /// <summary>
    /// Example: with 8 days and ShowAll off, HiddenCount is 3 and HasMore is true; with ShowAll on
    /// it is 0 and CanShowFewer is true.
    /// </summary>
    public int HiddenCount => ShowAll ? 0 : Math.Max(0, _all.Count - FirstDays);
    public bool HasMore => HiddenCount > 0;
    public bool CanShowFewer => ShowAll && _all.Count > FirstDays;
    public string MoreText => Loc.T(HiddenCount == 1 ? "child-sec-care.food.more_one" : "child-sec-care.food.more", HiddenCount);

    public string Subtitle => _firstName.Length > 0
        ? Loc.T("child-sec-care.food.subtitle", _firstName)
        : Loc.T("child-sec-care.food.subtitle_anon");
    public string EmptyText => _firstName.Length > 0
        ? Loc.T("child-sec-care.food.empty", _firstName)
        : Loc.T("child-sec-care.food.empty_anon");

    /// <summary>
    /// The derived flags read IsReady and LoadError, so they are re-announced whenever either
    /// changes.
    /// </summary>
    partial void OnIsReadyChanged(bool value) => Raise();

    partial void OnLoadErrorChanged(string value) => Raise();

    public async Task LoadAsync(HubChild child)
    {
        _childId = child.Id;
        _firstName = MorningNoteSectionViewModel.FirstNameOf(child);
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(EmptyText));

        if (PageViewModel.DesignMode)
        {
            ApplyDesignData();
            return;
        }

        await ReadAsync();
        // The ??= subscribes only once; later loads reuse the watch, whose callback re-reads
        // quietly with whatever _childId holds at that moment.
        _live ??= CareLive.Watch<FoodDrinkSectionViewModel>("food-drink", "observations", this,
            static s => s.ReadAsync(quiet: true));
    }

    private async Task ReadAsync(bool quiet = false)
    {
        // Only quiet reloads show the reloading flag. A failed quiet reload leaves the shown days
        // and the current error alone, unless nothing has loaded yet.
        if (quiet) IsReloading = true;
        try
        {
            if (await CareApi.FoodDrinkAsync(_childId, limit: 60) is ApiResult<List<FoodDrinkRow>>.Ok ok)
            {
                Take(ok.Value);
                LoadError = null;
            }
            else if (!quiet || _all.Count == 0)
            {
                LoadError = Loc.T("child-sec-care.food.failed");
            }
        }
        catch (Exception e)
        {
            Log.Error("child-sec-care: food and drink load failed", e);
            if (!quiet || _all.Count == 0)
            {
                LoadError = Loc.T("child-sec-care.food.failed");
            }
        }
        finally
        {
            // These run even on failure, so the error or empty state can appear instead of a
            // lasting loading state.
            IsReloading = false;
            IsReady = true;
            Raise();
        }
    }

    /// <summary>Collects the flat list of observations into days, and takes out the days that
    /// carry neither a meal nor a drink.</summary>
    private void Take(IEnumerable<FoodDrinkRow> rows)
    {
        // Days with a null Day sort last because they are ordered as DateOnly.MinValue. Example:
        // two Monday rows with foods "Apple" and " apple " and no drinks give one Monday day whose
        // food list is just "Apple".
        _all = rows.GroupBy(r => r.Day)
            .Select(g => new FoodDay(
                g.Key,
                CareClock.Heading(g.Key),
                Dedupe(g.Select(r => r.Food)),
                Dedupe(g.Select(r => r.Drink))))
            .Where(d => d.HasFoods || d.HasDrinks)
            .OrderByDescending(d => d.Day ?? DateOnly.MinValue)
            .ToList();
        Show();
    }

    /// <summary>Trims the entries, drops the empty ones and keeps one of each, ignoring case.
    /// The copies need not be next to each other.</summary>
    internal static List<string> Dedupe(IEnumerable<string> xs) =>
        xs.Select(x => x?.Trim())
            .Where(x => !string.IsNullOrEmpty(x))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    private void Show()
    {
        Days.Clear();
        // Days is cleared and refilled on every call, so the visible list always mirrors _all and
        // ShowAll.
        foreach (FoodDay day in ShowAll ? _all : _all.Take(FirstDays))
        {
            Days.Add(day);
        }
        Raise();
    }

    [RelayCommand]
    private void ToggleMore()
    {
        // Only the visible slice changes; nothing is fetched again.
        ShowAll = !ShowAll;
        Show();
    }

    [RelayCommand]
    private Task Retry() => ReadAsync();

    private void Raise()
    {
        foreach (string p in new[] { nameof(HasDays), nameof(ShowEmpty), nameof(IsCollapsed),
                                     nameof(ShowError), nameof(HiddenCount), nameof(HasMore),
                                     nameof(CanShowFewer), nameof(MoreText) })
        {
            OnPropertyChanged(p);
        }
    }

    public void Dispose()
    {
        // Clearing _live lets a later LoadAsync subscribe afresh.
        _live?.Dispose();
        _live = null;
    }

    private void ApplyDesignData()
    {
        // Design mode takes its state from CareDesign rather than the API, so both the error view
        // and the filled list can be previewed.
        if (CareDesign.State == "error")
        {
            LoadError = Loc.T("child-sec-care.food.failed");
        }
        else
        {
            Take(CareDesign.Meals());
        }
        IsReady = true;
        Raise();
    }
}
