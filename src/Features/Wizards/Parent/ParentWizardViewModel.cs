/*
 * Drives a three-step wizard that lets an admin create a parent account: contact details, optional
 * linked children found by a server search, and a brand, followed by a done screen with the setup
 * code and SMS outcome. Every edit goes through change hooks that raise notifications for the
 * derived display properties and call RefreshSteps, so the step bar and buttons follow the fields.
 * The children search and the brand loading run asynchronously and are matched up by id, so
 * results and chips get brand names whenever the brand list arrives. FinishAsync submits once and
 * stores an immutable snapshot, and all done-screen text is read from that snapshot rather than
 * from the live fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Avalonia.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Wizards.Parent;

/// <summary>Create a parent account. Only admins can create one.</summary>
[NavFeature("add-parent", TitleKey = "wizard-parent.nav", Icon = "AccountPlusOutline", Section = NavSection.People, Hidden = true)]
public sealed partial class ParentWizardViewModel : StepperPageViewModel
{
    /// <summary>
    /// Step indexes double as positions in Steps: RefreshSteps indexes Steps[DetailsStep] and so
    /// on, so the item order in the constructor must match these values.
    /// </summary>
    private const int DetailsStep = 0;
    private const int ChildrenStep = 1;
    private const int BrandStep = 2;
    /// <summary>
    /// Key under which the last successfully fetched brand list is cached; LoadAsync reads it back
    /// when the live fetch fails.
    /// </summary>
    private const string BrandsCacheKey = "wizard-parent.brands";

    public ParentWizardViewModel()
    {
        Steps = new ObservableCollection<ParentWizardStepItem>
        {
            new(DetailsStep, "wizard-parent.step.details", GoToStep),
            new(ChildrenStep, "wizard-parent.step.children", GoToStep),
            new(BrandStep, "wizard-parent.step.brand", GoToStep) { IsLast = true },
        };
        // This object's own property changes, including Step, IsBusy and IsFinished from the base
        // class, are handled in OnSelfChanged.
        PropertyChanged += OnSelfChanged;
        // Any add, remove or clear of a chip refreshes the linked-children labels and the step
        // bar. This is wired before the child constructor adds its pre-linked child, so that add
        // is seen too.
        Linked.CollectionChanged += (_, _) => OnLinkedChanged();
        // Sets the initial current, reachable and summary state before any property has changed.
        RefreshSteps();
    }

    /// <summary>Opened from a child, who comes already linked and brings their brand as the preselection.</summary>
    public ParentWizardViewModel(Models.HubChild child) : this()
    {
        // A child without an id opens a plain blank wizard: nothing is linked and no brand is
        // preselected.
        if (string.IsNullOrEmpty(child.Id))
        {
            return;
        }
        // Only remembered here. SetBrands applies it once the brand list has loaded, and IsDirty
        // does not count this brand as a user change.
        _preselectBrandId = child.BrandId;
        Linked.Add(new ParentChildOption(child, null) { IsSelected = true });
        // Lets IsDirty ignore the child that came in with the wizard, so leaving an untouched
        // wizard asks for no confirmation.
        _preLinkedCount = 1;
    }

    /// <summary>
    /// Must agree with the three entries in Steps, because GoToStep and StepEyebrow rely on it.
    /// </summary>
    protected override int StepCount => 3;

    /// <summary>
    /// Children are optional, so leaving the children step needs only valid details. The brand step
    /// also needs a selection and admin rights, since advancing from it creates the account.
    /// </summary>
    protected override bool CanAdvance(int step) => step switch
    {
        DetailsStep => DetailsValid,
        ChildrenStep => DetailsValid,
        BrandStep => DetailsValid && SelectedBrand is not null && CanCreate,
        _ => false,
    };

    public ObservableCollection<ParentWizardStepItem> Steps { get; }

    public bool IsDetailsStep => Step == DetailsStep;
    public bool IsChildrenStep => Step == ChildrenStep;
    public bool IsBrandStep => Step == BrandStep;

    /// <summary>
    /// Step is zero-based, hence the +1: on the brand step this formats with 3 and 3.
    /// </summary>
    public string StepEyebrow => Loc.T("wizard-parent.step.of", Step + 1, StepCount);

    public string StepTitle => Step switch
    {
        ChildrenStep => Loc.T("wizard-parent.children.title"),
        BrandStep => Loc.T("wizard-parent.brand.title"),
        _ => Loc.T("wizard-parent.details.title"),
    };

    /// <summary>
    /// Falls back to the _anon wording when no first name can be taken from Name, for example while
    /// Name is still empty.
    /// </summary>
    public string StepSubtitle => Step switch
    {
        ChildrenStep => FirstName.Length > 0
            ? Loc.T("wizard-parent.children.subtitle", FirstName)
            : Loc.T("wizard-parent.children.subtitle_anon"),
        BrandStep => FirstName.Length > 0
            ? Loc.T("wizard-parent.brand.subtitle", FirstName)
            : Loc.T("wizard-parent.brand.subtitle_anon"),
        _ => Loc.T("wizard-parent.details.subtitle"),
    };

    protected override string TitleKey => "wizard-parent.title";

    /// <summary>
    /// Switches to the done wording, which carries the created name, only when the wizard is
    /// finished and a snapshot exists.
    /// </summary>
    public override string Subtitle =>
        IsFinished && _snapshot is { } s
            ? Loc.T("wizard-parent.subtitle_done", s.Name)
            : Loc.T("wizard-parent.subtitle");

    /// <summary>
    /// Re-read on each access. LoadAsync raises a change for it whenever the page loads.
    /// </summary>
    public bool CanCreate => Auth.IsAdmin;
    public bool ShowAdminOnly => !CanCreate;
    public bool ShowWizard => CanCreate && !IsFinished;
    public bool ShowDone => CanCreate && IsFinished;
    public bool IsNarrow => !IsWide;

    /// <summary>
    /// Asks the view to focus a field by key: name, email, phone, search, brand or done.
    /// </summary>
    public event Action<string>? FocusRequested;

    /// <summary>
    /// On the children step with nothing linked, the label signals continuing without children. On
    /// the brand step it becomes the create action and shows progress while IsBusy.
    /// </summary>
    public string ContinueText => Step switch
    {
        ChildrenStep when Linked.Count == 0 => Loc.T("wizard-parent.continue_no_children"),
        BrandStep => IsBusy ? Loc.T("wizard-parent.creating") : Loc.T("wizard-parent.create"),
        _ => Loc.T("wizard-parent.continue"),
    };
    public string BackText => Step == DetailsStep ? Loc.T("wizard-parent.cancel") : Loc.T("wizard-parent.back");
    public bool ShowContinueArrow => !IsLastStep;
    public bool ShowCreateIcon => IsLastStep && !IsBusy;

    [RelayCommand]
    private async Task Next()
    {
        // The guards come first, so a second press during submission, a press on the done screen
        // or a press by a non-admin does nothing.
        if (IsBusy || IsFinished || !CanCreate)
        {
            return;
        }
        // An invalid press is not silently ignored: the fields are marked touched and focus moves
        // to the first problem.
        if (!CanAdvance(Step))
        {
            RevealProblems();
            return;
        }
        if (IsLastStep)
        {
            // Clears an earlier server error before the create attempt, so a retry starts without
            // it.
            SubmitError = null;
        }
        // Moving to the next step and the final FinishAsync call both happen inside the base
        // ContinueCommand.
        await ContinueCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task Back()
    {
        if (IsBusy)
        {
            return;
        }
        // After the first step, Back only moves one step. On the first step it leaves the wizard
        // through the leave guard.
        if (Step > DetailsStep)
        {
            StepBackCommand.Execute(null);
            return;
        }
        await CancelAsync();
    }

    /// <summary>Esc behaves exactly like Back - steps back, or leaves from the first step.</summary>
    public void Escape()
    {
        // Ignored while submitting and on the done screen, so Esc can neither interrupt the
        // request nor leave the done screen.
        if (IsBusy || IsFinished)
        {
            return;
        }
        BackCommand.Execute(null);
    }

    /// <summary>Step-bar tick. Forward only as far as the details step is complete.</summary>
    private void GoToStep(int index)
    {
        // Out-of-range indexes are ignored, and so are clicks during submission or after
        // finishing.
        if (IsBusy || IsFinished || index < 0 || index >= StepCount)
        {
            return;
        }
        // Every step from the current one up to the one before the target must pass CanAdvance.
        // Going from step 0 to step 2, Range(0, 2) checks steps 0 and 1, and both need valid
        // details. Moving backwards is never checked.
        if (index > Step && !Enumerable.Range(Step, index - Step).All(CanAdvance))
        {
            RevealProblems();
            return;
        }
        Step = index;
    }

    private void RevealProblems()
    {
        // All three fields are marked touched, so their errors show even if they were never
        // visited.
        NameTouched = EmailTouched = PhoneTouched = true;
        // Checks the fields in order and stops at the first failure, so the wizard returns to the
        // details step and focus lands on the top-most invalid field.
        if (!NameValid)
        {
            Step = DetailsStep;
            FocusRequested?.Invoke("name");
        }
        else if (!EmailValid)
        {
            Step = DetailsStep;
            FocusRequested?.Invoke("email");
        }
        else if (!PhoneValid)
        {
            Step = DetailsStep;
            FocusRequested?.Invoke("phone");
        }
        else if (Step == BrandStep && SelectedBrand is null)
        {
            // When there are no brands at all, no pick-first message is set.
            SubmitError = Brands.Count == 0 ? null : Loc.T("wizard-parent.brand.pick_first");
            FocusRequested?.Invoke("brand");
        }
    }

    private Task CancelAsync()
    {
        // Design previews never navigate.
        if (!PageViewModel.DesignMode)
        {
            WizardLeaveGuard.RequestLeave(FallbackPage);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Handed to the leave guard only when IsDirty, so an untouched wizard leaves without a prompt.
    /// </summary>
    private Task<bool> ConfirmDiscardAsync() => Dialogs.ConfirmAsync(
        Loc.T("wizard-parent.discard.title"),
        Loc.T("wizard-parent.discard.body"),
        Loc.T("wizard-parent.discard.confirm"),
        Loc.T("wizard-parent.discard.keep"),
        destructive: true);

    /// <summary>
    /// A finished wizard is never dirty, because the account already exists. Whitespace-only
    /// fields, the child the wizard opened with and the preselected brand do not count as edits.
    /// Opened from a child and left alone, Linked.Count is 1, equal to _preLinkedCount, so the
    /// wizard is not dirty.
    /// </summary>
    private bool IsDirty => !IsFinished
        && (Name.Trim().Length > 0
            || Email.Trim().Length > 0
            || Phone.Trim().Length > 0
            || Linked.Count > _preLinkedCount
            || (SelectedBrand is not null && SelectedBrand.Id != _preselectBrandId));

    /// <summary>
    /// The guard gets the busy message key, and it gets the discard confirmation only when there is
    /// something to lose.
    /// </summary>
    public override Task<bool> CanLeaveAsync() => _exit.CanLeaveAsync(
        IsBusy,
        "wizard-parent.leave_busy",
        IsDirty ? ConfirmDiscardAsync : null);

    /// <summary>
    /// Returns to the people page when that feature is registered, otherwise to home.
    /// </summary>
    private static string FallbackPage => FeatureCatalog.Find("people") is null ? "home" : "people";

    private void Leave()
    {
        if (PageViewModel.DesignMode)
        {
            return;
        }
        _exit.Leave(FallbackPage);
    }

    /// <summary>
    /// _exit handles leaving. _settle tracks when the last step was reached, so FinishAsync can
    /// ignore the press that arrived there.
    /// </summary>
    private readonly WizardLeaveGuard _exit = new();
    private readonly LastStepSettle _settle = new();

    // ===== Details =====
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsNarrow), nameof(ShowInlineReview))] private bool _isWide = true;
    /// <summary>
    /// Raw text as typed. Cleaning and normalising happen only when summarising or submitting.
    /// </summary>
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _phone = "";
    /// <summary>
    /// The touched flags hold back error messages until a field has been left with something in it,
    /// or until RevealProblems forces them on.
    /// </summary>
    [ObservableProperty] private bool _nameTouched;
    [ObservableProperty] private bool _emailTouched;
    [ObservableProperty] private bool _phoneTouched;
    /// <summary>
    /// Set when the server rejected the email as already taken. It keeps EmailValid false until the
    /// email text changes.
    /// </summary>
    [ObservableProperty] private bool _emailConflict;

    /// <summary>
    /// Parsed again on each read, so code that needs several of its fields copies it into a local
    /// first, as FinishAsync does.
    /// </summary>
    public PhoneParse PhoneParsed => UkPhone.Parse(Phone);

    public bool NameValid => ParentWizardRules.IsValidName(Name);
    /// <summary>
    /// A conflict blocks advancing even when the format is fine.
    /// </summary>
    public bool EmailValid => ParentWizardRules.IsValidEmail(Email) && !EmailConflict;
    public bool PhoneValid => PhoneParsed.IsUsable;
    public bool DetailsValid => NameValid && EmailValid && PhoneValid;

    /// <summary>
    /// Used by the subtitles and greetings. It is empty when no first name can be taken from Name.
    /// </summary>
    public string FirstName => ParentWizardRules.FirstName(Name);

    public string? NameError => NameTouched && !NameValid ? Loc.T("wizard-parent.name.error") : null;

    /// <summary>
    /// The taken message wins over format problems and shows even if the field was never touched.
    /// Otherwise a touched, invalid field gets the required message when it is blank after
    /// trimming, and the format message when it is not. It checks the format directly rather than
    /// EmailValid, so a conflict is not counted twice.
    /// </summary>
    public string? EmailError
    {
        get
        {
            if (EmailConflict)
            {
                return Loc.T("wizard-parent.email.taken");
            }
            return EmailTouched && !ParentWizardRules.IsValidEmail(Email)
                ? (Email.Trim().Length == 0
                    ? Loc.T("wizard-parent.email.required")
                    : Loc.T("wizard-parent.email.error"))
                : null;
        }
    }

    /// <summary>
    /// Uses the same required-versus-malformed split as email, decided on the trimmed text.
    /// </summary>
    public string? PhoneError => PhoneTouched && !PhoneValid
        ? (Phone.Trim().Length == 0
            ? Loc.T("wizard-parent.phone.required")
            : Loc.T("wizard-parent.phone.error"))
        : null;

    /// <summary>
    /// Shows how a usable number will be stored, with separate wording for mobiles, other UK
    /// numbers and international numbers. Any other parse result gives no hint.
    /// </summary>
    public string? PhoneHint => PhoneParsed switch
    {
        { Kind: PhoneKind.UkMobile } p => Loc.T("wizard-parent.phone.saved_as", p.Display),
        { Kind: PhoneKind.UkOther } p => Loc.T("wizard-parent.phone.landline", p.Display),
        { Kind: PhoneKind.International } p => Loc.T("wizard-parent.phone.international", p.Display),
        _ => null,
    };

    public bool HasNameError => NameError is not null;
    public bool HasEmailError => EmailError is not null;
    public bool HasPhoneError => PhoneError is not null;
    /// <summary>
    /// A hint shows only when there is no error, so the two never stack.
    /// </summary>
    public bool HasPhoneHint => PhoneError is null && PhoneHint is not null;

    /// <summary>A non-mobile number gets flagged rather than blocking.</summary>
    public bool PhoneHintIsWarning => PhoneParsed.Kind == PhoneKind.UkOther;
    /// <summary>
    /// At most one of the normal and warning hint flags is true, and only while a hint is shown.
    /// The example text appears when there is neither an error nor a hint.
    /// </summary>
    public bool PhoneHintIsNormal => HasPhoneHint && !PhoneHintIsWarning;
    public bool PhoneHintIsWarn => HasPhoneHint && PhoneHintIsWarning;
    public bool ShowPhoneExample => !HasPhoneError && !HasPhoneHint;

    /// <summary>
    /// This is the one place where a change to any detail field or touched flag republishes every
    /// property derived from them, including the continue state, the subtitle and the review rows,
    /// and then refreshes the step bar. A new derived detail property has to be added to this list,
    /// or the view will not update.
    /// </summary>
    private void DetailsChanged()
    {
        Notify(nameof(PhoneParsed), nameof(NameValid), nameof(EmailValid), nameof(PhoneValid), nameof(DetailsValid),
            nameof(FirstName), nameof(NameError), nameof(EmailError), nameof(PhoneError), nameof(PhoneHint),
            nameof(HasNameError), nameof(HasEmailError), nameof(HasPhoneError), nameof(HasPhoneHint),
            nameof(PhoneHintIsWarning), nameof(PhoneHintIsNormal), nameof(PhoneHintIsWarn), nameof(ShowPhoneExample),
            nameof(CanContinue), nameof(StepSubtitle), nameof(ReviewRows));
        RefreshSteps();
    }

    partial void OnNameChanged(string value) => DetailsChanged();
    /// <summary>
    /// Any edit to the email clears an earlier server conflict, because that conflict applied to
    /// the address that was submitted.
    /// </summary>
    partial void OnEmailChanged(string value) { EmailConflict = false; DetailsChanged(); }
    partial void OnPhoneChanged(string value) => DetailsChanged();
    partial void OnNameTouchedChanged(bool value) => DetailsChanged();
    partial void OnEmailTouchedChanged(bool value) => DetailsChanged();
    partial void OnPhoneTouchedChanged(bool value) => DetailsChanged();
    partial void OnEmailConflictChanged(bool value) => DetailsChanged();

    private void RefreshSteps()
    {
        // Once the details are valid, the step bar lets the user jump to any step; otherwise only
        // the details step is reachable.
        var reachable = DetailsValid ? BrandStep : DetailsStep;
        foreach (var item in Steps)
        {
            // After finishing, no step is current or reachable and every step shows as done. While
            // busy, nothing is reachable.
            item.IsCurrent = !IsFinished && item.Index == Step;
            item.IsDone = IsFinished || item.Index < Step;
            item.IsReachable = !IsFinished && !IsBusy && item.Index <= reachable;
        }
        Steps[DetailsStep].Summary = DetailsSummary();
        // Lists the linked names. Past the children step with none linked, it says none; before
        // that step it stays empty.
        Steps[ChildrenStep].Summary = Linked.Count > 0
            ? string.Join(", ", Linked.Select(c => c.Name))
            : Step > ChildrenStep ? Loc.T("wizard-parent.summary.none") : null;
        Steps[BrandStep].Summary = SelectedBrand?.Name;
    }

    /// <summary>
    /// Uses the cleaned name and the trimmed email. The phone shows in its normalised form when
    /// usable and otherwise as typed, so a half-typed number still appears. The parts are joined
    /// with newlines, and an all-empty form gives null.
    /// </summary>
    private string? DetailsSummary()
    {
        var parts = new List<string>(3);
        var name = ParentWizardRules.CleanName(Name);
        if (name.Length > 0)
        {
            parts.Add(name);
        }
        var email = Email.Trim();
        if (email.Length > 0)
        {
            parts.Add(email);
        }
        if (PhoneParsed.IsUsable)
        {
            parts.Add(PhoneParsed.Display);
        }
        else if (Phone.Trim() is { Length: > 0 } typed)
        {
            parts.Add(typed);
        }
        return parts.Count > 0 ? string.Join("\n", parts) : null;
    }

    /// <summary>
    /// Called when a field loses focus. It marks the field touched only if something has been
    /// typed, so tabbing through empty fields shows no errors, and a touched field stays touched.
    /// Unknown keys are ignored.
    /// </summary>
    public void Touch(string field)
    {
        switch (field)
        {
            case "name": NameTouched = Name.Length > 0 || NameTouched; break;
            case "email": EmailTouched = Email.Length > 0 || EmailTouched; break;
            case "phone": PhoneTouched = Phone.Length > 0 || PhoneTouched; break;
        }
    }

    // ===== Children =====
    public ObservableCollection<ParentChildOption> Results { get; } = new();
    /// <summary>
    /// Linked holds separate option objects from Results, matched only by Id, so a chip and its
    /// result row must each be updated.
    /// </summary>
    public ObservableCollection<ParentChildOption> Linked { get; } = new();

    [ObservableProperty] private string _searchQuery = "";
    [ObservableProperty] private bool _isSearching;
    /// <summary>
    /// False until the first search result or error arrives. It drives the skeleton and switches
    /// later searches to debounced mode.
    /// </summary>
    [ObservableProperty] private bool _searchedOnce;
    [ObservableProperty] private string? _searchError;

    /// <summary>
    /// Each new search cancels the previous one through this field. The finally block also uses it
    /// to tell whether a run is still the newest.
    /// </summary>
    private System.Threading.CancellationTokenSource? _searchCts;

    /// <summary>How many children came linked in when the wizard was opened.</summary>
    private readonly int _preLinkedCount;
    /// <summary>
    /// The trimmed query whose successful results are currently in Results. It is null until the
    /// first success.
    /// </summary>
    private string? _resultsQuery;
    /// <summary>
    /// Records an Enter press that came before matching results did. It is cleared when a change of
    /// query, a change of step or a failed search makes it stale.
    /// </summary>
    private bool _linkWhenReady;

    /// <summary>Enter: link the first result, once it has landed. Pending defers until the search returns.</summary>
    public EnterResult LinkFirstResult()
    {
        // The view needs the outcome. Pending means the press has been stored and RunSearchAsync
        // will act on it.
        var query = SearchQuery.Trim();
        if (query.Length == 0 || IsBusy || IsFinished)
        {
            return EnterResult.NotApplicable;
        }
        // Results are used only when they belong to exactly this query. If the user types 'mi' and
        // presses Enter while results for 'm' are showing, this returns Pending, and the first
        // unlinked result for 'mi' is linked once that search lands.
        if (IsSearching || _resultsQuery != query)
        {
            _linkWhenReady = true;
            return EnterResult.Pending;
        }
        // Rows that are already linked are skipped, so repeated Enter presses link one result
        // after another.
        var first = Results.FirstOrDefault(r => !r.IsSelected);
        if (first is null)
        {
            return EnterResult.NotApplicable;
        }
        ToggleChild(first);
        return EnterResult.Linked;
    }

    public bool HasSearchText => SearchQuery.Length > 0;
    public bool HasLinked => Linked.Count > 0;
    public string LinkedHeader => Loc.T("wizard-parent.children.linked", Linked.Count);

    public bool ShowSearchSkeleton => !SearchedOnce && SearchError is null;
    public bool ShowResults => Results.Count > 0;
    public bool ShowNoResults => SearchedOnce && SearchError is null && Results.Count == 0;
    public bool ShowSearchError => SearchError is not null;
    public bool ShowSearchSpinner => IsSearching && SearchedOnce;
    /// <summary>
    /// True when the server may have cut the list off at its limit.
    /// </summary>
    public bool AtSearchLimit => Results.Count >= ParentWizardApi.SearchLimit;

    /// <summary>
    /// A blank or whitespace query uses the all-children wording; otherwise the trimmed query is
    /// shown.
    /// </summary>
    public string NoResultsText => string.IsNullOrWhiteSpace(SearchQuery)
        ? Loc.T("wizard-parent.children.empty_all")
        : Loc.T("wizard-parent.children.empty_query", SearchQuery.Trim());

    private void NotifySearchState()
        => Notify(nameof(ShowSearchSkeleton), nameof(ShowResults), nameof(ShowNoResults), nameof(ShowSearchError),
            nameof(ShowSearchSpinner), nameof(AtSearchLimit), nameof(NoResultsText));

    partial void OnSearchQueryChanged(string value)
    {
        // A deferred Enter belongs to the old text, so it is dropped, and the search restarts with
        // debouncing.
        _linkWhenReady = false;
        OnPropertyChanged(nameof(HasSearchText));
        _ = RunSearchAsync(debounce: true);
    }

    partial void OnIsSearchingChanged(bool value) => NotifySearchState();
    partial void OnSearchedOnceChanged(bool value) => NotifySearchState();
    partial void OnSearchErrorChanged(string? value) => NotifySearchState();

    /// <summary>
    /// Also runs for every item re-added by RelabelLinked and for every clear, so each call must
    /// stay cheap.
    /// </summary>
    private void OnLinkedChanged()
    {
        Notify(nameof(HasLinked), nameof(LinkedHeader), nameof(ContinueText), nameof(BrandMismatch), nameof(HasBrandMismatch), nameof(ReviewRows));
        RefreshSteps();
    }

    /// <summary>
    /// Called with debouncing when the query changes, and without it for the first load and for
    /// retries.
    /// </summary>
    private async Task RunSearchAsync(bool debounce)
    {
        // Each run replaces the previous token, so an earlier search that is still in flight or
        // still waiting out its debounce is cancelled and its results are never applied.
        _searchCts?.Cancel();
        var cts = _searchCts = new System.Threading.CancellationTokenSource();
        try
        {
            if (debounce && SearchedOnce)
            {
                // The first search loads at once. After that hold back, so a fast typist
                // doesn't fire one per keystroke - the newest only is used.
                await Task.Delay(300, cts.Token);
            }
            // The query is read after the delay, so the text present when the debounce ends is
            // what gets searched.
            var query = SearchQuery.Trim();
            IsSearching = true;
            // In design mode the sample list is filtered locally and no request is made.
            var result = PageViewModel.DesignMode
                ? new ApiResult<List<Models.HubChild>>.Ok(DesignSearch(query))
                : await ParentWizardApi.SearchChildren(query, cts.Token);
            // A newer search may have started while this one was waiting for the server. The newer
            // one takes precedence, so these results are discarded.
            if (cts.IsCancellationRequested)
            {
                return;
            }
            if (result is ApiResult<List<Models.HubChild>>.Ok ok)
            {
                SearchError = null;
                ShowResultsFor(ok.Value);
                // Recorded only after the results are shown, which is what lets LinkFirstResult
                // trust Results for this query.
                _resultsQuery = query;
            }
            else
            {
                SearchError = result.ErrorMessage;
                // A failed search cancels any deferred Enter and leaves the existing results as
                // they were.
                _linkWhenReady = false;
            }
            SearchedOnce = true;
            // Enter was pressed while this was pending, so the first result is linked now it
            // has arrived.
            if (_linkWhenReady && query.Length > 0 && query == SearchQuery.Trim()
                && Step == ChildrenStep && !IsBusy && !IsFinished)
            {
                _linkWhenReady = false;
                // Uses the same rule as LinkFirstResult: the first row that is not already linked.
                if (Results.FirstOrDefault(c => !c.IsSelected) is { } first)
                {
                    ToggleChild(first);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The newest search owns the spinner now.
        }
        finally
        {
            // Only the newest search clears the spinner. An older, cancelled run leaves it on for
            // the search still running.
            if (ReferenceEquals(_searchCts, cts))
            {
                IsSearching = false;
            }
        }
    }

    /// <summary>
    /// Rebuilds Results from scratch, drops entries without an id and marks those already linked.
    /// Brand names come from the current brand list and are null until it has loaded; SetBrands
    /// calls this again to fill them in.
    /// </summary>
    private void ShowResultsFor(IEnumerable<Models.HubChild> children)
    {
        var linked = Linked.Select(c => c.Id).ToHashSet();
        Results.Clear();
        foreach (var child in children.Where(c => !string.IsNullOrEmpty(c.Id)))
        {
            Results.Add(new ParentChildOption(child, BrandName(child.BrandId)) { IsSelected = linked.Contains(child.Id) });
        }
        NotifySearchState();
    }

    [RelayCommand]
    private Task RetrySearch() => RunSearchAsync(debounce: false);

    [RelayCommand]
    private void ClearSearch() => SearchQuery = "";

    [RelayCommand]
    private void ToggleChild(ParentChildOption? child)
    {
        if (child is null)
        {
            return;
        }
        // Matches by Id, so it works whether it is given a result row or a chip. Adding creates a
        // fresh chip copy that carries the current brand name. The option passed in ends with
        // IsSelected true when it was added and false when it was removed.
        var linked = Linked.FirstOrDefault(c => c.Id == child.Id);
        if (linked is not null)
        {
            Linked.Remove(linked);
        }
        else
        {
            Linked.Add(new ParentChildOption(new Models.HubChild { Id = child.Id, DisplayName = child.Name, BrandId = child.BrandId }, BrandName(child.BrandId))
            {
                IsSelected = true,
            });
        }
        child.IsSelected = linked is null;
    }

    /// <summary>
    /// Used from chips. It removes the chip and deselects every result row with that id, because
    /// the chip and the rows are different objects.
    /// </summary>
    [RelayCommand]
    private void Unlink(ParentChildOption? child)
    {
        if (child is null)
        {
            return;
        }
        if (Linked.FirstOrDefault(c => c.Id == child.Id) is { } linked)
        {
            Linked.Remove(linked);
        }
        foreach (var r in Results.Where(r => r.Id == child.Id))
        {
            r.IsSelected = false;
        }
    }

    // ===== Brand =====
    private bool _brandsLoaded;
    /// <summary>
    /// The brand to preselect when the wizard was opened from a child. AddAnother clears it.
    /// </summary>
    private string? _preselectBrandId;

    public ObservableCollection<ParentBrandOption> Brands { get; } = new();
    [ObservableProperty] private ParentBrandOption? _selectedBrand;
    [ObservableProperty] private string? _brandsStaleNote;

    public bool ShowBrandSkeleton => IsLoading && Brands.Count == 0;
    /// <summary>
    /// _brandsLoaded tells a loaded but empty list apart from one never fetched, so the empty state
    /// does not show before the first load.
    /// </summary>
    public bool ShowBrandsEmpty => _brandsLoaded && !IsLoading && ErrorMessage is null && Brands.Count == 0;
    /// <summary>
    /// The error shows only when there is nothing to pick from; cached or earlier brands hide it.
    /// </summary>
    public bool ShowBrandsError => !IsLoading && ErrorMessage is not null && Brands.Count == 0;
    public bool HasBrandsStaleNote => BrandsStaleNote is not null;

    [RelayCommand]
    private void SelectBrand(ParentBrandOption? brand)
    {
        // The selection cannot change during submission.
        if (brand is null || IsBusy)
        {
            return;
        }
        SelectedBrand = brand;
    }

    partial void OnSelectedBrandChanged(ParentBrandOption? value)
    {
        foreach (var b in Brands)
        {
            // Marks options by reference, so after SetBrands rebuilds the list only the newly
            // matched object is selected.
            b.IsSelected = ReferenceEquals(b, value);
        }
        // Only the pick-first message is cleared, recognised by comparing the localised text.
        // Server errors stay.
        if (value is not null && SubmitError == Loc.T("wizard-parent.brand.pick_first"))
        {
            SubmitError = null;
        }
        Notify(nameof(CanContinue), nameof(BrandMismatch), nameof(HasBrandMismatch), nameof(ReviewRows));
        RefreshSteps();
    }

    /// <summary>A linked child under another brand is allowed, but flagged.</summary>
    public string? BrandMismatch
    {
        get
        {
            if (SelectedBrand is null)
            {
                return null;
            }
            // Children with no brand id are ignored. One mismatch names the child and its brand,
            // with a dash when the brand is not in the list. Two or more give just a count.
            var elsewhere = Linked.Where(c => !string.IsNullOrEmpty(c.BrandId) && c.BrandId != SelectedBrand.Id).ToList();
            return elsewhere.Count switch
            {
                0 => null,
                1 => Loc.T("wizard-parent.brand.mismatch_one", elsewhere[0].Name, BrandName(elsewhere[0].BrandId) ?? "—"),
                _ => Loc.T("wizard-parent.brand.mismatch_many", elsewhere.Count),
            };
        }
    }

    public bool HasBrandMismatch => BrandMismatch is not null;

    /// <summary>
    /// A linear lookup in the loaded list. It returns null for a null id or for a brand that has
    /// not loaded yet.
    /// </summary>
    private string? BrandName(string? brandId) => brandId is null ? null : Brands.FirstOrDefault(b => b.Id == brandId)?.Name;

    private void SetBrands(IEnumerable<Models.HubBrand> brands)
    {
        // Replacing the list creates new option objects, so the selection is carried over by id.
        // The current id is captured before Clear, and the preselected brand is the fallback.
        var keep = SelectedBrand?.Id;
        Brands.Clear();
        foreach (var b in brands.Where(b => !string.IsNullOrEmpty(b.Id)))
        {
            Brands.Add(new ParentBrandOption(b));
        }
        _brandsLoaded = true;

        // If neither id matches, the selection becomes null.
        var match = Brands.FirstOrDefault(b => b.Id == keep)
            ?? (_preselectBrandId is null ? null : Brands.FirstOrDefault(b => b.Id == _preselectBrandId));
        SelectedBrand = match;

        // Results are rebuilt from their own data, not searched again, so their brand names are
        // filled in from the new list.
        if (Results.Count > 0)
        {
            ShowResultsFor(Results.Select(r => new Models.HubChild { Id = r.Id, DisplayName = r.Name, BrandId = r.BrandId }).ToList());
        }
        RelabelLinked();
        NotifyBrandState();
    }

    /// <summary>Re-derives the brand names carried on each chip once the brand list is actually in.</summary>
    private void RelabelLinked()
    {
        if (Linked.Count == 0)
        {
            return;
        }
        // Chips are rebuilt rather than edited in place, so their brand labels are taken from the
        // new list. Each re-add raises a collection change.
        var rebuilt = Linked
            .Select(c => new ParentChildOption(new Models.HubChild { Id = c.Id, DisplayName = c.Name, BrandId = c.BrandId }, BrandName(c.BrandId)) { IsSelected = true })
            .ToList();
        Linked.Clear();
        foreach (var c in rebuilt)
        {
            Linked.Add(c);
        }
    }

    /// <summary>
    /// Runs on entering the brand step and never overrides an existing choice. If every linked
    /// child that has a brand shares one brand, that brand is chosen; failing that, a sole
    /// available brand is chosen. Two chips under one brand pick that brand, while chips under two
    /// brands with three brands loaded pick nothing.
    /// </summary>
    private void AutoPickBrand()
    {
        if (SelectedBrand is not null || Brands.Count == 0)
        {
            return;
        }
        var shared = Linked.Select(c => c.BrandId).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
        if (shared.Count == 1)
        {
            SelectedBrand = Brands.FirstOrDefault(b => b.Id == shared[0]);
            return;
        }
        if (Brands.Count == 1)
        {
            SelectedBrand = Brands[0];
        }
    }

    private void NotifyBrandState()
        => Notify(nameof(ShowBrandSkeleton), nameof(ShowBrandsEmpty), nameof(ShowBrandsError), nameof(HasBrandsStaleNote),
            nameof(BrandMismatch), nameof(HasBrandMismatch));

    /// <summary>
    /// The review list shows inline only on narrow layouts at the brand step.
    /// </summary>
    public bool ShowInlineReview => IsNarrow && IsBrandStep;

    /// <summary>
    /// Built fresh from the live fields on each read. Empty values become placeholder rows.
    /// </summary>
    public IReadOnlyList<ParentSummaryRow> ReviewRows => new[]
    {
        Row("name", ParentWizardRules.CleanName(Name)),
        Row("email", ParentWizardRules.CleanEmail(Email)),
        Row("mobile", PhoneParsed.IsUsable ? PhoneParsed.Display : Phone.Trim()),
        Linked.Count > 0
            ? new ParentSummaryRow(Loc.T("wizard-parent.summary.children"), string.Join(", ", Linked.Select(c => c.Name)))
            : new ParentSummaryRow(Loc.T("wizard-parent.summary.children"), Loc.T("wizard-parent.summary.none"), true),
        Row("brand", SelectedBrand?.Name ?? ""),
    };

    /// <summary>
    /// The key is added to the summary prefix to form the label. An empty value gets the empty
    /// placeholder with the flag argument set to true.
    /// </summary>
    private static ParentSummaryRow Row(string key, string value)
        => value.Length == 0
            ? new ParentSummaryRow(Loc.T("wizard-parent.summary." + key), Loc.T("wizard-parent.summary.empty"), true)
            : new ParentSummaryRow(Loc.T("wizard-parent.summary." + key), value);

    // ===== Submit / Done =====
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasSubmitError))]
    private string? _submitError;

    public bool HasSubmitError => SubmitError is not null;

    /// <summary>
    /// Set only by a successful create or by design data, and cleared only by AddAnother. While it
    /// is set, FinishAsync returns true without submitting again.
    /// </summary>
    private CreatedSnapshot? _snapshot;

    protected override async Task<bool> FinishAsync()
    {
        if (_snapshot is not null)
        {
            // Already created.
            return true;
        }
        // The step has only just been reached; ignore the press that reached it.
        if (_settle.JustArrived)
        {
            return false;
        }
        // Everything is checked again at submit time, because state may have changed since the
        // step was reached.
        if (!CanCreate)
        {
            SubmitError = Loc.T("wizard-parent.admin_only.title");
            return false;
        }
        if (SelectedBrand is null)
        {
            SubmitError = Loc.T("wizard-parent.brand.pick_first");
            return false;
        }
        // Read once, so the same parse is used in the request and stored in the snapshot.
        var phone = PhoneParsed;
        if (!phone.IsUsable)
        {
            RevealProblems();
            return false;
        }

        SubmitError = null;
        // The values are cleaned and copied before the await, so later edits cannot change what is
        // sent or what the done screen shows.
        var name = ParentWizardRules.CleanName(Name);
        var email = ParentWizardRules.CleanEmail(Email);
        var brand = SelectedBrand;
        var childIds = Linked.Select(c => c.Id).ToList();
        var result = PageViewModel.DesignMode
            ? new ApiResult<ParentCreated>.Ok(new ParentCreated
            {
                Ok = true,
                UserId = "design",
                SetupCode = "K7MP3QXA",
                SmsSent = true,
            })
            : await ParentWizardApi.CreateParent(name, email, phone.E164, brand.Id, childIds);

        switch (result)
        {
            case ApiResult<ParentCreated>.Ok ok:
                // The done screen reads only from this snapshot, which holds the values sent and
                // the linked names as they were at this point.
                _snapshot = new CreatedSnapshot(
                    name,
                    email,
                    phone,
                    brand.Name,
                    Linked.Select(c => c.Name).ToList(),
                    ok.Value,
                    PageViewModel.DesignMode ? DesignToday : Formats.Today);
                if (!PageViewModel.DesignMode)
                {
                    // Open lists of people are stale now.
                    Events.Raise(AppEvents.PeopleChanged);
                    if (childIds.Count > 0)
                    {
                        // The link to the children is already on the server.
                        Events.Raise(AppEvents.ChildrenChanged);
                    }
                }
                return true;
            // HTTP 409 is treated as the email being taken. Setting EmailConflict keeps EmailValid
            // false until the email changes, and the message survives a step change because
            // OnSelfChanged keeps SubmitError while EmailConflict is set.
            case ApiResult<ParentCreated>.Error { Status: 409 }:
                EmailConflict = true;
                SubmitError = Loc.T("wizard-parent.email.taken");
                return false;
            // Any other failure shows the result's error message and returns false.
            default:
                SubmitError = result.ErrorMessage;
                return false;
        }
    }

    /// <summary>
    /// The way out of the conflict message: back to the details step, with the email error visible
    /// and the email field focused.
    /// </summary>
    [RelayCommand]
    private void UseDifferentEmail()
    {
        SubmitError = null;
        Step = DetailsStep;
        EmailTouched = true;
        FocusRequested?.Invoke("email");
    }

    /// <summary>
    /// Trimmed and upper-cased. It is empty when there is no snapshot or no code.
    /// </summary>
    public string SetupCode => _snapshot?.Result.SetupCode?.Trim().ToUpperInvariant() ?? "";
    public bool HasSetupCode => SetupCode.Length > 0;
    public bool NoSetupCode => ShowDone && !HasSetupCode;

    /// <summary>
    /// Splits the code into single-character strings in two groups, and the first group gets the
    /// extra character: 8 characters split 4 and 4, and 7 split 4 and 3.
    /// </summary>
    public IReadOnlyList<string> CodeFirstHalf => SetupCode.Take((SetupCode.Length + 1) / 2).Select(c => c.ToString()).ToList();
    public IReadOnlyList<string> CodeSecondHalf => SetupCode.Skip((SetupCode.Length + 1) / 2).Select(c => c.ToString()).ToList();

    public bool SmsSent => _snapshot?.Result.SmsSent ?? false;
    /// <summary>
    /// True only after creation, when the SMS was not reported as sent.
    /// </summary>
    public bool SmsFailed => _snapshot is not null && !SmsSent;

    public string DoneTitle => Loc.T(SmsSent ? "wizard-parent.done.title_sent" : "wizard-parent.done.title_not_sent");

    /// <summary>
    /// Uses the first name when one can be found and otherwise the whole name.
    /// </summary>
    public string DoneBody => _snapshot is not { } s
        ? ""
        : SmsSent
            ? Loc.T("wizard-parent.done.body_sent", s.Phone.Display, FirstOf(s.Name))
            : Loc.T("wizard-parent.done.body_not_sent", FirstOf(s.Name));

    public string SmsSentText => _snapshot is not { } s ? "" : Loc.T("wizard-parent.done.sms_sent", s.Phone.Display);
    /// <summary>
    /// Surrounding spaces and trailing full stops are removed before the server's error goes into
    /// the template. An absent or empty error uses the generic text.
    /// </summary>
    public string SmsFailedText => _snapshot?.Result.SmsError is { Length: > 0 } error
        ? Loc.T("wizard-parent.done.sms_failed", error.Trim().TrimEnd('.'))
        : Loc.T("wizard-parent.done.sms_failed_generic");

    /// <summary>
    /// Counts the validity period from the day recorded at creation rather than the current day, so
    /// the date does not move while the screen stays open.
    /// </summary>
    public string ExpiryText => _snapshot is not { } s
        ? ""
        : Loc.T("wizard-parent.done.valid_until",
            Formats.LongDate(s.Today.AddDays(ParentWizardRules.SetupCodeDays)));

    public string InstructionsTitle => _snapshot is not { } s ? "" : Loc.T("wizard-parent.done.tell.title", FirstOf(s.Name));

    public IReadOnlyList<ParentInstruction> Instructions => _snapshot is not { } s
        ? Array.Empty<ParentInstruction>()
        : new[]
        {
            new ParentInstruction("1", Loc.T("wizard-parent.done.tell.1")),
            new ParentInstruction("2", Loc.T("wizard-parent.done.tell.2")),
            new ParentInstruction("3", Loc.T("wizard-parent.done.tell.3", s.Phone.Display, s.Email)),
            new ParentInstruction("4", Loc.T("wizard-parent.done.tell.4")),
        };

    public IReadOnlyList<ParentSummaryRow> AccountRows => _snapshot is not { } s
        ? Array.Empty<ParentSummaryRow>()
        : new[]
        {
            new ParentSummaryRow(Loc.T("wizard-parent.summary.name"), s.Name),
            new ParentSummaryRow(Loc.T("wizard-parent.summary.email"), s.Email),
            new ParentSummaryRow(Loc.T("wizard-parent.summary.mobile"), s.Phone.Display),
            new ParentSummaryRow(Loc.T("wizard-parent.summary.brand"), s.BrandName),
            s.Children.Count > 0
                ? new ParentSummaryRow(Loc.T("wizard-parent.summary.children"), string.Join(", ", s.Children))
                : new ParentSummaryRow(Loc.T("wizard-parent.summary.children"), Loc.T("wizard-parent.summary.none"), true),
        };

    /// <summary>The SMS body, so it can be copied and passed on to the parent.</summary>
    public string MessageText
    {
        get
        {
            if (_snapshot is not { } s)
            {
                return "";
            }
            // Built from localised lines. The last line is appended without a line break, so the
            // text has no trailing newline.
            var lines = new StringBuilder();
            lines.AppendLine(Loc.T("wizard-parent.message.greeting", FirstOf(s.Name)));
            lines.AppendLine();
            lines.AppendLine(Loc.T("wizard-parent.message.intro"));
            lines.AppendLine(Loc.T("wizard-parent.message.1"));
            lines.AppendLine(Loc.T("wizard-parent.message.2"));
            lines.AppendLine(Loc.T("wizard-parent.message.3", s.Phone.Display, SetupCode));
            lines.AppendLine(Loc.T("wizard-parent.message.4"));
            lines.AppendLine();
            lines.Append(Loc.T("wizard-parent.message.expiry",
                Formats.LongDate(s.Today.AddDays(ParentWizardRules.SetupCodeDays))));
            return lines.ToString();
        }
    }

    [ObservableProperty]
    private bool _codeCopied;

    [ObservableProperty]
    private bool _messageCopied;

    private DispatcherTimer? _copiedTimer;

    /// <summary>
    /// The two copied flags are never both true. Each call stops any running timer and starts a new
    /// 1.8 second one, so a second copy restarts the countdown instead of being cut short by the
    /// first.
    /// </summary>
    public void NoteCopied(bool message)
    {
        CodeCopied = !message;
        MessageCopied = message;
        _copiedTimer?.Stop();
        _copiedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.8) };
        // The handler stops whichever timer the field holds when it fires, then clears both flags.
        _copiedTimer.Tick += (_, _) =>
        {
            _copiedTimer?.Stop();
            CodeCopied = MessageCopied = false;
        };
        _copiedTimer.Start();
    }

    /// <summary>
    /// With a real user id outside design mode, the answer depends on whether the person-detail
    /// page is registered. In every other case it depends only on whether an account was created.
    /// </summary>
    public bool CanOpenProfile => _snapshot is { Result.UserId: { Length: > 0 } } && !PageViewModel.DesignMode
        ? FeatureCatalog.Find("person-detail") is not null
        : _snapshot is not null;

    [RelayCommand]
    private void Done() => Leave();

    [RelayCommand]
    private void OpenProfile()
    {
        // Needs a user id from the server. The navigation runs as part of leaving through the
        // guard.
        if (PageViewModel.DesignMode || _snapshot?.Result.UserId is not { Length: > 0 } userId)
        {
            return;
        }
        _exit.Leave(FallbackPage, () => Nav.Open("person-detail", userId));
    }

    /// <summary>
    /// Resets every field the wizard owns to a blank run, including the preselected brand. Search
    /// results stay, but none is selected.
    /// </summary>
    [RelayCommand]
    private void AddAnother()
    {
        _snapshot = null;
        _preselectBrandId = null;
        IsFinished = false;
        Name = Email = Phone = "";
        NameTouched = EmailTouched = PhoneTouched = false;
        EmailConflict = false;
        SubmitError = null;
        Linked.Clear();
        foreach (var r in Results)
        {
            r.IsSelected = false;
        }
        SelectedBrand = null;
        CodeCopied = MessageCopied = false;
        Step = DetailsStep;
        _resultsQuery = null;
        _linkWhenReady = false;
        // Clearing the query goes through OnSearchQueryChanged and restarts the search; the check
        // skips the assignment when the query is already empty.
        if (!string.IsNullOrEmpty(SearchQuery))
        {
            SearchQuery = "";
        }
        // Republishes the done-screen properties now that the snapshot is gone.
        NotifyDone();
        FocusRequested?.Invoke("name");
    }

    private void NotifyDone()
        => Notify(nameof(ShowWizard), nameof(ShowDone), nameof(Subtitle), nameof(SetupCode), nameof(HasSetupCode),
            nameof(NoSetupCode), nameof(CodeFirstHalf), nameof(CodeSecondHalf), nameof(SmsSent), nameof(SmsFailed),
            nameof(DoneTitle), nameof(DoneBody), nameof(SmsSentText), nameof(SmsFailedText), nameof(ExpiryText),
            nameof(InstructionsTitle), nameof(Instructions), nameof(AccountRows), nameof(MessageText), nameof(CanOpenProfile));

    /// <summary>
    /// Falls back to the full name when no first name is found, so a greeting is never blank for a
    /// non-empty name.
    /// </summary>
    private static string FirstOf(string name)
    {
        var first = ParentWizardRules.FirstName(name);
        return first.Length > 0 ? first : name;
    }

    /// <summary>
    /// Runs each time the page loads, and loads nothing for non-admins. The first children search
    /// is started without being awaited, so it runs alongside the brand fetch.
    /// </summary>
    protected override async Task LoadAsync()
    {
        OnPropertyChanged(nameof(CanCreate));
        if (!CanCreate)
        {
            return;
        }
        if (!SearchedOnce && !IsSearching)
        {
            _ = RunSearchAsync(debounce: false);
        }

        // Brands are tried in this order: the fresh list, which is also cached; the cached list
        // with a stale note, used only if nothing is loaded yet; the list already shown; and only
        // then an error.
        var brands = await ParentWizardApi.Brands();
        if (brands is ApiResult<List<Models.HubBrand>>.Ok brandsOk)
        {
            BrandsStaleNote = null;
            SetBrands(brandsOk.Value);
            Cache.Save(BrandsCacheKey, brandsOk.Value);
            return;
        }
        if (Brands.Count == 0 && Cache.TryLoad<List<Models.HubBrand>>(BrandsCacheKey) is { Count: > 0 } cached)
        {
            SetBrands(cached);
            // Dates the note from when the cache was saved, with separate wording when that time
            // is unknown.
            BrandsStaleNote = Cache.SavedAt(BrandsCacheKey) is { } at
                ? Loc.T("wizard-parent.brand.stale", Formats.DateAndTime(at))
                : Loc.T("wizard-parent.brand.stale_unknown");
            return;
        }
        if (Brands.Count > 0)
        {
            // Keep what there is.
            return;
        }
        ErrorMessage = brands.ErrorMessage;
    }

    /// <summary>
    /// Reacts to this object's own property changes, including those declared in the base class.
    /// </summary>
    private void OnSelfChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(Step):
                // Tells the settle check that a new step has just been reached. A pending Enter
                // belongs to the old step, so it is dropped.
                _settle.StepChanged();
                _linkWhenReady = false;
                Notify(nameof(IsDetailsStep), nameof(IsChildrenStep), nameof(IsBrandStep),
                    nameof(StepEyebrow), nameof(StepTitle), nameof(StepSubtitle), nameof(ContinueText),
                    nameof(BackText), nameof(ShowContinueArrow), nameof(ShowCreateIcon), nameof(ShowInlineReview));
                // Leaving the brand step clears its error, except an email conflict message, which
                // must stay visible on the details step.
                if (Step != BrandStep && SubmitError is not null && !EmailConflict)
                {
                    SubmitError = null;
                }
                // The first search starts on reaching the children step if LoadAsync has not
                // already started one.
                if (Step == ChildrenStep && !SearchedOnce && !IsSearching && CanCreate)
                {
                    _ = RunSearchAsync(debounce: false);
                }
                if (Step == BrandStep)
                {
                    AutoPickBrand();
                }
                RefreshSteps();
                // Each step focuses its main input, and the details step focuses the name.
                FocusRequested?.Invoke(Step switch
                {
                    ChildrenStep => "search",
                    BrandStep => "brand",
                    _ => "name",
                });
                break;
            // Busy changes the create label and icon, and makes every step-bar item unreachable.
            case nameof(IsBusy):
                Notify(nameof(ContinueText), nameof(ShowCreateIcon));
                RefreshSteps();
                break;
            case nameof(IsFinished):
                RefreshSteps();
                NotifyDone();
                if (IsFinished)
                {
                    FocusRequested?.Invoke("done");
                }
                break;
            // Loading and error state come from the base class and feed the brand placeholders.
            case nameof(IsLoading):
            case nameof(ErrorMessage):
                NotifyBrandState();
                break;
            case nameof(BrandsStaleNote):
                OnPropertyChanged(nameof(HasBrandsStaleNote));
                break;
        }
    }

    /// <summary>
    /// Raises a change notification for each name, in the order given.
    /// </summary>
    private void Notify(params string[] names)
    {
        foreach (var n in names)
        {
            OnPropertyChanged(n);
        }
    }

    // ===== Design data =====
    private static readonly Models.HubBrand[] DesignBrands =
    {
        new() { Id = "db1", Name = "Eltador Education Group", BackgroundColour = "#212625" },
        new() { Id = "db2", Name = "Oak Tree Nursery", BackgroundColour = "#3F8686" },
        new() { Id = "db3", Name = "Riverside Early Years", BackgroundColour = "#C9784B" },
        new() { Id = "db4", Name = "Eltador Demo", BackgroundColour = "#8FD0CD" },
    };

    private static readonly Models.HubChild[] DesignChildren =
    {
        new() { Id = "dc1", DisplayName = "Oliver Khan", BrandId = "db1" },
        new() { Id = "dc2", DisplayName = "Mia Patel", BrandId = "db1" },
        new() { Id = "dc3", DisplayName = "Isla Robertson", BrandId = "db1" },
        new() { Id = "dc4", DisplayName = "Noah Williams", BrandId = "db2" },
        new() { Id = "dc5", DisplayName = "Freya Okafor", BrandId = "db1" },
        new() { Id = "dc6", DisplayName = "Leo Martins", BrandId = "db3" },
        new() { Id = "dc7", DisplayName = "Amara Singh", BrandId = "db1" },
        new() { Id = "dc8", DisplayName = "Theo Clarke", BrandId = "db2" },
    };

    /// <summary>
    /// An empty or blank query returns every sample child; otherwise names are matched
    /// case-insensitively in the current culture.
    /// </summary>
    private static List<Models.HubChild> DesignSearch(string q)
        => DesignChildren.Where(c => string.IsNullOrWhiteSpace(q) || c.Name.Contains(q.Trim(), StringComparison.CurrentCultureIgnoreCase)).ToList();

    /// <summary>
    /// A fixed creation day for design mode, so the expiry date shown does not change.
    /// </summary>
    private static readonly DateTime DesignToday = new(2026, 9, 30);

    /// <summary>
    /// Design: WIZARD_PARENT_DESIGN picks the state shown - loading, error, blank, invalid,
    /// details, children, brand, conflict, done or done-nosms.
    /// </summary>
    public override void ApplyDesignData()
    {
        // Modes are checked in order, and each returns as soon as its state is built. An unset
        // variable gives the details mode.
        var mode = Environment.GetEnvironmentVariable("WIZARD_PARENT_DESIGN") ?? "details";

        // Loading and error return before any brands are set, so the skeleton or the error
        // placeholder shows.
        if (mode == "loading")
        {
            IsLoading = true;
            NotifyBrandState();
            return;
        }

        if (mode == "error")
        {
            ErrorMessage = Loc.T("wizard-parent.design.offline");
            Step = BrandStep;
            FillDesignDetails();
            return;
        }

        SetBrands(DesignBrands);

        if (mode == "blank")
        {
            return;
        }

        // Fills malformed values and marks every field touched, so all the errors display.
        if (mode == "invalid")
        {
            Name = "Sophie Harris";
            Email = "sophie.harris@example";
            Phone = "07700 9001";
            NameTouched = EmailTouched = PhoneTouched = true;
            return;
        }

        FillDesignDetails();

        if (mode == "details")
        {
            return;
        }
        // The children mode and every later mode link the first and fourth sample results.
        ShowResultsFor(DesignChildren);
        SearchedOnce = true;
        ToggleChild(Results[0]);
        ToggleChild(Results[3]);
        if (mode == "children")
        {
            Step = ChildrenStep;
            return;
        }
        Step = BrandStep;
        SelectedBrand = Brands[0];

        // Reproduces the state after a 409 response.
        if (mode == "conflict")
        {
            EmailConflict = true;
            SubmitError = Loc.T("wizard-parent.email.taken");
        }
        else if (mode is "done" or "done-nosms")
        {
            // The done modes build a snapshot directly instead of calling FinishAsync. done-nosms
            // differs only in the SMS flag and the error text.
            _snapshot = new CreatedSnapshot(
                ParentWizardRules.CleanName(Name),
                ParentWizardRules.CleanEmail(Email),
                PhoneParsed,
                SelectedBrand.Name,
                Linked.Select(c => c.Name).ToList(),
                new ParentCreated
                {
                    Ok = true,
                    UserId = "design",
                    SetupCode = "K7MP3QXA",
                    SmsSent = mode == "done",
                    SmsError = mode == "done-nosms" ? "Twilio could not deliver to this number" : null,
                },
                DesignToday);
            // Set after the snapshot, so the NotifyDone run by the IsFinished handler already sees
            // it.
            IsFinished = true;
        }
    }

    private void FillDesignDetails()
    {
        Name = "Sophie Harris";
        Email = "sophie.harris@example.org";
        Phone = "07700 900123";
    }

    /// <summary>
    /// An immutable copy of what was submitted, together with the server's reply and the creation
    /// day; every done-screen property reads from it.
    /// </summary>
    private sealed record CreatedSnapshot(string Name, string Email, PhoneParse Phone, string BrandName, IReadOnlyList<string> Children, ParentCreated Result, DateTime Today);

    /// <summary>What an Enter press did, so the view knows whether a deferred press is still pending.</summary>
    public enum EnterResult
    {
        NotApplicable,
        Pending,
        Linked,
    }
}
