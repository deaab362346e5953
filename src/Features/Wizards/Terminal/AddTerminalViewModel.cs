using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;
using ZalvoVo.Desktop.Features.Wizards.Staff;
using TerminalWire = ZalvoVo.Desktop.Features.Admin.Terminals.TerminalWire;

namespace ZalvoVo.Desktop.Features.Wizards.Terminal;

/// <summary>
/// The "Add a terminal" assistant — a practice's tablet needs a terminal record before it can take a
/// register. Five steps: what the tablet is called, the practice it belongs to, the site it sits at, the
/// email staff sign it in with, and what it is for. Confirm on the last step creates the terminal.
///
/// Only an administrator can create a terminal, and when the profile in hand doesn't carry that right the
/// wizard says so plainly before a single field is offered (<see cref="IsAllowed"/>).
///
/// Brand → location is deliberately two steps, not one combined "practice and site" list: a location is
/// only meaningful once you know which practice it belongs to.
/// </summary>
[NavFeature("add-terminal", Hidden = true,
    TitleKey = "wizard-terminal.nav", Icon = "TabletCellphone",
    Section = NavSection.People, Capability = "isAdmin")]
public sealed partial class AddTerminalViewModel : StepperPageViewModel
{
    /// <summary>What the tablet is called, a suggestion to accept or to type over.</summary>
    public const int NameStep = 0;

    /// <summary>Which practice the tablet belongs to.</summary>
    public const int BrandStep = 1;

    /// <summary>Which site within the chosen practice it sits at.</summary>
    public const int LocationStep = 2;

    /// <summary>The email staff sign the tablet in with.</summary>
    public const int EmailStep = 3;

    /// <summary>What the tablet is for.</summary>
    public const int TypeStep = 4;

    /// <summary>Generous for a real tablet name, small enough that the grey counter can't be missed filling up.</summary>
    public const int NameMax = 80;

    /// <summary>The practice list's own cache key, used when the live list can't be fetched.</summary>
    private const string BrandsCacheKey = "wizard-terminal.brands";

    /// <summary>A plain addressability check, not proof the address is deliverable — which only a send to it shows.</summary>
    private static readonly Regex EmailPattern = new(
        @"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$", RegexOptions.CultureInvariant);

    // The step keys drive the parts of a step at once — the rail, the title and the subtitle all read
    // `wizard-terminal.step.<key>.*` — so the array is the one place the steps are ordered.
    private static readonly string[] StepKeys = ["name", "brand", "location", "email", "type"];

    /// <summary>
    /// OnSelfChanged ignores every property not named here. A new property that feeds CanAdvance or
    /// the rail must be added, or Continue, the footer hint and the rail will go stale when it
    /// changes.
    /// </summary>
    private static readonly HashSet<string> StepShapeProps =
    [
        nameof(Step), nameof(IsBusy), nameof(IsFinished), nameof(Name), nameof(Email),
        nameof(SelectedBrand), nameof(SelectedLocation), nameof(SelectedType),
        nameof(IsLocationsLoading), nameof(IsLoading), nameof(ErrorMessage),
    ];

    private readonly WizardLeaveGuard _exit = new();
    private readonly LastStepSettle _settle = new();

    /// <summary>
    /// Set by any explicit pick, so HasUnsavedInput asks before discarding even when no text was
    /// typed. AddAnother resets it.
    /// </summary>
    private bool _userPicked;
    /// <summary>
    /// Highest step index shown so far. The rail shows the chosen type only once the last step has
    /// been reached. AddAnother resets it to zero.
    /// </summary>
    private int _maxReached;

    public AddTerminalViewModel()
    {
        Types = TerminalTypeOption.All();
        Steps = new ObservableCollection<WizardStepItem>(StepKeys.Select((k, i) =>
            new WizardStepItem(i, $"wizard-terminal.step.{k}.rail", JumpTo)));

        PropertyChanged += OnSelfChanged;
        RefreshSteps();
    }

    protected override int StepCount => StepKeys.Length;
    protected override string TitleKey => "wizard-terminal.title";
    public override string Subtitle => Loc.T("wizard-terminal.subtitle");

    /// <summary>Only an administrator may create a terminal.</summary>
    public bool IsAllowed => Svc.Auth.IsAdmin;

    /// <summary>The wizard, once it is allowed at all and not yet done.</summary>
    public bool ShowWizard => IsAllowed && !IsFinished;

    /// <summary>The success screen.</summary>
    public bool ShowDone => IsAllowed && IsFinished;

    /// <summary>Every terminal kind, in reading order. Built from <see cref="TerminalTypeOption.All"/>.</summary>
    public IReadOnlyList<TerminalTypeOption> Types { get; }

    /// <summary>Five tickable lines down the left of the dialog, one per step. Derived from
    /// <see cref="StepKeys"/> rather than listed by hand.</summary>
    public ObservableCollection<WizardStepItem> Steps { get; }

    /// <summary>Step 1 — what the tablet is called, a suggestion to accept or to type over.</summary>
    public bool IsNameStep => Step == NameStep;

    /// <summary>Step 2 — pick the practice the tablet belongs to.</summary>
    public bool IsBrandStep => Step == BrandStep;

    /// <summary>Step 3 — pick the site within that practice.</summary>
    public bool IsLocationStep => Step == LocationStep;

    /// <summary>Step 4 — the email the tablet signs staff in with.</summary>
    public bool IsEmailStep => Step == EmailStep;

    /// <summary>Step 5 — what the tablet will be used for.</summary>
    public bool IsTypeStep => Step == TypeStep;

    /// <summary>
    /// Step is zero-based, so Step 2 reads "3 of 5".
    /// </summary>
    public string StepEyebrow => Loc.T("wizard-terminal.step_of", Step + 1, StepCount).ToUpperInvariant();

    /// <summary>
    /// StepKeys[Step] throws if Step ever leaves 0 to 4.
    /// </summary>
    public string StepTitle => Loc.T($"wizard-terminal.step.{StepKeys[Step]}.title");

