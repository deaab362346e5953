using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Wizards.Child;

/// <summary>
/// The guardians step of creating a child: parents and linked supporters
/// of the current company, picked by search.
/// </summary>
public sealed partial class ChildGuardiansStepViewModel : ChildStepViewModel
{
    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _error;

    /// <summary>The whole pool, parents and externals alike, in one search.</summary>
    private readonly List<GuardianOption> _all = new();

    private bool _loaded;
    private string? _loadedFor;
    private int _generation;

    /// <summary>The matches in view. Empty while searching means nothing was found.</summary>
    public ObservableCollection<GuardianOption> Results { get; } = new();

    /// <summary>The people being linked.</summary>
    public ObservableCollection<GuardianOption> Selected { get; } = new();

    public ChildGuardiansStepViewModel(AddChildViewModel wizard) : base(wizard)
    {
        // HasSelected and SelectedHeading are computed from Selected, so they are raised on every
        // change to it.
        Selected.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasSelected));
            OnPropertyChanged(nameof(SelectedHeading));
            Changed();
        };
    }

    public override string Key => "guardians";

    public override string Heading => Loc.T("wizard-child.guardians.heading");

    public override string Lead => Loc.T("wizard-child.guardians.lead", ChildLabel);

    /// The partial failure note, when one source was unreachable.
    [ObservableProperty]
    private string? _partialNote;

    /// Guardians are optional; creation follows without any.
    public override bool IsValid => true;

    public override string ContinueLabel =>
        Selected.Count == 0 ? Loc.T("wizard-child.guardians.continue_without") : Loc.T("wizard-child.continue");

    public override string Value => Selected.Count switch
    {
        0 => Loc.T("wizard-child.guardians.none_short"),
        1 => Selected[0].Name,
        var n => Loc.T("wizard-child.guardians.count_short", n),
    };

    /// <summary>The selected ids, for <see cref="AddChildViewModel"/> to send.</summary>
    public IReadOnlyList<string> SelectedIds =>
        Selected.Select(g => g.UserId).ToList();

    /// Whether there is anyone to show free of the search box.
    public bool HasSelected => Selected.Count > 0;

    /// The count sitting above the chosen cards.
    public string SelectedHeading => Loc.T("wizard-child.guardians.selected", Selected.Count);

    /// Refines the matches.
    [ObservableProperty] private string _query = "";

    // ---- the four states ----

    public bool ShowSkeleton => IsLoading && !_loaded;

    /// <summary>
    /// The error panel shows only before the first successful fill. After that, a failed reload
    /// keeps the earlier list on screen, and the error stays hidden.
    /// </summary>
    public bool ShowError => Error is not null && !_loaded;

    public bool IsEmpty => _loaded && _all.Count == 0;

    /// <summary>
    /// No-match needs a non-empty pool, which keeps it apart from IsEmpty, where nobody was offered
    /// at all.
    /// </summary>
    public bool NoMatches => _loaded && _all.Count > 0 && Results.Count == 0;

    public bool ShowResults => Results.Count > 0;

    public bool ShowSearch => _loaded && _all.Count > 0;

    public string EmptyText => Loc.T("wizard-child.guardians.empty", ChildLabel);

    public string NoMatchText => Loc.T("wizard-child.guardians.no_matches", Query.Trim());

    /// The top-right count.
    public string CountText => Query.Trim().Length == 0
        ? Loc.T("wizard-child.guardians.count_all", _all.Count)
        : Loc.T("wizard-child.guardians.count_filtered", Results.Count, _all.Count);

    private void States()
    {
        OnPropertyChanged(nameof(ShowSkeleton));
        OnPropertyChanged(nameof(ShowError));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(NoMatches));
        OnPropertyChanged(nameof(ShowResults));
        OnPropertyChanged(nameof(ShowSearch));
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(NoMatchText));
        OnPropertyChanged(nameof(EmptyText));
    }

    public override void OnEntered()
    {
        // EmptyText embeds ChildLabel, so it is raised again on every entry, even when no load
        // follows.
        OnPropertyChanged(nameof(EmptyText));

        // No reload happens while a load is running, or when the pool is already loaded for the
        // current company. A company change clears _loaded, so the next entry loads again.
        if (IsLoading || (_loaded && _loadedFor == Wizard.BrandId))
        {
            return;
        }

        _ = LoadAsync();
    }

    public override Task ReloadAsync() => LoadAsync();

    [RelayCommand]
    private Task Retry() => LoadAsync();

    /// The company changed — forget the people, the selection and the loaded
    /// flag, restarting with the next open.
    internal void BrandChanged()
    {
        // Bumping the generation makes any load still in flight discard its results. That load's
        // finally block then skips resetting IsLoading, so it is cleared here.
        _generation++;
        IsLoading = false;
        _loaded = false;
        _loadedFor = null;
        _all.Clear();
        Results.Clear();
        Selected.Clear();
        PartialNote = null;
        Error = null;
        States();
    }

    /// Clears the selection when Skip confirms. Everything is marked unpicked
    /// first, the flag the cards bind.
    public void ClearSelection()
    {
        // Cards bind IsPicked, so every option is unpicked first. Clearing Selected alone would
        // leave cards showing as picked.
        foreach (var option in _all)
        {
            option.SetPicked(false);
        }

        Selected.Clear();
        Query = "";
    }

    // --- load --------------------------------------------------------------

    public async Task LoadAsync()
    {
        if (PageViewModel.DesignMode)
        {
            return;
        }

        var generation = ++_generation;
        var brandId = Wizard.BrandId;

        IsLoading = true;
        Error = null;
        PartialNote = null;

        try
        {
            var parentsTask = ChildWizardApi.People("parent", brandId);
            var externalsTask = ChildWizardApi.People("external", brandId);
            await Task.WhenAll(parentsTask, externalsTask);

            // Each load and each company change bumps _generation, so a load that finishes after a
            // newer load or a company change drops its results here instead of overwriting newer
            // state.
            if (generation != _generation)
            {
                return;
            }

            // Both tasks have finished after WhenAll, so reading Result does not block here.
            var parents = parentsTask.Result;
            var externals = externalsTask.Result;

            // Both failed — nothing to show.
            if (parents is ApiResult<List<HubPerson>>.Error e1 &&
                externals is ApiResult<List<HubPerson>>.Error)
            {
                // When both sources fail, _loaded and _loadedFor are left as they were, so the
                // next entry or Retry tries again.
                Error = e1.ErrorMessage;
                return;
            }

            // Two calls can overlap, so dedupe. A user who is both a parent
            // and an external lives once, as a parent.
            var pool = new Dictionary<string, (HubPerson Person, bool External)>();
            // Parents are added first, so TryAdd keeps the parent entry when the same UserId also
            // comes back as an external.
            foreach (var p in parents.ValueOrDefault ?? new())
            {
                pool.TryAdd(p.UserId, (p, false));
            }

            foreach (var p in externals.ValueOrDefault ?? new())
            {
                pool.TryAdd(p.UserId, (p, true));
            }

            Fill(pool.Values.Select(v => (v.Person, v.External)));
            _loadedFor = brandId;

            // A partial failure still shows what was found.
            if (parents is ApiResult<List<HubPerson>>.Error p1)
            {
                // Only one note can apply here. Both sources failing already returned early, so
                // the other source succeeded.
                PartialNote = Loc.T("wizard-child.guardians.partial_parents", p1.Message);
            }
            else if (externals is ApiResult<List<HubPerson>>.Error e3)
            {
                PartialNote = Loc.T("wizard-child.guardians.partial_externals", e3.Message);
            }
        }
        catch (Exception ex)
        {
            Log.Error("child wizard: guardians load failed", ex);
            if (generation == _generation)
            {
                Error = Loc.T("common.load_failed");
            }
        }
        finally
        {
            if (generation == _generation)
            {
                IsLoading = false;
                States();
            }
        }
    }

    /// Fills the matches from whoever was offered. Separate so the tests drive
    /// the state machine without HTTP.
    internal void Fill(IEnumerable<(HubPerson Person, bool External)> people)
    {
        // The selected ids are captured before _all is rebuilt, because the old options are
        // replaced by new GuardianOption instances and only the ids carry over.
        var keepSelecting = new HashSet<string>(Selected.Select(s => s.UserId));

        _all.Clear();
        // Results keep this order: names sorted by current culture, ignoring case.
        foreach (var (person, external) in people.OrderBy(p => p.Person.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            _all.Add(new GuardianOption(person, external, this));
        }

        // Only people still offered stay selected.
        Selected.Clear();
        foreach (var option in _all.Where(g => keepSelecting.Contains(g.UserId)))
        {
            // SetPicked is used rather than IsPicked so that Toggle is not called back while
            // Selected is being rebuilt.
            option.SetPicked(true);
            Selected.Add(option);
        }

        _loaded = true;
        Refilter();
    }

    private void Refilter()
    {
        var q = Query.Trim();
        Results.Clear();
        foreach (var option in _all.Where(g => g.Matches(q)))
        {
            Results.Add(option);
        }

        States();
    }

    /// Called back from the cards.
    internal void Toggle(GuardianOption option, bool picked)
    {
        if (picked)
        {
            // Guards against a duplicate entry if the same option is picked twice.
            if (!Selected.Contains(option))
            {
                Selected.Add(option);
            }
        }
        else
        {
            // Removing an option that is not in Selected does nothing.
            Selected.Remove(option);
        }
    }

    /// Search-and-pick: a single match clicks through.
    public void PickSingleMatch()
    {
        if (Results.Count == 1)
        {
            // Setting IsPicked goes through Toggle, so this adds the match to Selected or removes
            // it.
            Results[0].IsPicked = !Results[0].IsPicked;
        }
    }

    partial void OnQueryChanged(string value) => Refilter();
    partial void OnIsLoadingChanged(bool value) => States();
    partial void OnErrorChanged(string? value) => States();
}

