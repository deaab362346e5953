using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Features.Children.List;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;
using Material.Icons;

namespace ZalvoVo.Desktop.Features.Wizards.External;

/// <summary>
/// Add a parent or guardian to the hub: details, brand, children, then a review that creates
/// the account and sends the invitation email. Reached from People only.
/// </summary>
[NavFeature("add-external",
    TitleKey = "wizard-external.nav",
    Icon = "AccountTieOutline",
    Section = NavSection.People,
    Hidden = true,
    Capability = "isAdmin")]
public sealed partial class AddExternalViewModel : StepperPageViewModel
{
    public const int DetailsStep = 0;
    public const int BrandStep = 1;
    public const int ChildrenStep = 2;
    public const int ReviewStep = 3;

    private const string BrandsCacheKey = "wizard-external.brands";

    public ObservableCollection<BrandOption> Brands { get; } = [];
    /// <summary>
    /// Results and Selected share one ChildPick instance per child id.
    /// </summary>
    public ObservableCollection<ChildPick> Results { get; } = [];
    public ObservableCollection<ChildPick> Selected { get; } = [];
    public ObservableCollection<RailStep> Rail { get; } = [];

    [ObservableProperty] private string _fullName = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private bool _nameTouched;
    [ObservableProperty] private bool _emailTouched;
    /// <summary>The server said this email already has an account, however it is cased.</summary>
    [ObservableProperty] private bool _emailConflict;

    [ObservableProperty] private BrandOption? _selectedBrand;
    [ObservableProperty] private bool _brandTouched;
    [ObservableProperty] private string? _brandsNote;

    /// <summary>What is being typed, as typed. The search trims a copy.</summary>
    [ObservableProperty] private string _query = "";
    [ObservableProperty] private bool _isSearching;
    [ObservableProperty] private bool _searchedOnce;
    [ObservableProperty] private string? _searchError;
    [ObservableProperty] private string? _removedNote;

    private CancellationTokenSource? _searchCts;
    private readonly Dictionary<string, string> _locationNames = [];
    /// <summary>
    /// The trimmed query that the current Results answer, or null when they answer none.
    /// </summary>
    private string? _resultsQuery;
    private bool _searchPending;
    /// <summary>Enter was pressed ahead of that search: take its top match when it lands.</summary>
    private bool _pickWhenReady;
    /// <summary>
    /// Starts true, so the first visit to the children step searches.
    /// </summary>
    private bool _searchStale = true;
    private List<HubChild>? _designChildren;

    [ObservableProperty] private string? _createError;
    [ObservableProperty] private string? _createNotice;
    /// <summary>Set once the account exists; this is what the done step reads.</summary>
    [ObservableProperty] private ExternalCreated? _created;
    [ObservableProperty] private bool _codeCopied;
    private DispatcherTimer? _copiedTimer;

    private readonly WizardLeaveGuard _exit = new();
    private readonly LastStepSettle _settle = new();

    /// <summary>The furthest step reached. The rail jumps only backwards from here.</summary>
    private int _furthest;