    public string StepSubtitle => Loc.T($"wizard-terminal.step.{StepKeys[Step]}.subtitle");

    public string ContinueLabel => IsBusy
        ? Loc.T("wizard-terminal.creating")
        : IsLastStep ? Loc.T("wizard-terminal.create") : Loc.T("wizard-terminal.continue");

    /// <summary>"2 of 5", beside the spinner, so the finishing step still shows where the wizard has got
    /// to instead of a bare "Creating…".</summary>
    public string ProgressLabel => Loc.T("wizard-terminal.rail.progress", Step + 1, StepCount);

    /// <summary>Why Continue is greyed out, in the same place on every step. The message takes this step's
    /// own word for what's missing, so the screen always answers the question it asks.</summary>
    public string FooterHint
    {
        get
        {
            // While Continue works, or a create is running, the hint only names the Enter key. The
            // explanatory wording is for blocked states.
            if (CanContinue || IsBusy) return Loc.T(IsLastStep ? "wizard-terminal.hint.enter_create" : "wizard-terminal.hint.enter");

            // On the type step the type hint is used only when every earlier step still passes.
            // Otherwise the hint points back to an earlier answer instead of naming the type.
            return Step switch
            {
                NameStep => Loc.T("wizard-terminal.hint.need_name"),
                BrandStep => IsLoading ? Loc.T("wizard-terminal.hint.loading_brands") : Loc.T("wizard-terminal.hint.need_brand"),
                LocationStep => IsLocationsLoading ? Loc.T("wizard-terminal.hint.loading_locations") : Loc.T("wizard-terminal.hint.need_location"),
                EmailStep => Loc.T("wizard-terminal.hint.need_email"),
                TypeStep when CanReach(TypeStep) && SelectedType is null => Loc.T("wizard-terminal.hint.need_type"),
                _ => Loc.T("wizard-terminal.hint.need_earlier"),
            };
        }
    }

    /// <summary>The hint only "blinks" amber when it is telling the person what is missing rather than
    /// restating a control they can see.</summary>
    public bool FooterHintIsBlocking => !CanContinue && !IsBusy;

    // ---------------------------------------------------------------------
    // Step 1 — the tablet's name

    [ObservableProperty] private string _name = "";

    /// <summary>Live character count, against <see cref="NameMax"/>.</summary>
    public int NameLength => Name.Trim().Length;

    /// <summary>"7 / 80", shown grey under the box — a quiet count, not a blocker.</summary>
    public string NameCounter => Loc.T("wizard-terminal.name.counter", NameLength, NameMax);

    /// <summary>
    /// The count is taken on trimmed text, so "  a " counts as 1 and fails. NameMax is shown by the
    /// counter but not enforced here.
    /// </summary>
    private bool NameValid => NameLength >= 2;

    /// <summary>Fills <see cref="Name"/> with a suggestion.</summary>
    [RelayCommand]
    private void UseSuggestion(string? text)
    {
        if (IsBusy || IsFinished) return;
        // Blank suggestions are ignored so they can't wipe a typed name.
        if (!string.IsNullOrWhiteSpace(text)) Name = text;
    }

    /// <summary>The suggested names offered under the box.</summary>
    public IReadOnlyList<string> NameSuggestions { get; } =
    [
        Loc.T("wizard-terminal.name.suggest.1"),
        Loc.T("wizard-terminal.name.suggest.2"),
        Loc.T("wizard-terminal.name.suggest.3"),
        Loc.T("wizard-terminal.name.suggest.4"),
    ];

    // ---------------------------------------------------------------------
    // Step 2 — the practice

    public ObservableCollection<BrandOption> Brands { get; } = [];

    // The practices design mode shows. The ids are shared with ApplyDesignLocations.
    private static readonly List<HubBrand> DesignBrands =
    [
        new() { Id = "d-b1", Name = "Willowbrook Early Years", Slug = "willowbrook-early-years", BackgroundColour = "#3F6E5A" },
        new() { Id = "d-b2", Name = "Harbour Lights Nursery", Slug = "harbour-lights", BackgroundColour = "#2F4F7A" },
        new() { Id = "d-b3", Name = "Maple Grove Outreach", Slug = "maple-grove", BackgroundColour = "#8A4B2A" },
        new() { Id = "d-b4", Name = "Sunflower SEN Hub", Slug = "sunflower-sen", BackgroundColour = "#B08A1E" },
    ];

    [ObservableProperty] private BrandOption? _selectedBrand;

    /// <summary>Set when the practice list shown is a cached copy, saying how old it is.</summary>
    [ObservableProperty] private string? _staleNote;

    /// <summary>Whether there is any practice to pick from.</summary>
    public bool HasBrands => Brands.Count > 0;

    /// <summary>First load, nothing in hand yet — the shimmer, not the empty or the error wording.</summary>
    public bool ShowBrandSkeleton => IsLoading && Brands.Count == 0;

    /// <summary>Opened the list with nothing on it and no other problem to explain (the offline card already
    /// names that one).</summary>
    public bool ShowBrandEmpty => !IsLoading && ErrorMessage is null && Brands.Count == 0;

    /// <summary>Whether the practice list page exists to send the person to; without it the button is hidden.</summary>
    public bool CanOpenBrands => FeatureCatalog.Find("admin-brands") is not null;

    [RelayCommand]
    private void SelectBrand(BrandOption? brand)
    {
        if (brand is null || IsBusy || IsFinished) return;
        _userPicked = true;
        SelectedBrand = brand;
    }

    /// <summary>Goes to the practice list — where an empty one gets sorted out.</summary>
    [RelayCommand]
    private void OpenBrands()
    {
        if (CanOpenBrands) Svc.Nav.GoTo("admin-brands");
    }

    // ---------------------------------------------------------------------
    // Step 3 — the site within the practice

    /// <summary>The chosen practice's sites, as pickable lines.</summary>
    public ObservableCollection<LocationOption> Locations { get; } = [];