/// <summary>One person up for a supporter link.</summary>
public sealed partial class GuardianOption : ObservableObject
{
    private readonly ChildGuardiansStepViewModel _step;
    private bool _isPicked;

    public GuardianOption(HubPerson person, bool external, ChildGuardiansStepViewModel step)
    {
        Person = person;
        IsExternal = external;
        _step = step;
    }

    public HubPerson Person { get; }

    public string UserId => Person.UserId;

    public string Name => Person.Name;

    public string? Email => Person.Email;

    /// A name doubles for an email when the server offered nothing better.
    public bool HasEmail => !string.IsNullOrWhiteSpace(Person.Email) && Person.Email != Name;

    /// Parents and externals, named apart.
    public bool IsExternal { get; }

    public string RoleLabel =>
        Loc.T(IsExternal ? "wizard-child.guardians.role_external" : "wizard-child.guardians.role_parent");

    public string RemoveTip => Loc.T("wizard-child.guardians.remove", Name);

    /// For the avatar fallback.
    public string Initials
    {
        get
        {
            var parts = Name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length switch
            {
                0 => "?",
                1 => parts[0][..1].ToUpperInvariant(),
                _ => (parts[0][..1] + parts[^1][..1]).ToUpperInvariant(),
            };
        }
    }

    /// <summary>
    /// An empty query matches everyone. Callers pass the query already trimmed.
    /// </summary>
    internal bool Matches(string q) =>
        q.Length == 0
        || Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
        || (Email?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false);

    public bool IsPicked
    {
        get => _isPicked;
        set
        {
            // Without this guard, re-setting the same value would call Toggle again.
            if (value == _isPicked)
            {
                return;
            }

            _isPicked = value;
            OnPropertyChanged();
            _step.Toggle(this, value);
        }
    }

    /// Sets the flag without calling back into the step.
    internal void SetPicked(bool value)
    {
        if (value == _isPicked)
        {
            return;
        }

        _isPicked = value;
        OnPropertyChanged(nameof(IsPicked));
    }

    [RelayCommand]
    private void Remove() => IsPicked = false;
}