    public AddExternalViewModel()
    {
        // Read once here. A later change of role is not seen by this page.
        IsAdmin = Svc.Auth.IsAdmin;
        BlockedMessage = IsAdmin ? null : Loc.T("wizard-external.blocked.body");

        string[] names = ["wizard-external.rail.details", "wizard-external.rail.brand",
            "wizard-external.rail.children", "wizard-external.rail.review"];
        for (var i = 0; i < names.Length; i++)
            Rail.Add(new RailStep(i, names[i], i == names.Length - 1, JumpTo));

        // A change in the children refreshes everything derived from them, the rail included.
        Selected.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(SelectedHeading));
            StateChanged();
        };
        PropertyChanged += OnOwnPropertyChanged;
        // Run once by hand, because the first step is set without a change event.
        StepMoved();
    }

    protected override string TitleKey => "wizard-external.title";
    public override string Subtitle => Loc.T("wizard-external.subtitle");

    public bool IsAdmin { get; }
    public string? BlockedMessage { get; }
    public bool IsBlocked => BlockedMessage is not null;

    /// <summary>
    /// The view owns focus, so this names the box that a step change or a refused Next
    /// should put it in: the first box, or the brand list, or Search.
    /// </summary>
    public event Action<string>? FocusRequested;

    // ---------------- step 1: name and email ----------------

    public bool NameValid => FullName.Trim().Length >= 2;
    public bool EmailValid => ExternalText.IsEmail(Email);

    /// <summary>The name saved, whatever spacing the input left in it.</summary>
    public string CleanName => string.Join(' ', FullName.Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>The address as it will be saved: trimmed and lowercased.</summary>
    public string CleanEmail => Email.Trim().ToLowerInvariant();

    public string? NameError => NameTouched && !NameValid
        ? (FullName.Trim().Length == 0 ? Loc.T("wizard-external.details.name_required") : Loc.T("wizard-external.details.name_short"))
        : null;

    /// <summary>
    /// A conflict outranks everything else and shows even if the box was never touched.
    /// </summary>
    public string? EmailError => EmailConflict
        ? Loc.T("wizard-external.details.email_taken")
        : EmailTouched && !EmailValid
            ? (Email.Trim().Length == 0 ? Loc.T("wizard-external.details.email_required") : Loc.T("wizard-external.details.email_invalid"))
            : null;

    public bool HasNameError => NameError is not null;
    public bool HasEmailError => EmailError is not null;

    /// <summary>
    /// Falls back to a localised word when the name yields no first name.
    /// </summary>
    public string FirstName => ExternalText.FirstName(CleanName) is { Length: > 0 } first ? first : Loc.T("wizard-external.them");

    partial void OnFullNameChanged(string value) => StateChanged();

    partial void OnEmailChanged(string value)
    {
        // Any edit clears the server's verdict, a change of case included, because that verdict
        // was about the address as sent.
        EmailConflict = false;
        StateChanged();
    }

    partial void OnNameTouchedChanged(bool value) => StateChanged();
    partial void OnEmailTouchedChanged(bool value) => StateChanged();
    partial void OnEmailConflictChanged(bool value) => StateChanged();

    public void NameBlurred()
    {
        // Leaving an empty box does not count as touched, so tabbing past it raises no "required"
        // error. Next marks both boxes anyway.
        if (FullName.Length > 0) NameTouched = true;
    }

    public void EmailBlurred()
    {
        if (Email.Length > 0) EmailTouched = true;
    }

    // ---------------- step 2: brand ----------------

    public bool HasBrands => Brands.Count > 0;
    /// <summary>
    /// Only while the list is empty, so a reload over brands already shown keeps them visible.
    /// </summary>
    public bool ShowBrandSkeleton => IsLoading && Brands.Count == 0;
    /// <summary>
    /// Never shown for an empty list, which has a state of its own.
    /// </summary>
    public bool ShowBrandRequired => BrandTouched && SelectedBrand is null && Brands.Count > 0;
    public string BrandName => SelectedBrand?.Name ?? Loc.T("wizard-external.none");

    /// <summary>Whether the brands page is there to open from a dead end here.</summary>
    public bool CanOpenBrands => FeatureCatalog.Find("admin-brands") is not null;

    private void SelectBrand(BrandOption option)
    {
        if (IsBusy || IsFinished) return;
        SelectedBrand = option;
    }

    partial void OnSelectedBrandChanged(BrandOption? oldValue, BrandOption? newValue)
    {
        foreach (var b in Brands) b.IsSelected = ReferenceEquals(b, newValue);
        // Compared by id, so a fresh option with the same id keeps the chosen children, the
        // results and the location names.
        if (oldValue?.Id != newValue?.Id)
        {
            // A child of another brand cannot be linked through this one: removed, and named.
            var dropped = Selected.Where(c => c.BrandId is not null && c.BrandId != newValue?.Id).ToList();
            foreach (var child in dropped)
            {
                child.IsSelected = false;
                Selected.Remove(child);
            }
            RemovedNote = dropped.Count == 0
                ? null
                : dropped.Count == 1
                    ? Loc.T("wizard-external.children.removed_one", dropped[0].Name)
                    : Loc.T("wizard-external.children.removed_many", dropped.Count);

            // The rows, any deferred Enter and the room names all belonged to the old brand.
            // Marking the search stale makes the next visit to the children step search again.
            Results.Clear();
            _resultsQuery = null;
            _pickWhenReady = false;
            _locationNames.Clear();
            _searchStale = true;
            // Not awaited. LoadLocationsAsync discards its answer if the brand has changed again
            // by the time it lands.
            if (newValue is not null) _ = LoadLocationsAsync(newValue.Id);
        }
        OnPropertyChanged(nameof(BrandName));
        OnPropertyChanged(nameof(ShowBrandRequired));
        OnPropertyChanged(nameof(SearchWatermark));
        StateChanged();
    }

    partial void OnBrandTouchedChanged(bool value) => OnPropertyChanged(nameof(ShowBrandRequired));

    private void SetBrands(IEnumerable<HubBrand> brands)
    {
        var keep = SelectedBrand?.Id;
        Brands.Clear();
        foreach (var brand in brands.OrderBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase))
            Brands.Add(new BrandOption(brand, SelectBrand));

        // The previous choice is kept by id. Otherwise the brand is picked automatically only when
        // it is the only one. For example, three brands and no earlier choice leave nothing
        // selected.
        var chosen = Brands.FirstOrDefault(b => b.Id == keep) ?? (Brands.Count == 1 ? Brands[0] : null);
        // Same id, a fresh option: the detail this page shows is still right, so keep the object
        // and only refresh its marks. A changed selection re-reads the locations namespace.
        if (!ReferenceEquals(chosen, SelectedBrand))
        {
            // `OnSelectedBrandChanged` reads the id this assignment leaves behind.
            SelectedBrand = chosen;
        }
        else
        {
            foreach (var b in Brands) b.IsSelected = b.Id == chosen?.Id;
        }

        OnPropertyChanged(nameof(HasBrands));
        OnPropertyChanged(nameof(ShowBrandSkeleton));
        OnPropertyChanged(nameof(ShowBrandRequired));
    }

    // ---------------- step 3: children ----------------

    public bool HasSelected => Selected.Count > 0;
    public string SelectedHeading => Loc.T("wizard-external.children.assigned", Selected.Count);

    public string SearchWatermark => SelectedBrand is { } brand
        ? Loc.T("wizard-external.children.search_in", brand.Name)
        : Loc.T("wizard-external.children.search");

    /// <summary>
    /// Only before the first answer. Later searches keep the old rows on screen until the new ones
    /// land.
    /// </summary>
    public bool ShowResultsSkeleton => IsSearching && !SearchedOnce;
    /// <summary>
    /// An error shows only when there are no rows to keep.
    /// </summary>
    public bool ShowResultsError => SearchError is not null && Results.Count == 0;

    /// <summary>
    /// The one true zero. Distinct from a failure, and from a search that typed away the question:
    /// a broken connection must never read as "nobody in your groups yet".
    /// </summary>
    public bool ShowNoChildren =>
        SearchedOnce && !IsSearching && SearchError is null && Results.Count == 0
        && Query.Trim().Length == 0;

    public bool ShowNoMatches =>
        SearchedOnce && !IsSearching && SearchError is null && Results.Count == 0
        && Query.Trim().Length > 0;

    public string NoMatchesText => Loc.T("wizard-external.children.no_matches", Query.Trim());

    public bool ShowResults => Results.Count > 0;

    /// <summary>The tip or the over-25 notice, and only when they say something.</summary>
    public string? ResultsFootnote =>
        SearchedOnce && Results.Count > 0
            ? (Results.Count >= ExternalWizardApi.SearchLimit
                ? Loc.T("wizard-external.children.limit", ExternalWizardApi.SearchLimit)
                : Loc.T("wizard-external.children.enter_tip"))
            : null;

    private void ResultsStateChanged()
    {
        OnPropertyChanged(nameof(ShowResultsSkeleton));
        OnPropertyChanged(nameof(ShowResultsError));
        OnPropertyChanged(nameof(ShowNoChildren));
        OnPropertyChanged(nameof(ShowNoMatches));
        OnPropertyChanged(nameof(ShowResults));
        OnPropertyChanged(nameof(ResultsFootnote));
    }

    private void Toggle(ChildPick pick)
    {
        if (IsBusy || IsFinished) return;
        var held = Selected.FirstOrDefault(c => c.Id == pick.Id);
        if (held is not null)
        {
            held.IsSelected = false;
            Selected.Remove(held);
            // Selection is found by id, and any row with that id is unmarked, whatever instance it
            // is.
            foreach (var r in Results.Where(r => r.Id == pick.Id)) r.IsSelected = false;
        }
        else
        {
            pick.IsSelected = true;
            Selected.Add(pick);
        }
        // Any tap by the user retires the note about children removed by a brand change.
        RemovedNote = null;
    }

    [RelayCommand]
    private void ClearSelected()
    {
        foreach (var c in Selected.ToList()) c.IsSelected = false;
        Selected.Clear();
        foreach (var r in Results) r.IsSelected = false;
    }

    /// <summary>
    /// Enter in the search box is the one key a keyboard user has, so it is the one the page
    /// honours: the top match goes in, as a row tap does. With nothing to pick it does nothing.
    ///
    /// Pressed ahead of the search {300 ms behind the last keystroke} it used to do nothing
    /// at all, so a fast typist got a dead key. It now asks, and `RunSearchAsync` takes that match
    /// the moment the results land.
    /// </summary>
    public bool PickTopMatch()
    {
        var query = Query.Trim();
        if (query.Length == 0 || IsBusy || IsFinished) return false;
        // The rows on screen do not yet answer the trimmed text, so the pick is deferred. True
        // means the key was handled, now or later.
        if (_searchPending || IsSearching || _resultsQuery != query)
        {
            _pickWhenReady = true;
            return true;
        }

        _pickWhenReady = false;
        // The first row not yet chosen, so each further Enter adds the next match.
        var top = Results.FirstOrDefault(r => !r.IsSelected);
        if (top is null) return false;
        Toggle(top);
        return true;
    }

    /// <summary>Straight in the way the user asked, with no debounce behind it.</summary>
    [RelayCommand]
    private void RetrySearch() => QueueSearch(immediate: true);

    partial void OnQueryChanged(string value)
    {
        // Each edit withdraws a deferred pick. An Enter after this edit sets it again.
        _pickWhenReady = false;
        OnPropertyChanged(nameof(NoMatchesText));
        QueueSearch();
    }

    partial void OnIsSearchingChanged(bool value) => ResultsStateChanged();
    partial void OnSearchedOnceChanged(bool value) => ResultsStateChanged();
    partial void OnSearchErrorChanged(string? value) => ResultsStateChanged();

    /// <summary>
    /// The mobile pattern: a 300 ms quiet gap, then one search, superseding what was in flight.
    /// There is no input behind an entry to the step, so it asks at once.
    /// </summary>
    /// <param name="immediate">Override the step gate for an entry or a retry: there is no typing behind it, so it owes no quiet gap.</param>
    private async void QueueSearch(bool immediate = false)
    {
        // async void, so every exception has to be caught inside. Cancelling first means each
        // keystroke supersedes the delay or request still running.
        _searchCts?.Cancel();
        // Off the children step, typing only marks the results stale. StepMoved runs the search on
        // the next entry.
        if (!immediate && Step is not ChildrenStep)
        {
            _searchStale = true;
            _searchPending = false;
            IsSearching = false;
            return;
        }
        // Captured locally because a newer call replaces _searchCts; the finally block touches
        // shared state only while this call is still the latest.
        var cts = _searchCts = new CancellationTokenSource();
        _searchPending = true;
        try
        {
            // The first search is immediate: wait while typing, not before the box is filled in.
            if (!immediate && SearchedOnce)
                await Task.Delay(TimeSpan.FromMilliseconds(300), cts.Token);
            await RunSearchAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Deactivated or retyped.
        }
        catch (Exception ex)
        {
            Log.Error("wizard-external search failed", ex);
            if (!cts.IsCancellationRequested)
            {
                SearchError = Loc.T("common.load_failed");
                IsSearching = false;
            }
        }
        finally
        {
            // A superseded call must not clear the pending flag or the spinner that belong to its
            // successor.
            if (ReferenceEquals(_searchCts, cts))
            {
                _searchPending = false;
                // A normal finish has already cleared IsSearching in RunSearchAsync. Only a
                // cancelled run leaves it set.
                if (cts.IsCancellationRequested) IsSearching = false;
                // A deferred Enter never outlives a cancelled or failed search, so it cannot land
                // on a later, unrelated answer.
                if (cts.IsCancellationRequested || SearchError is not null) _pickWhenReady = false;
            }
        }
    }

    private async Task RunSearchAsync(CancellationToken ct)
    {
        // Cleared at the start, so a brand change during the request marks the results stale
        // again.
        _searchStale = false;
        IsSearching = true;
        SearchError = null;
        // Read once. The check below compares it with the box as it stands when the answer lands.
        var query = Query.Trim();

        List<HubChild> candidates;
        if (DesignMode)
        {
            candidates = (_designChildren ?? [])
                .Where(c => c.BrandId == SelectedBrand?.Id
                            && (query.Length == 0 || (c.DisplayName ?? "").Contains(query, StringComparison.CurrentCultureIgnoreCase)))
                .Take(ExternalWizardApi.SearchLimit)
                .ToList();
        }
        else
        {
            var result = await ExternalWizardApi.SearchChildren(query, SelectedBrand?.Id, ct);
            // A cancel that lands together with the response still drops it, so old rows never
            // replace newer ones.
            if (ct.IsCancellationRequested) return;
            if (result is not ApiResult<ChildrenListResponse>.Ok ok)
            {
                SearchError = result.ErrorMessage ?? Loc.T("common.load_failed");
                IsSearching = false;
                // Set on failure too, so the error shows instead of the first-load skeleton.
                SearchedOnce = true;
                return;
            }
            candidates = (ok.Value.Children ?? [])
                .Where(c => SelectedBrand is null || c.BrandId is null || c.BrandId == SelectedBrand.Id)
                .ToList();
        }

        Results.Clear();
        // Sorted here by display name, so the "top match" is the first name alphabetically, not
        // the server's order.
        foreach (var child in candidates.OrderBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            // One instance per child: the row still being selected is the selected one.
            var pick = Selected.FirstOrDefault(s => s.Id == child.Id) ?? new ChildPick(child, Toggle);
            pick.IsSelected = Selected.Contains(pick);
            pick.LocationName = child.LocationId is not null && _locationNames.TryGetValue(child.LocationId, out var room)
                ? room
                : null;
            Results.Add(pick);
        }
        // Recorded only once the rows are in, so PickTopMatch never pairs this text with older
        // rows.
        _resultsQuery = query;
        _searchPending = false;
        IsSearching = false;
        SearchedOnce = true;
        ResultsStateChanged();

        // A stale answer must never settle a question this step stopped asking.
        if (_pickWhenReady && query.Length > 0 && query == Query.Trim() && IsChildrenStep && !IsBusy)
        {
            _pickWhenReady = false;
            var top = Results.FirstOrDefault(r => !r.IsSelected);
            if (top is not null) Toggle(top);
        }
    }

    /// <summary>
    /// One call per brand, the room names taken for the child rows. No failure surface of its
    /// own: a room name is a bonus, not a fact.
    /// </summary>
    private async Task LoadLocationsAsync(string? brandId)
    {
        if (DesignMode) return;
        try
        {
            var result = await ExternalWizardApi.Locations(brandId);
            // Dropped if the brand changed while the request ran. On failure the map stays as the
            // brand change left it, which is empty.
            if (result is not ApiResult<LocationsListResponse>.Ok ok || SelectedBrand?.Id != brandId) return;

            _locationNames.Clear();
            foreach (var location in ok.Value.Locations ?? [])
                if (!string.IsNullOrEmpty(location.Id))
                    _locationNames[location.Id] = location.DisplayName;
            // Rows that lie in both lists are the same instance, so setting one twice does no
            // harm.
            foreach (var child in Results.Concat(Selected))
                if (child.LocationId is not null && _locationNames.TryGetValue(child.LocationId, out var room))
                    child.LocationName = room;
        }
        catch (Exception ex)
        {
            Log.Warn($"wizard-external locations: {ex.Message}");
        }
    }

    // ---------------- step 4: review and done ----------------

    public bool HasCreateError => CreateError is not null;
    public bool HasCreateNotice => CreateNotice is not null;

    partial void OnCreateErrorChanged(string? value) => OnPropertyChanged(nameof(HasCreateError));
    partial void OnCreateNoticeChanged(string? value) => OnPropertyChanged(nameof(HasCreateNotice));

    public string ChildrenSummary => Selected.Count == 0
        ? Loc.T("wizard-external.review.no_children")
        : string.Join(", ", Selected.Select(c => c.Name));

    /// <summary>Whether there is anyone to link this person to.</summary>
    public bool HasChildrenSummary => Selected.Count > 0;

    /// <summary>The same words on the review and the done step, so the two say one thing with one count.</summary>
    public string ChildrenCount => Selected.Count == 1
        ? Loc.T("wizard-external.children.count_one")
        : Loc.T("wizard-external.children.count_many", Selected.Count);

    /// <summary>The review step's reassurance, saying which inbox the invitation goes to.</summary>
    public string ReviewEmailLine => Loc.T("wizard-external.review.next_email", FirstName, CleanEmail);

    public string ReviewSeeLine => Selected.Count == 0
        ? Loc.T("wizard-external.review.next_see_none", FirstName)
        : Loc.T("wizard-external.review.next_see", FirstName, ChildrenCount);

    protected override int StepCount => 4;

    /// <summary>
    /// The children step always passes, since zero children is allowed. The review step repeats the
    /// details and brand checks because it can be reached by a jump.
    /// </summary>
    protected override bool CanAdvance(int step) => !IsBlocked && step switch
    {
        DetailsStep => NameValid && EmailValid && !EmailConflict,
        BrandStep => SelectedBrand is not null,
        ChildrenStep => true,
        ReviewStep => IsAdmin && NameValid && EmailValid && !EmailConflict && SelectedBrand is not null,
        _ => false,
    };

    protected override async Task<bool> FinishAsync()
    {
        // The account already exists: a later invocation must not create it twice.
        if (Created is not null) return true;

        // A click that lands as the step arrives is not a send.
        if (_settle.JustArrived) return false;

        CreateError = null;
        CreateNotice = null;
        // Checked again at send time, although the page would be blocked for a non-admin.
        if (!IsAdmin || SelectedBrand is null)
        {
            CreateError = Loc.T("wizard-external.blocked.body");
            return false;
        }

        // The ids are taken before the await, so edits made while the call is in flight do not
        // change what was sent.
        var childIds = Selected.Select(c => c.Id).ToList();
        var result = await ExternalWizardApi.Create(CleanName, CleanEmail, SelectedBrand.Id, childIds);
        switch (result)
        {
            // Counted as created when the payload says Ok or carries a user id, even if the Ok
            // flag is false.
            case ApiResult<ExternalCreated>.Ok ok when ok.Value.Ok || !string.IsNullOrEmpty(ok.Value.UserId):
                Created = ok.Value;
                Svc.Events.Raise(AppEvents.PeopleChanged);
                // Raised only when links were actually sent.
                if (childIds.Count > 0) Svc.Events.Raise(AppEvents.ChildrenChanged);
                return true;
            case ApiResult<ExternalCreated>.Ok ok:
                CreateError = ok.Value.Error ?? Loc.T("wizard-external.error.generic");
                return false;
            // Setting EmailConflict makes the details step fail CanAdvance, so the next send from
            // the review returns there.
            case ApiResult<ExternalCreated>.Error { Status: 409 }:
                // Mark the email visibly wrong, not only in a status line.
                EmailConflict = true;
                CreateError = Loc.T("wizard-external.error.conflict", CleanEmail);
                return false;
            // Comes after the 409 case and before the general error case. A reviewer refusal shows
            // as a notice, not as an error.
            case ApiResult<ExternalCreated>.Error e when IsReviewerRefusal(e):
                CreateNotice = Loc.T("wizard-external.error.reviewer");
                return false;
            case ApiResult<ExternalCreated>.Error e:
                CreateError = string.IsNullOrWhiteSpace(e.Message) ? Loc.T("wizard-external.error.generic") : e.Message;
                return false;
            default:
                CreateError = Loc.T("wizard-external.error.generic");
                return false;
        }
    }

    /// <summary>
    /// Matched on status 403 plus this message text. Any other 403 falls through to the plain
    /// error.
    /// </summary>
    private static bool IsReviewerRefusal(ApiResult<ExternalCreated>.Error error) =>
        error.Status == 403 && error.Message.Contains("Reviewer mode", StringComparison.OrdinalIgnoreCase);

    // ---------------- the shell ----------------

    /// <summary>"Change the email" sends the user to the email step with focus in it.</summary>
    [RelayCommand]
    private void ChangeEmail()
    {
        if (IsBusy) return;
        // The error must show the moment the box gets focus, not after the first correction.
        EmailTouched = true;
        // Setting the step runs StepMoved, which asks for focus in the name box unless there is a
        // conflict. The request below therefore has to come after it to win.
        Step = DetailsStep;
        FocusRequested?.Invoke("email");
    }

    [RelayCommand]
    private void EditStep(string? which)
    {
        if (IsBusy || IsFinished || !int.TryParse(which, out var index)) return;
        JumpTo(index);
    }

    /// <summary>
    /// The email's actual fate, which is the whole point of this step: reported, because a dead
    /// SMTP connection must not read as success.
    /// </summary>
    public bool EmailSent => Created?.EmailSent == true;

    public string DoneHeading => EmailSent
        ? Loc.T("wizard-external.done.heading", FirstName)
        : Loc.T("wizard-external.done.heading_no_email");

    public string DoneBody => EmailSent
        ? Loc.T("wizard-external.done.body", CleanEmail, FirstName)
        : Loc.T("wizard-external.done.body_no_email", FirstName);

    /// <summary>
    /// For example, " ab12 " becomes "AB12". A null or empty code gives null.
    /// </summary>
    public string? SetupCode => Created?.SetupCode is { Length: > 0 } c ? c.Trim().ToUpperInvariant() : null;

    /// <summary>Grouped for reading.</summary>
    public string SetupCodeDisplay => SetupCode is { } code ? ExternalText.GroupCode(code) : "";

    public bool HasSetupCode => SetupCode is not null;

    public string EmailPill => EmailSent ? Loc.T("wizard-external.done.email_sent") : Loc.T("wizard-external.done.email_not_sent");

    public string CopyText => CodeCopied ? Loc.T("wizard-external.done.copied") : Loc.T("wizard-external.done.copy");
    public MaterialIconKind CopyIcon => CodeCopied ? MaterialIconKind.Check : MaterialIconKind.ContentCopy;

    public bool CanOpenProfile => Created?.UserId is { Length: > 0 } && FeatureCatalog.Find("person-detail") is not null;

    public void MarkCopied()
    {
        CodeCopied = true;
        // One timer, restarted: a second copy inside the window owes a fresh pill, not an early reset.
        _copiedTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.8) };
        // Removing before adding leaves exactly one handler, however many copies are made.
        _copiedTimer.Tick -= OnCopiedTick;
        _copiedTimer.Tick += OnCopiedTick;
        // Stop and then Start begin the 1.8 s interval afresh.
        _copiedTimer.Stop();
        _copiedTimer.Start();
    }

    private void OnCopiedTick(object? sender, EventArgs e)
    {
        // Stopped on the first tick, so each copy resets the pill once.
        _copiedTimer?.Stop();
        CodeCopied = false;
    }

    partial void OnCreatedChanged(ExternalCreated? value) => DoneStateChanged();

    partial void OnCodeCopiedChanged(bool value)
    {
        OnPropertyChanged(nameof(CopyText));
        OnPropertyChanged(nameof(CopyIcon));
    }

    private void DoneStateChanged()
    {
        OnPropertyChanged(nameof(EmailSent));
        OnPropertyChanged(nameof(DoneHeading));
        OnPropertyChanged(nameof(DoneBody));
        OnPropertyChanged(nameof(SetupCode));
        OnPropertyChanged(nameof(SetupCodeDisplay));
        OnPropertyChanged(nameof(HasSetupCode));
        OnPropertyChanged(nameof(EmailPill));
        OnPropertyChanged(nameof(CanOpenProfile));
    }

    [RelayCommand]
    private void Done() => Leave();

    [RelayCommand]
    private void OpenProfile()
    {
        if (Created?.UserId is { Length: > 0 } id && FeatureCatalog.Find("person-detail") is not null)
            Svc.Nav.Open("person-detail", id);
    }

    /// <summary>Resets the wizard in place for the next person.</summary>
    [RelayCommand]
    private void AddAnother()
    {
        if (IsBusy) return;

        // The order matters. Query is reset while the step is still off the children step, so the
        // reset only marks the search stale. The brand stays selected for the next person.
        _searchCts?.Cancel();
        Created = null;
        CreateError = null;
        CreateNotice = null;
        CodeCopied = false;
        FullName = "";
        Email = "";
        NameTouched = false;
        EmailTouched = false;
        EmailConflict = false;
        BrandTouched = false;
        ClearSelected();
        RemovedNote = null;
        Query = "";
        _searchStale = true;
        // Zeroed before the step changes, so StepMoved computes the furthest step from nothing.
        _furthest = 0;
        IsFinished = false;
        Step = DetailsStep;
        // Called directly as well, because setting Step to the value it already holds raises no
        // change and so runs nothing.
        StepMoved();
        FocusRequested?.Invoke("name");
    }

    [RelayCommand]
    private void OpenBrands()
    {
        if (CanOpenBrands) Svc.Nav.GoTo("admin-brands");
    }

    // ---------------- shell wiring ----------------

    /// <summary>"Step 2 of 4".</summary>
    public string StepCounter => Loc.T("wizard-external.step_of", Math.Min(Step, StepCount - 1) + 1, StepCount);

    public bool IsDetailsStep => ShowForm && Step == DetailsStep;
    public bool IsBrandStep => ShowForm && Step == BrandStep;
    public bool IsChildrenStep => ShowForm && Step == ChildrenStep;
    public bool IsReviewStep => ShowForm && Step == ReviewStep;
    public bool ShowForm => !IsBlocked && !IsFinished;
    public bool ShowDone => !IsBlocked && IsFinished;

    public string Heading => Step switch
    {
        DetailsStep => Loc.T("wizard-external.details.heading"),
        BrandStep => Loc.T("wizard-external.brand.heading", FirstName),
        ChildrenStep => Loc.T("wizard-external.children.heading", FirstName),
        _ => Loc.T("wizard-external.review.heading"),
    };

    public string Lead => Step switch
    {
        DetailsStep => Loc.T("wizard-external.details.lead"),
        BrandStep => Loc.T("wizard-external.brand.lead", FirstName),
        ChildrenStep => Loc.T("wizard-external.children.lead", FirstName),
        _ => Loc.T("wizard-external.review.lead"),
    };

    public string NextText => Step switch
    {
        ChildrenStep when Selected.Count == 0 => Loc.T("wizard-external.children.continue_none"),
        ReviewStep => IsBusy ? Loc.T("wizard-external.review.sending") : Loc.T("wizard-external.review.send"),
        _ => Loc.T("wizard-external.continue"),
    };

    public MaterialIconKind NextIcon => Step == ReviewStep ? MaterialIconKind.Send : MaterialIconKind.ArrowRight;
    public bool CanStepBack => Step > DetailsStep && ShowForm && !IsBusy;
    public bool NextEnabled => ShowForm && !IsBusy;

    [RelayCommand]
    private async Task Next()
    {
        if (IsBusy || !ShowForm) return;
        if (Step == DetailsStep) { NameTouched = true; EmailTouched = true; }
        if (Step == BrandStep) BrandTouched = true;
        // A send from the review step goes back to the details when they no longer hold.
        if (Step == ReviewStep && !CanAdvance(DetailsStep))
        {
            NameTouched = EmailTouched = true;
            JumpTo(DetailsStep);
            return;
        }
        if (!CanAdvance(Step))
        {
            // The name box takes focus when the name fails. Otherwise the email box does.
            FocusRequested?.Invoke(Step switch
            {
                DetailsStep => NameValid ? "email" : "name",
                BrandStep => "brand",
                _ => "primary",
            });
            return;
        }
        await ContinueCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private void Cancel()
    {
        if (IsBusy) return;
        WizardLeaveGuard.RequestLeave("people");
    }

    private Task<bool> ConfirmDiscardAsync() => Svc.Dialogs.ConfirmAsync(
        Loc.T("wizard-external.discard.title"),
        Loc.T("wizard-external.discard.body"),
        Loc.T("wizard-external.discard.confirm"),
        Loc.T("wizard-external.discard.keep"),
        true);

    /// <summary>
    /// A chosen brand alone is not input worth a discard prompt.
    /// </summary>
    private bool HasInput => FullName.Trim().Length > 0 || Email.Trim().Length > 0 || Selected.Count > 0;

    /// <summary>The done step owes no prompt: there is nothing left to lose.</summary>
    private bool HasUnsavedInput => !IsFinished && !IsBlocked && HasInput;

    /// <summary>
    /// While busy, leaving shows the busy message. A discard prompt appears only when unsaved input
    /// exists.
    /// </summary>
    public override Task<bool> CanLeaveAsync() => _exit.CanLeaveAsync(
        IsBusy, "wizard-external.leave_busy", HasUnsavedInput ? ConfirmDiscardAsync : null);

    private void Leave() => _exit.Leave("people", null);

    /// <summary>
    /// Forward only to a step already earned: a rail item that did not exist the last time the
    /// user was here must not be able to skip this one.
    /// </summary>
    private void JumpTo(int index)
    {
        if (index < 0 || index >= StepCount || IsBusy || IsFinished || IsBlocked) return;
        if (index > _furthest) return;
        // Every earlier step must still pass. With the email cleared, the review cannot be reached
        // by a jump.
        for (var i = 0; i < index; i++)
            if (!CanAdvance(i)) return;
        Step = index;
    }

    // ---------------- shell state ----------------

    private void OnOwnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(Step):
                StepMoved();
                break;
            case nameof(IsBusy):
                OnPropertyChanged(nameof(NextText));
                OnPropertyChanged(nameof(CanStepBack));
                OnPropertyChanged(nameof(NextEnabled));
                RefreshRail();
                break;
            case nameof(IsFinished):
                OnPropertyChanged(nameof(ShowForm));
                OnPropertyChanged(nameof(ShowDone));
                StepFlagsChanged();
                DoneStateChanged();
                RefreshRail();
                break;
            case nameof(IsLoading):
                OnPropertyChanged(nameof(ShowBrandSkeleton));
                break;
        }
    }

    private void StepMoved()
    {
        // The arrival is recorded first, so FinishAsync can refuse a click that lands in the same
        // moment as the review step.
        _settle.StepChanged();
        // A deferred Enter belongs to the step it was pressed on.
        _pickWhenReady = false;
        _furthest = Math.Max(_furthest, Step);
        // Leaving the review discards its error and notice, so a return there starts clean.
        if (Step != ReviewStep) { CreateError = null; CreateNotice = null; }
        StepFlagsChanged();
        StateChanged();
        // A changed brand or a first visit: search again.
        if (IsChildrenStep && (_searchStale || !SearchedOnce)) QueueSearch(immediate: true);
        FocusRequested?.Invoke(Step switch
        {
            DetailsStep => EmailConflict ? "email" : "name",
            BrandStep => "brand",
            // The search box first: Tab after it reaches the chips, as in a native picker.
            ChildrenStep => "search",
            _ => "primary",
        });
    }

    private void StepFlagsChanged()
    {
        OnPropertyChanged(nameof(StepCounter));
        OnPropertyChanged(nameof(IsDetailsStep));
        OnPropertyChanged(nameof(IsBrandStep));
        OnPropertyChanged(nameof(IsChildrenStep));
        OnPropertyChanged(nameof(IsReviewStep));
        OnPropertyChanged(nameof(CanStepBack));
        OnPropertyChanged(nameof(NextEnabled));
        OnPropertyChanged(nameof(NextIcon));
    }

    private void StateChanged()
    {
        OnPropertyChanged(nameof(CanContinue));
        OnPropertyChanged(nameof(NameValid));
        OnPropertyChanged(nameof(EmailValid));
        OnPropertyChanged(nameof(NameError));
        OnPropertyChanged(nameof(EmailError));
        OnPropertyChanged(nameof(HasNameError));
        OnPropertyChanged(nameof(HasEmailError));
        OnPropertyChanged(nameof(CleanName));
        OnPropertyChanged(nameof(CleanEmail));
        OnPropertyChanged(nameof(FirstName));
        OnPropertyChanged(nameof(Heading));
        OnPropertyChanged(nameof(Lead));
        OnPropertyChanged(nameof(NextText));
        OnPropertyChanged(nameof(HasSelected));
        OnPropertyChanged(nameof(ChildrenSummary));
        OnPropertyChanged(nameof(HasChildrenSummary));
        OnPropertyChanged(nameof(ChildrenCount));
        OnPropertyChanged(nameof(ReviewEmailLine));
        OnPropertyChanged(nameof(ReviewSeeLine));
        OnPropertyChanged(nameof(DoneHeading));
        OnPropertyChanged(nameof(DoneBody));
        RefreshRail();
    }

    private void RefreshRail()
    {
        // Calls made before the constructor has filled the rail do nothing.
        if (Rail.Count == 0) return;
        for (var i = 0; i < Rail.Count; i++)
        {
            var step = Rail[i];
            step.IsCurrent = i == Step && ShowForm;
            // The current step is never shown as done. The last step counts as done only once the
            // page is finished.
            step.IsDone = IsFinished || (i != Step && i <= _furthest && CanAdvance(i) && i < Rail.Count - 1);
            // These are the same conditions JumpTo checks, so a rail item is jumpable exactly when
            // the jump would succeed.
            step.CanJump = ShowForm && !IsBusy && i != Step && i <= _furthest && Enumerable.Range(0, i).All(CanAdvance);
            step.Value = i < Step || step.IsDone || (i <= _furthest && i != Step) ? RailValue(i) : null;
        }
    }

    private string? RailValue(int step) => step switch
    {
        DetailsStep => NameValid ? CleanName : null,
        BrandStep => SelectedBrand?.Name,
        ChildrenStep => Selected.Count == 0 ? Loc.T("wizard-external.rail.no_children") : ChildrenCount,
        _ => IsFinished ? Loc.T("wizard-external.rail.sent") : null,
    };

    protected override async Task LoadAsync()
    {
        // Non-admins never call the server. The page shows its blocked message instead.
        if (!IsAdmin) return;
        BrandsNote = null;
        var result = await ExternalWizardApi.Brands();
        switch (result)
        {
            case ApiResult<BrandsListResponse>.Ok ok:
                var live = ok.Value.Brands ?? [];
                // Saved even when the list is empty, which replaces an earlier non-empty cache.
                Svc.Cache.Save(BrandsCacheKey, live);
                SetBrands(live);
                break;
            default:
                var saved = Svc.Cache.TryLoad<List<HubBrand>>(BrandsCacheKey);
                // The cache is used only when it holds brands. Otherwise the load error shows.
                if (saved is { Count: > 0 })
                {
                    SetBrands(saved);
                    var savedAt = Svc.Cache.SavedAt(BrandsCacheKey);
                    BrandsNote = savedAt is { } at
                        ? Loc.T("wizard-external.brand.stale", Formats.Time(at))
                        : Loc.T("wizard-external.brand.stale_unknown");
                }
                else
                {
                    ErrorMessage = result.ErrorMessage ?? Loc.T("common.load_failed");
                }
                break;
        }
        // Empty only when the load succeeded, so a failure never reads as "no brands".
        IsEmpty = ErrorMessage is null && Brands.Count == 0;
        OnPropertyChanged(nameof(ShowBrandSkeleton));
        // Opened already at the children step (deep link): no step change follows the load.
        if (IsChildrenStep) QueueSearch(immediate: true);
    }

    public override void OnDeactivated()
    {
        _searchCts?.Cancel();
        _copiedTimer?.Stop();
    }

    // ---------------- design data: every state of the reference page ----------------

    public override void ApplyDesignData()
    {
        // Defaults to the children state when the variable is unset.
        var state = Environment.GetEnvironmentVariable("WIZARD_EXTERNAL_DESIGN_STATE") ?? "children";
        if (IsBlocked) return;

        // One brand with children and three without.
        var brands = new List<HubBrand>
        {
            new() { Id = "d-b1", Name = "Willow Tree Nursery", Slug = "willow-tree", BackgroundColour = "#3F8686" },
            new() { Id = "d-b2", Name = "Maple House", Slug = "maple-house", BackgroundColour = "#7A5CC2" },
            new() { Id = "d-b3", Name = "Harbour Lights Centre", Slug = "harbour-lights", BackgroundColour = "#C2703D" },
            new() { Id = "d-b4", Name = "Oakfield Outreach", Slug = "oakfield", BackgroundColour = "#2F6DB0" },
        };

        string[] childNames = ["Oliver Khan", "Maya Patel", "Leo Martin", "Isla Brown", "Noah Wilson",
            "Freya Evans", "Arlo Hughes", "Zara Ahmed", "Theo Clarke", "Ruby Walsh", "Elsie Morgan", "Jasper Reid"];
        _designChildren = childNames.Select((name, i) => new HubChild
        {
            Id = $"d-c{i}", DisplayName = name, BrandId = "d-b2", LocationId = i % 3 == 0 ? "d-l2" : "d-l1", Status = "active",
        }).ToList();

        if (state == "brand-loading")
        {
            IsLoading = true;
            FullName = "Dr Priya Nair";
            Email = "priya.nair@example.org";
            Step = BrandStep;
            return;
        }
        if (state == "brand-error")
        {
            FullName = "Dr Priya Nair";
            Email = "priya.nair@example.org";
            Step = BrandStep;
            ErrorMessage = Loc.T("wizard-external.design.offline");
            return;
        }
        if (state == "brand-empty")
        {
            FullName = "Dr Priya Nair";
            Email = "priya.nair@example.org";
            Step = BrandStep;
            IsEmpty = true;
            return;
        }

        // Every data state wants the list back.
        SetBrands(brands);

        if (state == "details")
        {
            FullName = "Dr Priya Nair";
            Email = "priya.nair@example";
            return;
        }
        if (state == "details-errors")
        {
            FullName = "P";
            Email = "priya.nair@example";
            NameTouched = EmailTouched = true;
            return;
        }

        FullName = "Dr Priya Nair";
        Email = "Priya.Nair@example.org";

        if (state == "brand")
        {
            Step = BrandStep;
            SelectedBrand = Brands[1];
            return;
        }

        SelectedBrand = Brands[1];
        _locationNames["d-l1"] = "Orchard Lane room";
        _locationNames["d-l2"] = "Mill Street room";
        // Each assignment runs StepMoved. Entering the children step runs the search, which
        // finishes synchronously here because the design branch never awaits.
        Step = BrandStep;
        Step = ChildrenStep;

        switch (state)
        {
            case "children-loading":
                // Superseded before repainting, so the skeleton is the whole visible state.
                _searchCts?.Cancel();
                Results.Clear();
                SearchedOnce = false;
                IsSearching = true;
                break;
            case "children-empty":
                // A search was made and nobody matched it.
                _searchCts?.Cancel();
                Query = "Xavier";
                Results.Clear();
                SearchedOnce = true;
                IsSearching = false;
                ResultsStateChanged();
                break;
            case "children-error":
                _searchCts?.Cancel();
                Results.Clear();
                SearchedOnce = true;
                IsSearching = false;
                SearchError = Loc.T("wizard-external.design.offline");
                break;
            default:
                string[] picks = ["Maya Patel", "Leo Martin", "Zara Ahmed"];
                foreach (var name in picks)
                {
                    // Picks come from the rows that the search just filled.
                    var pick = Results.FirstOrDefault(r => r.Name == name);
                    if (pick is not null) Toggle(pick);
                }
                if (state == "children") break;
                Step = ReviewStep;
                switch (state)
                {
                    case "conflict":
                        EmailConflict = true;
                        CreateError = Loc.T("wizard-external.error.conflict", CleanEmail);
                        break;
                    case "reviewer":
                        CreateNotice = Loc.T("wizard-external.error.reviewer");
                        break;
                    case "done":
                        Created = new ExternalCreated { Ok = true, UserId = "d-u1", EmailSent = true, SetupCode = "K7PQ4XWM" };
                        IsFinished = true;
                        break;
                    case "done-no-email":
                        Created = new ExternalCreated { Ok = true, UserId = "d-u1", EmailSent = false, SetupCode = "K7PQ4XWM" };
                        IsFinished = true;
                        break;
                }
                break;
        }
    }
}