    [ObservableProperty] private LocationOption? _selectedLocation;

    /// <summary>Which practice the sites in <see cref="Locations"/> were loaded for.</summary>
    private string? _loadedBrandId;

    /// <summary>Why the last list attempt didn't produce one — an empty-but-valid answer never sets it.</summary>
    [ObservableProperty] private string? _locationsError;

    // ------------------------------------------------- adding a room without leaving the wizard.
    //
    // A brand new practice may have no sites to pick yet, so one can be added right here rather than the
    // person backing out to add it and losing what they had already typed.

    /// <summary>Whether the "add a site" sub-form is showing — collapsed until asked for.</summary>
    [ObservableProperty] private bool _isAddingLocation;

    /// <summary>The save is in flight; the terminal itself isn't being created here.</summary>
    [ObservableProperty] private bool _isSavingLocation;

    /// <summary>Why the last add-a-site attempt failed, set apart so a failed save and a failed create
    /// read differently.</summary>
    [ObservableProperty] private string? _addLocationError;

    /// <summary>True only with a street name typed, and a practice to put it under.</summary>
    public bool CanSaveLocation => !IsSavingLocation
                                   && NewStreetName.Trim().Length >= 2
                                   && SelectedBrand is not null;

    [RelayCommand]
    private void ToggleAddLocation()
    {
        if (IsBusy || IsFinished) return;
        IsAddingLocation = !IsAddingLocation;
        AddLocationError = null;
    }

    /// <summary>
    /// Saves the site for the chosen practice, then selects it. Everything typed elsewhere in the wizard
    /// stays as it was.
    /// </summary>
    [RelayCommand]
    private async Task SaveLocation()
    {
        if (!CanSaveLocation || IsBusy || IsFinished) return;
        // The brand is captured before the await so the check after the save compares against it.
        if (SelectedBrand is not { } brand) return;

        // Design mode and non-admins return here, without touching the in-flight flag or error.
        if (PageViewModel.DesignMode || !IsAllowed) return;

        IsSavingLocation = true;
        AddLocationError = null;
        try
        {
            // A blank street number is sent as null, not as an empty string.
            var number = NewStreetNumber.Trim();
            var result = await TerminalWizardApi.CreateLocationAsync(
                brand.Id,
                number.Length > 0 ? number : null,
                NewStreetName.Trim());

            // Only an Ok that carries a Location counts. An Ok without one takes the error branch.
            if (result is ApiResult<LocationCreateResponse>.Ok { Value.Location: { } created })
            {
                // Switching brand tears the list down mid-save, and a row keyed to one practice added
                // under another is the bug this exists to not have.
                if (SelectedBrand?.Id != brand.Id) return;

                var option = new LocationOption(created, brand.Name);
                Locations.Add(option);
                // A create that has already started keeps its chosen site. The new row is listed
                // but not selected.
                if (!IsBusy && !IsFinished)
                {
                    _userPicked = true;
                    SelectedLocation = option;
                }
                NewStreetNumber = NewStreetName = "";
                IsAddingLocation = false;
                // Adding to Locations raises none of the derived flags, so they are raised by
                // hand.
                NotifyLocationState();
                Svc.Toast.Show(Loc.T("wizard-terminal.location.add.done", option.Name),
                    ToastKind.Success);
            }
            else
            {
                // Falls back to the generic wording when the result has no message.
                AddLocationError = result.ErrorMessage ?? Loc.T("wizard-terminal.location.add.failed");
            }
        }
        catch (Exception ex)
        {
            Log.Error("wizard-terminal: locations.create failed", ex);
            // Any thrown error reads as the same generic failure.
            AddLocationError = Loc.T("wizard-terminal.location.add.failed");
        }
        finally { IsSavingLocation = false; }
    }

    // The sub-form's two rows, with the fields their validation and save read.
    [ObservableProperty] private string _newStreetNumber = "";
    [ObservableProperty] private string _newStreetName = "";

    /// <summary>The chosen practice's sites are being fetched.</summary>
    [ObservableProperty] private bool _isLocationsLoading;

    /// <summary>The chosen practice's name, upper-cased, over its list of sites.</summary>
    public string LocationsHeading =>
        SelectedBrand is { } brand
            ? Loc.T("wizard-terminal.location.heading", brand.Name).ToUpperInvariant()
            : "";

    public bool ShowLocationSkeleton => IsLocationsLoading && Locations.Count == 0;

    public bool ShowLocationList => Locations.Count > 0;

    /// <summary>
    /// Finished looking without an error, found nothing, for a chosen practice — "this practice has no sites
    /// yet". A failed fetch is reported through <see cref="LocationsError"/> instead.
    /// </summary>
    public bool ShowLocationEmpty => !IsLocationsLoading && LocationsError is null
                                     && Locations.Count == 0 && SelectedBrand is not null;

    public string LocationEmptyText => Loc.T("wizard-terminal.location.empty", SelectedBrand?.Name ?? "");

    /// <summary>Whether the picked site is marked inactive.</summary>
    public bool SelectedLocationInactive => SelectedLocation?.IsInactive ?? false;

    [RelayCommand]
    private void SelectLocation(LocationOption? location)
    {
        if (location is null || IsBusy || IsFinished) return;
        _userPicked = true;
        SelectedLocation = location;
    }

    [RelayCommand]
    private Task RetryLocations() => LoadLocationsAsync(force: true);

    /// <summary>
    /// Fetches the chosen practice's sites, once per practice unless forced.
    /// </summary>
    private async Task LoadLocationsAsync(bool force = false)
    {
        if (SelectedBrand is not { } brand) return;
        // _loadedBrandId is set only after a successful fill. A failed fetch is retried the next
        // time the location step is entered, while RetryLocations forces a fetch regardless.
        if (!force && _loadedBrandId == brand.Id) return;

        // Design mode is handled before the admin check so fixtures render without a signed-in
        // administrator.
        if (PageViewModel.DesignMode) { ApplyDesignLocations(brand); return; }
        if (!IsAllowed) return;

        IsLocationsLoading = true;
        LocationsError = null;
        try
        {
            var result = await TerminalWizardApi.LocationsAsync(brand.Id);
            // The practice may have changed while the fetch was awaited. Such an answer is dropped
            // so one practice's sites never fill another's list. The finally block still clears
            // the loading flag.
            if (SelectedBrand?.Id != brand.Id) return;

            if (result is ApiResult<List<HubLocation>>.Ok ok)
            {
                FillLocations(brand, ok.Value);
                // Only a successful fill marks the practice as loaded.
                _loadedBrandId = brand.Id;
            }
            else
            {
                // An empty but valid list leaves this null, so ShowLocationEmpty can show.
                LocationsError = result.ErrorMessage;
            }
        }
        catch (Exception ex)
        {
            Log.Error("wizard-terminal: locations.list failed", ex);
            LocationsError = Loc.T("common.load_failed");
        }
        finally { IsLocationsLoading = false; }
    }

    /// <summary>The practice's rooms, inactive ones last, then by name.</summary>
    private void FillLocations(BrandOption brand, IEnumerable<HubLocation> rows)
    {
        // The Id is kept, not the object, because Clear replaces every option with a new instance.
        var keep = SelectedLocation?.Id;

        Locations.Clear();
        // Kept here so the picker can never offer a room that belongs to another practice.
        foreach (var row in rows
                     .Where(l => l.BrandId is null || l.BrandId == brand.Id)
                     .OrderBy(l => l.Active == false)
                     .ThenBy(l => l.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            Locations.Add(new LocationOption(row, brand.Name));
        }

        // Carry the same room across when it is still there after a changed answer; otherwise take the
        // only active one (a practice with one room has nothing to choose and shouldn't be blocking on it).
        SelectedLocation = Locations.FirstOrDefault(l => l.Id == keep);
        // Auto-pick only when exactly one site is active. With one active and two inactive the
        // active one is chosen. With none or several active, nothing is picked.
        if (SelectedLocation is null
            && Locations.Count(l => !l.IsInactive) == 1)
        {
            SelectedLocation = Locations.First(l => !l.IsInactive);
        }

        NotifyLocationState();
    }

    private void NotifyLocationState()
    {
        OnPropertyChanged(nameof(ShowLocationSkeleton));
        OnPropertyChanged(nameof(ShowLocationList));
        OnPropertyChanged(nameof(ShowLocationEmpty));
        OnPropertyChanged(nameof(LocationEmptyText));
        OnPropertyChanged(nameof(LocationsHeading));
        OnPropertyChanged(nameof(CanContinue));
        OnPropertyChanged(nameof(FooterHint));
        OnPropertyChanged(nameof(FooterHintIsBlocking));
    }

    /// <summary>A live sentence of what will be created, so the escape hatch reads as concrete.</summary>
    public string NewLocationPreview => Loc.T("wizard-terminal.location.add.preview",
        $"{NewStreetNumber.Trim()} {NewStreetName.Trim()}".Trim() is { Length: > 0 } n
            ? n
            : Loc.T("wizard-terminal.location.add.example"),
        SelectedBrand?.Name ?? "");

    // ---------------------------------------------------------------------
    // Step 4 — the email the tablet signs in with

    [ObservableProperty] private string _email = "";

    private string CleanEmail => Email.Trim().ToLowerInvariant();

    private bool EmailValid => CleanEmail.Length <= EmailMax && EmailPattern.IsMatch(CleanEmail);

    /// <summary>The longest email the form accepts.</summary>
    public const int EmailMax = 120;

    /// <summary>
    /// An empty box never shows an error, only a typed invalid one does.
    /// </summary>
    public bool EmailShowsError => Email.Trim().Length > 0 && !EmailValid;

    /// <summary>Valid, but not on the organisation's own domain — worth a note, not a refusal.</summary>
    public bool EmailOffDomain
    {
        get
        {
            if (!EmailValid) return false;
            // The pattern guarantees one @, so LastIndexOf always finds it. The domain must equal
            // the organisation's domain or end in a dot plus that domain; one merely ending in the
            // same letters does not count.
            var domain = CleanEmail[(CleanEmail.LastIndexOf('@') + 1)..];
            return domain != "eltador.group"
                   && !domain.EndsWith(".eltador.group", StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// A malformed address takes the error wording before the off-domain note can show.
    /// </summary>
    public string EmailHelp => EmailShowsError
        ? Loc.T("wizard-terminal.email.invalid")
        : EmailOffDomain
            ? Loc.T("wizard-terminal.email.off_domain")
            : Loc.T("wizard-terminal.email.help");

    /// <summary>Neutral grey until something is wrong, so the field never opens already complaining about
    /// an empty box, and stops being neutral once it is.</summary>
    public bool EmailHelpIsNeutral => !EmailShowsError && !EmailOffDomain;

    // ---------------------------------------------------------------------
    // Step 5 — what it is for

    [ObservableProperty] private TerminalTypeOption? _selectedType;

    [RelayCommand]
    private void SelectType(TerminalTypeOption? type)
    {
        if (type is null || IsBusy || IsFinished) return;
        _userPicked = true;
        SelectedType = type;
    }

    /// <summary>"It will sign in at &lt;site&gt;."</summary>
    public string AssignmentHint => Loc.T("wizard-terminal.type.assignment", SelectedLocation?.Name ?? Loc.T("wizard-terminal.type.this_location"));

    // ---------------------------------------------------------------------

    protected override bool CanAdvance(int step)
    {
        // Nothing advances once the wizard has finished — a second click would otherwise step somewhere,
        // or worse, call Create again.
        if (!IsAllowed || IsFinished) return false;

        return step switch
        {
            NameStep => NameValid,
            BrandStep => SelectedBrand is not null,
            LocationStep => SelectedLocation is not null && !IsLocationsLoading,
            EmailStep => EmailValid,
            // The final gate, so it re-checks the earlier answers rather than trusting its own.
            TypeStep => NameValid && SelectedBrand is not null && SelectedLocation is not null && EmailValid
                        && SelectedType is not null,
            _ => false,
        };
    }

    [ObservableProperty] private string? _createError;
    [ObservableProperty] private bool _createErrorIsNotice;
    [ObservableProperty] private TerminalWire? _created;

    protected override async Task<bool> FinishAsync()
    {
        // Already created: the Done screen is what follows.
        if (Created is not null) return true;
        // FinishAsync refuses while _settle reports JustArrived. Every Step change is reported to
        // it in OnSelfChanged.
        if (_settle.JustArrived) return false;
        // All three picks must be present. The name and email are not re-validated here.
        if (SelectedBrand is not { } brand || SelectedLocation is not { } location || SelectedType is not { } type) return false;

        if (PageViewModel.DesignMode)
        {
            // _sent is set before Created, matching the live path.
            _sent = new SentTerminal(Name.Trim(), CleanEmail, brand, location, type);
            Created = DesignCreated();
            return true;
        }

        // Rights are read again at the moment of creating, not taken from the earlier screen
        // state.
        if (!Svc.Auth.IsAdmin)
        {
            // Last-resort gate only: the screen already said this and offers no form.
            CreateError = Loc.T("wizard-terminal.error.admin_only");
            CreateErrorIsNotice = true;
            return false;
        }

        CreateError = null;
        CreateErrorIsNotice = false;
        // Captured before the await so the Done screen shows these values even if the form changes
        // while the request runs.
        var form = new SentTerminal(Name.Trim(), CleanEmail, brand, location, type);
        try
        {
            var result = await TerminalWizardApi.CreateTerminalAsync(form.Name, brand.Id, location.Id,
                form.Email, type.Key);

            // Either a true Ok flag or a returned terminal counts as success. An Ok answer with
            // neither falls through and shows the body's own Error text.
            if (result is ApiResult<TerminalCreateResponse>.Ok ok && (ok.Value.Ok || ok.Value.Terminal is not null))
            {
                // _sent is filled before Created so anything reading the Sent* values after
                // Created changes sees what was actually sent.
                _sent = form;
                // Without a terminal in the reply, a row is built from the sent form. It carries
                // no Id or UserId.
                Created = ok.Value.Terminal ?? new TerminalWire
                {
                    Name = form.Name, BrandId = brand.Id, LocationId = location.Id,
                    Email = form.Email, Type = type.Key,
                };
                // Signals other listeners of this event name that the people data has changed.
                Svc.Events.Raise(AppEvents.PeopleChanged);
                Svc.Toast.Show(Loc.T("wizard-terminal.toast.created", form.Name), ToastKind.Success);
                return true;
            }

            var error = result as ApiResult<TerminalCreateResponse>.Error;
            // A 403 is shown as a notice rather than as a failure.
            CreateErrorIsNotice = error?.Status == 403;
            // The Error result's message is preferred. Otherwise the Ok body's own Error is used.
            CreateError = FriendlyCreateError(error?.Message
                                              ?? (result as ApiResult<TerminalCreateResponse>.Ok)?.Value.Error);
            return false;
        }
        catch (Exception ex)
        {
            Log.Error("wizard-terminal: terminals.create failed", ex);
            CreateError = Loc.T("wizard-terminal.error.generic");
            return false;
        }
    }

    private static string FriendlyCreateError(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return Loc.T("wizard-terminal.error.generic");

        // An email already in use, said plainly rather than echoing the server's wording.
        var text = message.ToLowerInvariant();
        // Matched on lower-cased text, so the check ignores the case of the server's wording.
        if (text.Contains("already been registered") || text.Contains("already registered")
            || text.Contains("already exists")) return Loc.T("wizard-terminal.error.email_taken");

        // Any other server string passes straight through.
        return message;
    }

    // What was SENT, captured as the request is made rather than read off the live form, so the Done
    // screen shows what was created even if the form is edited afterwards.
    private SentTerminal? _sent;

    /// <summary>
    /// Before anything is sent these fall back to the live form.
    /// </summary>
    private string SentName => _sent?.Name ?? Name.Trim();
    private BrandOption? SentBrand => _sent?.Brand ?? SelectedBrand;
    private LocationOption? SentLocation => _sent?.Location ?? SelectedLocation;
    private TerminalTypeOption? SentType => _sent?.Type ?? SelectedType;

    public string DoneHeadline => Loc.T("wizard-terminal.done.title");

    public string DoneSummary =>
        Loc.T("wizard-terminal.done.summary", SentName, SentType?.WithArticle ?? "",
            SentLocation?.Name ?? Loc.T("wizard-terminal.done.its_location"), SentBrand?.Name ?? "");

    public string DoneName => Created?.Name ?? SentName;
    /// <summary>
    /// Order: the created row, then what was sent, then the live field.
    /// </summary>
    public string DoneEmail => Created?.Email ?? _sent?.Email ?? CleanEmail;
    public string DoneBrand => SentBrand?.Name ?? Loc.T("common.none");
    public string DoneLocation => SentLocation?.Name ?? Loc.T("common.none");

    /// <summary>The kind, for the summary's type line and the instruction card.</summary>
    public string DoneType => SentType?.Title ?? "";

    public string DeviceStep1 => Loc.T("wizard-terminal.done.device.1", DoneEmail);
    public string DeviceStep2 => Loc.T("wizard-terminal.done.device.2");
    public string DeviceStep3 => Loc.T("wizard-terminal.done.device.3", DoneEmail, DoneType);

    public string OneTabletBody => Loc.T("wizard-terminal.done.one_tablet.body", DoneEmail);

    /// <summary>"Add another", naming the site when there is one.</summary>
    public string AnotherLabel => SentLocation is { } location
        ? Loc.T("wizard-terminal.done.another_at", location.Name)
        : Loc.T("wizard-terminal.done.another");

    /// <summary>
    /// Copy the plain instruction sheet to the clipboard — for the front desk to pin up or hand round.
    /// </summary>
    [RelayCommand]
    private async Task CopyInstructions()
    {
        var text = new StringBuilder()
                   .AppendLine(Loc.T("wizard-terminal.copy.heading", DoneName))
                   .AppendLine()
                   .AppendLine($"{Loc.T("wizard-terminal.summary.email")}: {DoneEmail}")
                   .AppendLine($"{Loc.T("wizard-terminal.summary.type")}: {DoneType}")
                   .AppendLine($"{Loc.T("wizard-terminal.summary.location")}: {DoneLocation} ({DoneBrand})")
                   .AppendLine()
                   .AppendLine($"1. {DeviceStep1}")
                   .AppendLine($"2. {DeviceStep2}")
                   .AppendLine($"3. {DeviceStep3}")
                   .AppendLine()
                   .AppendLine(OneTabletBody)
                   .ToString();

        // Outside a classic desktop lifetime there is no window. Nothing is copied and no toast
        // appears.
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        try
        {
            if (window?.Clipboard is { } clipboard)
            {
                await clipboard.SetTextAsync(text);
                Svc.Toast?.Show(Loc.T("wizard-terminal.copy.done"), ToastKind.Success);
            }
        }
        catch (Exception ex)
        {
            // Only the exception's type name is logged, not its message.
            Log.Warn($"wizard-terminal: copy failed: {ex.GetType().Name}");
            Svc.Toast?.Show(Loc.T("common.copy_failed"), ToastKind.Warning);
        }
    }

    /// <summary>"Add another tablet" — taking the form straight back to its first step. The questions that
    /// distinguish one tablet from the next — what it is called, its email and what kind it is — are asked
    /// again rather than inherited.</summary>
    [RelayCommand]
    private void AddAnother()
    {
        if (IsBusy) return;

        // The practice and the site are carried across, so a second tablet at the same counter doesn't
        // need the practice list walked again. The email, the tablet's name and the kind are not.
        var carry = _sent;
        if (carry is not null)
        {
            // Restored only when the very same option object is still listed. Setting a practice
            // with another Id clears the site list, so the brand is set before the site.
            if (!ReferenceEquals(SelectedBrand, carry.Brand) && Brands.Contains(carry.Brand)) SelectedBrand = carry.Brand;
            if (!ReferenceEquals(SelectedLocation, carry.Location) && Locations.Contains(carry.Location)) SelectedLocation = carry.Location;
        }

        // The created row, the sent form and the answers specific to one tablet are cleared.
        // Practice and site stay.
        Created = null;
        _sent = null;
        CreateError = null;
        Name = "";
        Email = "";
        SelectedType = null;

        _userPicked = false;
        // Resets the class's own notion of how far this wizard has got, so it won't offer steps that
        // belong to the tablet just made.
        _maxReached = 0;

        // IsFinished goes false before Step is set, so the Done properties and rail refresh even
        // when Step is already 0.
        IsFinished = false;
        Step = NameStep;
    }

    /// <summary>"Close this wizard" on the success screen. Goes back to the People page.</summary>
    [RelayCommand]
    private void Close() => _exit.Leave("people", null);

    /// <summary>Back through the leave guard — a wizard must never strand its user.</summary>
    [RelayCommand]
    private void Cancel()
    {
        if (IsBusy) return;
        WizardLeaveGuard.RequestLeave("people");
    }

    /// <summary>Anything worth asking before losing — a typed name or email, or a pick already made.</summary>
    private bool HasUnsavedInput => IsAllowed && !IsFinished
                                    && (Name.Trim().Length > 0 || Email.Trim().Length > 0 || _userPicked);

    /// <summary>
    /// While busy, leaving is refused with the busy message. The discard prompt is offered only
    /// when HasUnsavedInput holds.
    /// </summary>
    public override Task<bool> CanLeaveAsync()
        => _exit.CanLeaveAsync(IsBusy, "wizard-terminal.leave_busy", HasUnsavedInput ? ConfirmDiscardAsync : null);

    private Task<bool> ConfirmDiscardAsync() => Svc.Dialogs.ConfirmAsync(
        Loc.T("wizard-terminal.discard.title"), Loc.T("wizard-terminal.discard.body"),
        Loc.T("wizard-terminal.discard.confirm"), Loc.T("wizard-terminal.discard.keep"), destructive: true);

    /// <summary>Loads the practice list.</summary>
    protected override async Task LoadAsync()
    {
        if (!IsAllowed) return;

        // Ok refreshes the list. On failure with nothing shown yet, a cached list is used with a note
        // saying how old it is; otherwise the error is shown.
        switch (await TerminalWizardApi.BrandsAsync())
        {
            case ApiResult<List<HubBrand>>.Ok ok:
                // A fresh list overwrites the cache and clears any stale note.
                Svc.Cache.Save(BrandsCacheKey, ok.Value);
                StaleNote = null;
                FillBrands(ok.Value);
                break;

            case var bad:
                // The cache is used only when nothing is on screen. A failed refresh with
                // practices already shown keeps them and sets ErrorMessage.
                if (Brands.Count == 0
                    && Svc.Cache.TryLoad<List<HubBrand>>(BrandsCacheKey) is { Count: > 0 } rescued)
                {
                    FillBrands(rescued);
                    // Without a saved time the note uses the wording for an unknown age.
                    StaleNote = Svc.Cache.SavedAt(BrandsCacheKey) is { } at
                        ? Loc.T("wizard-terminal.brand.stale", Formats.DateAndTime(at))
                        : Loc.T("wizard-terminal.brand.stale_unknown");
                }
                else ErrorMessage = bad.ErrorMessage;
                break;
        }

        // Only the truly-nowhere case reads as empty — the offline card already explains the error case,
        // so the two can't show up together on the same screen.
        IsEmpty = ErrorMessage is null && Brands.Count == 0;
        NotifyBrandState();
    }

    private void FillBrands(IEnumerable<HubBrand> rows)
    {
        var keep = SelectedBrand?.Id;

        Brands.Clear();
        foreach (var row in rows.OrderBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            Brands.Add(new BrandOption(row));
        }

        // Carry the same practice across when it is still there; otherwise take the only one. With more
        // than one and nothing carried, pick the person's own practice when there is one.
        var match = Brands.FirstOrDefault(b => b.Id == keep);
        // Rules in order: keep the same Id if still listed. Otherwise a sole practice is picked.
        // If something was picked and has vanished, clear it. Only when nothing was picked before
        // does the profile's own practice apply. For example, a chosen practice missing from a
        // three-row reload leaves the selection null.
        if (match is not null) SelectedBrand = match;
        else if (Brands.Count == 1) SelectedBrand = Brands[0];
        else if (keep is not null) SelectedBrand = null;
        else if (Svc.Auth.Profile?.BrandId is { } own
                 && Brands.FirstOrDefault(b => b.Id == own) is { } mine)
        {
            SelectedBrand = mine;
        }

        NotifyBrandState();
    }

    private void NotifyBrandState()
    {
        OnPropertyChanged(nameof(HasBrands));
        OnPropertyChanged(nameof(ShowBrandSkeleton));
        OnPropertyChanged(nameof(ShowBrandEmpty));
        OnPropertyChanged(nameof(CanContinue));
        OnPropertyChanged(nameof(FooterHint));
        OnPropertyChanged(nameof(FooterHintIsBlocking));
    }

    // ---------------------------------------------------------------------
    // The step rail

    private void JumpTo(int index)
    {
        // Jumping is refused while busy, once finished, onto the current step, or past an
        // unanswered step.
        if (IsBusy || IsFinished || index == Step || !CanReach(index)) return;
        Step = index;
    }

    private bool CanReach(int index)
    {
        // A step is reachable only if every step before it passes CanAdvance. Index 0 has no
        // earlier step and is always reachable.
        for (var i = 0; i < index; i++)
        {
            if (!CanAdvance(i)) return false;
        }
        return true;
    }

    private void RefreshSteps()
    {
        // The order must match StepKeys, because each rail item reads values[item.Index].
        string?[] values =
        [
            NameValid ? Name.Trim() : null,
            SelectedBrand?.Name,
            SelectedLocation?.Name,
            EmailValid ? CleanEmail : null,
            _maxReached >= TypeStep || IsFinished ? SentType?.Title : null,
        ];

        foreach (var item in Steps)
        {
            item.Summary = values[item.Index];
            item.IsCurrent = item.Index == Step && !IsFinished;
            // Once finished every item is ticked. Before that, the current step is never ticked,
            // and another step is ticked only if it has a value and still passes.
            item.IsDone = IsFinished || item.Index != Step && item.Summary is not null && CanAdvance(item.Index);
            item.IsReachable = !IsBusy && !IsFinished && item.Index != Step && CanReach(item.Index);
        }
    }

    private void OnSelfChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is null || !StepShapeProps.Contains(e.PropertyName)) return;

        switch (e.PropertyName)
        {
            case nameof(Step):
                _settle.StepChanged();
                _maxReached = Math.Max(_maxReached, Step);
                OnPropertyChanged(nameof(IsNameStep));
                OnPropertyChanged(nameof(IsBrandStep));
                OnPropertyChanged(nameof(IsLocationStep));
                OnPropertyChanged(nameof(IsEmailStep));
                OnPropertyChanged(nameof(IsTypeStep));
                OnPropertyChanged(nameof(StepEyebrow));
                OnPropertyChanged(nameof(StepTitle));
                OnPropertyChanged(nameof(StepSubtitle));
                OnPropertyChanged(nameof(ProgressLabel));
                OnPropertyChanged(nameof(ContinueLabel));
                // Any step move clears the last create error.
                CreateError = null;
                // Entering the location step loads its sites. This is a no-op when they were
                // already loaded for this practice.
                if (Step == LocationStep) _ = LoadLocationsAsync();
                break;
            case nameof(IsFinished):
                OnPropertyChanged(nameof(ShowWizard));
                OnPropertyChanged(nameof(ShowDone));
                NotifyDone();
                break;
            case nameof(IsBusy):
                OnPropertyChanged(nameof(ContinueLabel));
                break;
            case nameof(Name):
                OnPropertyChanged(nameof(NameLength));
                OnPropertyChanged(nameof(NameCounter));
                break;
            case nameof(Email):
                OnPropertyChanged(nameof(EmailShowsError));
                OnPropertyChanged(nameof(EmailOffDomain));
                OnPropertyChanged(nameof(EmailHelp));
                OnPropertyChanged(nameof(EmailHelpIsNeutral));
                break;
            case nameof(SelectedBrand):
                OnPropertyChanged(nameof(LocationEmptyText));
                OnPropertyChanged(nameof(NewLocationPreview));
                OnPropertyChanged(nameof(CanSaveLocation));
                break;
            case nameof(SelectedLocation):
                OnPropertyChanged(nameof(AnotherLabel));
                break;
            case nameof(IsLoading):
            case nameof(ErrorMessage):
                NotifyBrandState();
                break;
        }

        // Every tracked change re-evaluates Continue, the footer hint and the rail.
        OnPropertyChanged(nameof(CanContinue));
        OnPropertyChanged(nameof(FooterHint));
        OnPropertyChanged(nameof(FooterHintIsBlocking));
        RefreshSteps();
    }

    private void NotifyDone()
    {
        foreach (var name in new[]
                 {
                     nameof(DoneSummary), nameof(DoneName), nameof(DoneEmail), nameof(DoneBrand),
                     nameof(DoneLocation), nameof(DoneType), nameof(DeviceStep1), nameof(DeviceStep2),
                     nameof(DeviceStep3), nameof(OneTabletBody), nameof(AnotherLabel),
                 })
        {
            OnPropertyChanged(name);
        }
    }

    partial void OnSelectedBrandChanged(BrandOption? oldValue, BrandOption? newValue)
    {
        // Marks run before the Id check so the highlight follows the new object even when the Id
        // is unchanged.
        foreach (var brand in Brands) brand.IsSelected = ReferenceEquals(brand, newValue);
        // A reload can swap in a new option object with the same Id. IsSelected is still re-marked
        // above, but the site choice survives because only a real change of Id clears it.
        if (oldValue?.Id == newValue?.Id) return;

        // Location state belongs to the old practice: selection, list, load marker, error and the
        // open add-site form all go. The new practice's sites then load.
        SelectedLocation = null;
        Locations.Clear();
        _loadedBrandId = null;
        LocationsError = null;
        IsAddingLocation = false;
        OnPropertyChanged(nameof(LocationsHeading));
        if (newValue is not null) _ = LoadLocationsAsync();
    }

    partial void OnSelectedLocationChanged(LocationOption? value)
    {
        foreach (var location in Locations) location.IsSelected = ReferenceEquals(location, value);
        OnPropertyChanged(nameof(SelectedLocationInactive));
        OnPropertyChanged(nameof(AssignmentHint));
    }

    partial void OnSelectedTypeChanged(TerminalTypeOption? value)
    {
        foreach (var type in Types) type.IsSelected = ReferenceEquals(type, value);
    }

    partial void OnIsLocationsLoadingChanged(bool value) => NotifyLocationState();

    partial void OnLocationsErrorChanged(string? value) => NotifyLocationState();

    partial void OnNewStreetNumberChanged(string value) => OnPropertyChanged(nameof(NewLocationPreview));

    partial void OnNewStreetNameChanged(string value)
    {
        OnPropertyChanged(nameof(NewLocationPreview));
        OnPropertyChanged(nameof(CanSaveLocation));
    }

    partial void OnIsSavingLocationChanged(bool value) => OnPropertyChanged(nameof(CanSaveLocation));

    // ---------------------------------------------------------------------

    /// <summary>Debug-pass values: `TERMINAL_WIZARD_DESIGN` picks how far the flow is mocked,
    /// so each stage can be screenshotted without driving the screens.</summary>
    public override void ApplyDesignData()
    {
        // With the variable unset, the type step is shown.
        var design = System.Environment.GetEnvironmentVariable("TERMINAL_WIZARD_DESIGN") ?? "type";

        // The mocked states the shell itself controls.
        if (design == "loading") { IsLoading = true; Step = BrandStep; NotifyBrandState(); return; }
        if (design == "error") { ErrorMessage = Loc.T("wizard-terminal.design.offline"); Step = BrandStep; NotifyBrandState(); return; }
        if (design == "empty") { IsEmpty = true; Step = BrandStep; NotifyBrandState(); return; }

        FillBrands(DesignBrands);

        if (design == "name") { Name = "Front desk"; return; }

        // Setting the practice starts LoadLocationsAsync, whose design-mode branch returns before
        // any await. Locations is therefore already filled when the next lines call First on it.
        SelectedBrand = Brands.First(b => b.Id == "d-b1");
        Name = Loc.T("wizard-terminal.name.suggest.1");
        if (design == "brand") { Step = BrandStep; return; }

        // The third design practice has no design sites, which gives the empty-list state.
        if (design == "locempty") { SelectedBrand = Brands.First(b => b.Id == "d-b3"); Step = LocationStep; return; }

        // The locations, once a practice with more than one site is chosen.
        SelectedLocation = Locations.First(l => l.Id == "d-l1");
        if (design == "location" || design == "addlocation") { Step = LocationStep;
            if (design == "addlocation") { IsAddingLocation = true; NewStreetNumber = "7"; NewStreetName = "Beacon Road"; }
            return; }

        // "offdomain" shows the note for an address outside the organisation's domain.
        Email = design == "offdomain" ? "frontdesk@willowbrook-nursery.co.uk" : "frontdesk@eltador.group";
        if (design == "email" || design == "offdomain") { Step = EmailStep; return; }

        Step = TypeStep;
        if (design == "createerror") { CreateError = Loc.T("wizard-terminal.error.email_taken"); return; }
        if (design == "done")
        {
            SelectedType = Types[0];
            Created = DesignCreated();
            IsFinished = true;
        }
    }

    /// <summary>
    /// The rows design mode shows for a practice — one practice with three sites, because that is the
    /// picker state worth fixturing.
    /// </summary>
    private void ApplyDesignLocations(BrandOption brand)
    {
        // Ids here must match DesignBrands. An unknown practice gets an empty list.
        List<HubLocation> rows = brand.Id switch
        {
            "d-b1" =>
            [
                new() { Id = "d-l1", BrandId = "d-b1", StreetNumber = "12", StreetName = "Orchard Lane", Active = true },
                new() { Id = "d-l2", BrandId = "d-b1", Name = "The Old Chapel", StreetNumber = "3", StreetName = "Church Walk", Active = true },
                new() { Id = "d-l3", BrandId = "d-b1", StreetNumber = "4", StreetName = "Mill Road", Active = false },
            ],
            "d-b2" => [new() { Id = "d-l4", BrandId = "d-b2", StreetNumber = "88", StreetName = "Quayside", Active = true }],
            _ => [],
        };

        FillLocations(brand, rows);
        // Marked as loaded so entering the location step doesn't replace the fixture.
        _loadedBrandId = brand.Id;
    }

    /// <summary>The terminal design mode pretends was created.</summary>
    private TerminalWire DesignCreated() => new()
    {
        Id = "d-t1",
        Name = Name.Trim(),
        BrandId = SelectedBrand?.Id,
        LocationId = SelectedLocation?.Id,
        Email = CleanEmail,
        Type = SelectedType?.Key,
        UserId = "d-u1",
    };

    /// <summary>
    /// What was sent to the server for one tablet.
    /// </summary>
    private sealed record SentTerminal(string Name, string Email, BrandOption Brand, LocationOption Location,
        TerminalTypeOption Type);
}
