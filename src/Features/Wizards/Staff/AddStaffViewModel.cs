using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Platform;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Features.Children.List;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Wizards.Staff;

/// <summary>
/// Add Staff. A wizard that collects a new member's name, email, job title, brand,
/// location and weekly sessions, creates the account and then shows the badge, whose
/// QR code links to the member's verify page.
/// </summary>
[NavFeature("add-staff",
    TitleKey = "wizard-staff.nav",
    Icon = "AccountPlusOutline",
    Section = NavSection.People,
    Hidden = true)]
public sealed partial class AddStaffViewModel : StepperPageViewModel
{
    /// <summary>
    /// Pages in order. <see cref="RefreshSteps"/>, the rail and the key handler share
    /// these; renumber and they move together.
    /// </summary>
    public const int NameStep = 0, EmailStep = 1, JobStep = 2, BrandStep = 3, LocationStep = 4, ScheduleStep = 5;

    /// <summary>
    /// Counted on the trimmed title, as in CanAdvance and JobTitleHint.
    /// </summary>
    const int MaxJobTitle = 80;

    static readonly string[] StepKeys = ["name", "email", "job", "brand", "location", "schedule"];
    static readonly string[] DayKeys = ["mon", "tue", "wed", "thu", "fri"];

    /// <summary>One shape: a single atom, dot-separated, TLD at least two letters.</summary>
    static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s.]{2,}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Public webmail domains. An address on one of these gets a warning, never a block —
    /// the creator is trusted, but a personal account is rarely what was meant for a new
    /// member of staff.
    /// </summary>
    static readonly HashSet<string> PersonalDomains = new(StringComparer.OrdinalIgnoreCase)
    {
        "gmail.com", "googlemail.com", "hotmail.com", "hotmail.co.uk", "outlook.com",
        "live.com", "live.co.uk", "icloud.com", "me.com", "yahoo.com", "yahoo.co.uk",
        "aol.com", "btinternet.com", "sky.com", "proton.me", "protonmail.com",
    };

    /// <summary>
    /// Only a default. Once a brand is chosen, the choice wins on reload.
    /// </summary>
    readonly string? _presetBrandId;

    /// <summary>
    /// The highest step reached. Rail summaries and done marks depend on it.
    /// </summary>
    int _furthest;

    /// <summary>The brands a new member can be added to, loaded with the page.</summary>
    public ObservableCollection<BrandOption> Brands { get; } = [];

    public ObservableCollection<LocationOption> Locations { get; } = [];

    /// <summary>A stale copy, said so — named for its age, not apologised for. None when
    /// the page came from the live service.</summary>
    [ObservableProperty] private string? _staleNote;

    /// <summary>
    /// Set when the service says the email is already taken. Cleared whenever the email
    /// changes.
    /// </summary>
    [ObservableProperty] private bool _emailConflict;

    [ObservableProperty] private string _name = "";

    [ObservableProperty] private string _email = "";

    [ObservableProperty] private string _jobTitle = "";

    [ObservableProperty] private BrandOption? _selectedBrand;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowNoBrands))]
    private string? _brandsError;

    [ObservableProperty] private LocationOption? _selectedLocation;

    [ObservableProperty] private bool _locationsLoading;

    [ObservableProperty] private string? _locationsError;

    [ObservableProperty] private string _amTimes;

    [ObservableProperty] private string _pmTimes;

    bool _bulkSchedule;

    [ObservableProperty] private string? _createError;

    [ObservableProperty] private StaffCreated? _created;

    [ObservableProperty] private Avalonia.Media.Imaging.Bitmap? _badgeQr;

    [ObservableProperty] private bool _isPrintViewOpen;

    readonly WizardLeaveGuard _exit = new();

    readonly LastStepSettle _settle = new();

    public AddStaffViewModel()
    {
        // Each rail item calls GoToStep, so a click obeys the same gate as Continue.
        Steps = new ObservableCollection<WizardStepItem>(StepKeys.Select((k, i) =>
            new WizardStepItem(i, "wizard-staff.rail." + k, GoToStep)));

        Days = new ObservableCollection<StaffScheduleDay>(DayKeys.Select(k => new StaffScheduleDay(k, OnScheduleChanged)));

        // The text is localised once, here. Picking a suggestion writes that text into JobTitle.
        JobSuggestions = new ObservableCollection<JobTitleSuggestion>(
            new[] { "practitioner", "room_leader", "ta", "senco", "deputy", "therapist" }
                .Select(k => new JobTitleSuggestion(Loc.T("wizard-staff.job.suggest." + k), t => JobTitle = t)));

        // A conventional working day as the starting point — the group's settings replace it when they load.
        _amTimes = Loc.T("wizard-staff.schedule.am_default");
        _pmTimes = Loc.T("wizard-staff.schedule.pm_default");

        // Hooked before RefreshSteps so the first rail state and every later change take the same
        // paths.
        PropertyChanged += OnSelfChanged;
        RefreshSteps();
    }

    public AddStaffViewModel(string? brandId) : this()
    {
        // Applied only when brands load, through ApplyBrands.
        _presetBrandId = brandId;
    }

    protected override string TitleKey => "wizard-staff.title";

    /// <summary>
    /// The done subtitle needs both the finished flag and a created member.
    /// </summary>
    public override string? Subtitle => IsFinished && Created is { } c
        ? Loc.T("wizard-staff.subtitle_done", c.Name)
        : Loc.T("wizard-staff.subtitle");

    public bool IsAllowed => Auth.IsAdmin;

    public bool IsBlocked => !IsAllowed;

    /// <summary>Full-page skeleton: shown only while brands are still unknown, and
    /// nothing else — a stale catalogue, a denial or a finished page replaces it.</summary>
    public bool ShowSkeleton => IsAllowed && IsLoading && Brands.Count == 0 && !IsFinished;

    public bool ShowWizard => IsAllowed && !IsFinished && !ShowSkeleton;

    public bool ShowDone => IsAllowed && IsFinished && Created != null;

    protected override int StepCount => StepKeys.Length;

    /// <summary>Name, email, brand and a location answer (which may be "none") are
    /// required. Job title only has to fit; the sessions are optional. Two letters on a
    /// name is the first rule.</summary>
    protected override bool CanAdvance(int step) => step switch
    {
        NameStep => CleanName(Name).Length >= 2,
        EmailStep => IsValidEmail(Email) && !EmailConflict,
        JobStep => JobTitle.Trim().Length <= MaxJobTitle,
        BrandStep => SelectedBrand != null,
        LocationStep => SelectedLocation != null,
        ScheduleStep => true,
        _ => false,
    };

    public ObservableCollection<WizardStepItem> Steps { get; }

    public bool IsNameStep => Step == NameStep;

    public bool IsEmailStep => Step == EmailStep;

    public bool IsJobStep => Step == JobStep;

    public bool IsBrandStep => Step == BrandStep;

    public bool IsLocationStep => Step == LocationStep;

    public bool IsScheduleStep => Step == ScheduleStep;

    /// <summary>
    /// Clamped so an out-of-range Step still finds a key instead of throwing.
    /// </summary>
    string StepKey => StepKeys[Math.Clamp(Step, 0, StepKeys.Length - 1)];

    public string StepEyebrow => Loc.T("wizard-staff.step_of", Step + 1, StepCount);

    public string StepTitle => Loc.T("wizard-staff.step." + StepKey + ".title");

    /// <summary>Reworded as the answers come in, like every other wizard's step body.</summary>
    public string StepBody => Loc.T("wizard-staff.step." + StepKey + ".body", FirstName);

    public string ContinueText => IsBusy ? Loc.T("wizard-staff.creating")
        : IsLastStep ? Loc.T("wizard-staff.create")
        : Step == LocationStep && (SelectedLocation?.IsNone ?? false) ? Loc.T("wizard-staff.continue_no_location")
        : Loc.T("wizard-staff.continue");

    public string EnterHint => Loc.T(IsLastStep ? "wizard-staff.enter_hint_create" : "wizard-staff.enter_hint");

    public bool ShowContinueArrow => !IsBusy && !IsLastStep;

    /// <summary>Creating people is the one wizard action here that is not a navigation,
    /// so it wears the sign rather than the arrow.</summary>
    public bool ShowCreateIcon => !IsBusy && IsLastStep;

    public bool CanGoBackStep => !IsFirstStep && !IsBusy;

    /// <summary>Falls back to a generic word for the empty state.</summary>
    public string FirstName
    {
        get
        {
            var first = CleanName(Name).Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            return string.IsNullOrEmpty(first) ? Loc.T("wizard-staff.them") : first;
        }
    }

    /// <summary>Each step is reachable only when every step before it is satisfied.</summary>
    void GoToStep(int index)
    {
        if (IsBusy || IsFinished || index < 0 || index >= StepCount) return;
        // Every earlier step must pass, not only the one before. For example, a jump to Location
        // needs name, email, job and brand to be valid.
        for (var s = 0; s < index; s++) if (!CanAdvance(s)) return;
        Step = index;
    }

    /// <summary>Recomputed everywhere the wizard's answers change, and only there.</summary>
    void Changed()
    {
        OnPropertyChanged(nameof(CanContinue));
        OnPropertyChanged(nameof(ContinueText));
        OnPropertyChanged(nameof(StepBody));
        OnPropertyChanged(nameof(FirstName));
        RefreshPreview();
        RefreshSteps();
    }

    /// <summary>
    /// Everything the chevron rail needs is derived here from <see cref="CanAdvance"/>
    /// and what has been typed so far, so it stays in step with Continue. A step counts
    /// as done only when it is on or behind the furthest reached and passes
    /// <see cref="CanAdvance"/>, so an untouched optional step never fills itself in.
    /// </summary>
    void RefreshSteps()
    {
        // Never lowers on its own. Only AddAnother resets it.
        _furthest = Math.Max(_furthest, Step);
        var canJump = !IsBusy && !IsFinished;

        for (var i = 0; i < Steps.Count; i++)
        {
            var item = Steps[i];
            item.IsCurrent = i == Step;
            // The current step is marked current, never done.
            item.IsDone = i <= _furthest && CanAdvance(i) && i != Step;
            // Uses the same rule as GoToStep, so a chevron shown as reachable always accepts the
            // click.
            item.IsReachable = canJump && i != Step && Enumerable.Range(0, i).All(CanAdvance);
            item.Summary = RailSummary(i);
        }
    }

    string? RailSummary(int i) => i switch
    {
        NameStep => CleanName(Name) is { Length: > 0 } n ? n : null,
        EmailStep => Email.Trim() is { Length: > 0 } e ? e.ToLowerInvariant() : null,
        JobStep => JobTitle.Trim() is { Length: > 0 } j ? j : _furthest > i ? Loc.T("wizard-staff.rail.not_set") : null,
        BrandStep => SelectedBrand?.Name,
        LocationStep => SelectedLocation?.Name,
        ScheduleStep => _furthest >= i ? ScheduleSummary : null,
        _ => null,
    };

    void OnSelfChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(Step):
                // Tells the settle guard a step has just been entered. FinishAsync uses it to
                // ignore the Enter that caused the arrival.
                _settle.StepChanged();
                // An error from a failed create belongs to the last page and is dropped when
                // leaving it.
                if (Step != ScheduleStep) CreateError = null;
                OnPropertyChanged(nameof(IsNameStep));
                OnPropertyChanged(nameof(IsEmailStep));
                OnPropertyChanged(nameof(IsJobStep));
                OnPropertyChanged(nameof(IsBrandStep));
                OnPropertyChanged(nameof(IsLocationStep));
                OnPropertyChanged(nameof(IsScheduleStep));
                OnPropertyChanged(nameof(StepEyebrow));
                OnPropertyChanged(nameof(StepTitle));
                OnPropertyChanged(nameof(StepBody));
                OnPropertyChanged(nameof(ContinueText));
                OnPropertyChanged(nameof(ShowContinueArrow));
                OnPropertyChanged(nameof(ShowCreateIcon));
                OnPropertyChanged(nameof(CanGoBackStep));
                OnPropertyChanged(nameof(EnterHint));
                RefreshSteps();
                break;
            case nameof(IsBusy):
                OnPropertyChanged(nameof(ContinueText));
                OnPropertyChanged(nameof(ShowContinueArrow));
                OnPropertyChanged(nameof(ShowCreateIcon));
                OnPropertyChanged(nameof(CanGoBackStep));
                RefreshSteps();
                break;
            case nameof(IsFinished):
                OnPropertyChanged(nameof(ShowWizard));
                OnPropertyChanged(nameof(ShowDone));
                OnPropertyChanged(nameof(ShowSkeleton));
                RefreshTitle();
                RefreshSteps();
                break;
            case nameof(IsLoading):
                OnPropertyChanged(nameof(ShowSkeleton));
                OnPropertyChanged(nameof(ShowWizard));
                OnPropertyChanged(nameof(ShowNoBrands));
                break;
        }
    }

    partial void OnNameChanged(string value)
    {
        OnPropertyChanged(nameof(NameHint));
        Changed();
    }

    partial void OnEmailChanged(string value)
    {
        EmailConflict = false;
        OnPropertyChanged(nameof(EmailError));
        OnPropertyChanged(nameof(EmailWarning));
        Changed();
    }

    partial void OnEmailConflictChanged(bool value)
    {
        OnPropertyChanged(nameof(EmailError));
        Changed();
    }

    partial void OnJobTitleChanged(string value)
    {
        OnPropertyChanged(nameof(JobTitleHint));
        Changed();
    }

    /// <summary>Two letters on a name is the first rule.</summary>
    public string? NameHint => CleanName(Name).Length == 1 ? Loc.T("wizard-staff.name.too_short") : null;

    /// <summary>
    /// Trims and folds every run of whitespace to one space, so "  Ann   Lee " becomes "Ann Lee" (7
    /// characters). Length checks and first-name splits all work on this form.
    /// </summary>
    static string CleanName(string? s) => Regex.Replace((s ?? "").Trim(), @"\s+", " ");

    /// <summary>Beside the email means beside the offending thing. One field on the
    /// page means one notice for it.</summary>
    public string? EmailError => EmailConflict ? Loc.T("wizard-staff.email.conflict")
        : Email.Trim().Length > 0 && !IsValidEmail(Email) && Email.Contains('@') && Email.Trim().Length > 5
            ? Loc.T("wizard-staff.email.invalid") : null;

    /// <summary>
    /// A warning, never a block — the creator may legitimately be adding an address on a
    /// domain that is not configured yet. Nothing while the address is not a valid one,
    /// because the invalid state already says what is wrong.
    /// </summary>
    public string? EmailWarning
    {
        get
        {
            if (!IsValidEmail(Email) || EmailConflict) return null;
            // The pattern allows exactly one '@', so the last part is the whole domain.
            var domain = Email.Trim().ToLowerInvariant().Split('@')[^1];

            // A personal address for a new member of staff: said, not blocked.
            if (PersonalDomains.Contains(domain))
                return Loc.T("wizard-staff.email.personal", domain);

            // The group prefers addresses on its own domains. Said, never blocked.
            if (_allowedDomains is { Count: > 0 } allowed && !allowed.Contains(domain))
                return Loc.T("wizard-staff.email.domain_not_allowed", domain,
                    string.Join(", ", allowed.OrderBy(d => d)));

            return null;
        }
    }

    static bool IsValidEmail(string? s) => EmailPattern.IsMatch((s ?? "").Trim());

    /// <summary>The group's domains, fetched once per visit. Empty until it arrives —
    /// no claim is made about a domain until there is one to be made.</summary>
    HashSet<string>? _allowedDomains;

    public ObservableCollection<JobTitleSuggestion> JobSuggestions { get; }

    /// <summary>The limit is said once it is passed, not from the first keystroke.</summary>
    public string? JobTitleHint => JobTitle.Trim().Length > MaxJobTitle
        ? Loc.T("wizard-staff.job.too_long", MaxJobTitle) : null;

    // ---- brand & location ---------------------------------------------------------

    public bool HasBrands => Brands.Count > 0;

    /// <summary>Named, with a way onward — brand is required, so an empty answer here
    /// would otherwise leave the page with nothing to pick.</summary>
    public bool ShowNoBrands => !IsLoading && BrandsError == null && Brands.Count == 0;

    /// <summary>While locations load, the list holds at most its "none" entry and says
    /// it is loading; once <see cref="LoadLocationsAsync"/> returns, the real list shows.</summary>
    public bool ShowLocationSkeleton => LocationsLoading && Locations.Count <= 1;

    public bool ShowLocationList => !ShowLocationSkeleton;

    /// <summary>
    /// Only the "none" entry is present, and the load neither failed nor is still running.
    /// </summary>
    public bool ShowNoLocations => !LocationsLoading && LocationsError == null && Locations.Count == 1;

    void RaiseLocationState()
    {
        OnPropertyChanged(nameof(ShowLocationSkeleton));
        OnPropertyChanged(nameof(ShowLocationList));
        OnPropertyChanged(nameof(ShowNoLocations));
    }

    partial void OnSelectedBrandChanged(BrandOption? oldValue, BrandOption? newValue)
    {
        // Compared by id, not by reference. ApplyBrands builds new BrandOption objects on every
        // load, so a reload that keeps the same brand leaves the chosen location and its list
        // alone.
        if (oldValue?.Brand.Id != newValue?.Brand.Id)
        {
            SelectedLocation = null;
            Locations.Clear();
            // Design mode has no service. DesignLocations fills the list there instead.
            if (newValue != null && !PageViewModel.DesignMode)
                _ = LoadLocationsAsync(newValue.Brand.Id);
        }
        Changed();
    }

    partial void OnSelectedLocationChanged(LocationOption? value) => Changed();

    partial void OnLocationsLoadingChanged(bool value) => RaiseLocationState();

    partial void OnLocationsErrorChanged(string? value) => RaiseLocationState();

    /// <summary>
    /// With no brand chosen there is nothing to retry.
    /// </summary>
    [RelayCommand] Task RetryLocations() =>
        SelectedBrand is { } b ? LoadLocationsAsync(b.Brand.Id) : Task.CompletedTask;

    // ---- schedule -----------------------------------------------------------------

    public ObservableCollection<StaffScheduleDay> Days { get; }

    public string ScheduleSummary
    {
        get
        {
            var am = Days.Count(d => d.Am);
            var pm = Days.Count(d => d.Pm);
            var total = Days.Count;
            // Order matters: "none" is tested first, so all-empty never reads as a partial list.
            if (am == 0 && pm == 0) return Loc.T("wizard-staff.schedule.none");
            if (am == total && pm == total) return Loc.T("wizard-staff.schedule.all");
            if (am == total && pm == 0) return Loc.T("wizard-staff.schedule.mornings");
            if (am == 0 && pm == total) return Loc.T("wizard-staff.schedule.afternoons");
            return string.Join(" · ", Days.Where(d => d.Am || d.Pm)
                .Select(d => Loc.T(d.Am && d.Pm ? "wizard-staff.schedule.part_both"
                    : d.Am ? "wizard-staff.schedule.part_am" : "wizard-staff.schedule.part_pm", d.ShortLabel)));
        }
    }

    public string SessionCount => Loc.T("wizard-staff.schedule.count",
        Days.Count(d => d.Am) + Days.Count(d => d.Pm), Days.Count * 2);

    void OnScheduleChanged()
    {
        // Fill and DesignSchedule set up to ten flags at once (five days, two sessions). This flag
        // turns those ten callbacks into the single call made afterwards.
        if (_bulkSchedule) return;
        OnPropertyChanged(nameof(ScheduleSummary));
        OnPropertyChanged(nameof(SessionCount));
        RefreshSteps();
    }

    void Fill(bool am, bool pm)
    {
        _bulkSchedule = true;
        foreach (var d in Days) { d.Am = am; d.Pm = pm; }
        _bulkSchedule = false;
        OnScheduleChanged();
    }

    [RelayCommand] void FillAll() => Fill(true, true);

    [RelayCommand] void FillMornings() => Fill(true, false);

    [RelayCommand] void FillAfternoons() => Fill(false, true);

    [RelayCommand] void ClearSchedule() => Fill(false, false);

    /// <summary>
    /// Shaped as day key to {"am": bool, "pm": bool}, one entry per day, including days with
    /// nothing chosen.
    /// </summary>
    Dictionary<string, Dictionary<string, bool>> BuildSchedule() =>
        Days.ToDictionary(d => d.Key, d => new Dictionary<string, bool> { ["am"] = d.Am, ["pm"] = d.Pm });

    // ---- the live summary pane ----------------------------------------------------

    public string PreviewName
    {
        get
        {
            var n = CleanName(Name);
            return string.IsNullOrEmpty(n) ? Loc.T("wizard-staff.preview.name_placeholder") : n;
        }
    }

    public bool PreviewNameIsPlaceholder => CleanName(Name).Length == 0;

    public string? PreviewJob
    {
        get
        {
            var t = JobTitle.Trim();
            return t.Length > 0 ? t : null;
        }
    }

    public string PreviewBrand => SelectedBrand?.Name ?? Loc.T("wizard-staff.preview.brand_placeholder");

    public IBrush? PreviewSwatch => SelectedBrand?.Swatch;

    /// <summary>
    /// The "none" choice shows no location in the preview.
    /// </summary>
    public string? PreviewLocation => SelectedLocation is { IsNone: false } l ? l.Name : null;

    void RefreshPreview()
    {
        OnPropertyChanged(nameof(PreviewName));
        OnPropertyChanged(nameof(PreviewNameIsPlaceholder));
        OnPropertyChanged(nameof(PreviewJob));
        OnPropertyChanged(nameof(PreviewBrand));
        OnPropertyChanged(nameof(PreviewSwatch));
        OnPropertyChanged(nameof(PreviewLocation));
    }

    // ---- finish -------------------------------------------------------------------

    /// <summary>Last page. Once the member is created, a further press creates nothing
    /// more.</summary>
    protected override async Task<bool> FinishAsync()
    {
        // A second Create press after success lands here and sends nothing.
        if (Created is not null) return true;

        // The same Enter that just brought the wizard to this page.
        if (_settle.JustArrived) return false;

        CreateError = null;

        if (!Auth.IsAdmin)
        {
            CreateError = Loc.T("wizard-staff.blocked.body");
            return false;
        }
        // With no brand chosen, the wizard returns to the brand page instead of sending.
        if (SelectedBrand is not { } brandOption) { Step = BrandStep; return false; }

        var name = CleanName(Name);
        // Lower-cased here, as the rail shows it, so what is sent matches what was displayed.
        var email = Email.Trim().ToLowerInvariant();
        var job = JobTitle.Trim();
        var brand = brandOption.Brand;
        // The "none" option has no Location, so location_id goes as null.
        var location = SelectedLocation?.Location;
        var schedule = BuildSchedule();

        // The keys are snake_case because the service expects that.
        var result = await People.CallAsync<StaffCreatedResponse>("staff.create",
            new
            {
                name,
                email,
                brand_id = brand.Id,
                location_id = location?.Id,
                schedule,
                job_title = job.Length > 0 ? job : null,
            });

        switch (result)
        {
            // Counts as created only with a non-empty user id and a non-empty badge code. Any
            // other Ok falls to the next case.
            case ApiResult<StaffCreatedResponse>.Ok { Value: { UserId: { Length: > 0 } uid, BadgeCode: { } badge } v } when badge.Length > 0:
                // When the service leaves out the verify link, one is built from the badge code.
                var verify = !string.IsNullOrWhiteSpace(v.VerifyUrl) ? v.VerifyUrl!
                    : "https://badges.example/staff/" + badge + "/verify";
                Created = new StaffCreated(uid, badge, verify, name, email,
                    job.Length > 0 ? job : null, brand, location, schedule);
                // Built right after Created so the done screen has the QR when it first draws.
                BadgeQr = StaffBadge.ToBitmap(StaffBadge.QrPng(verify, 8));
                Events.Raise(AppEvents.PeopleChanged);
                Toast.Show(Loc.T("wizard-staff.toast.created", name), ToastKind.Success);
                return true;

            // The service answered, but without an account or a badge to show.
            case ApiResult<StaffCreatedResponse>.Ok:
                // The call succeeded, so the people list is told to refresh even though no badge
                // can be shown.
                Events.Raise(AppEvents.PeopleChanged);
                CreateError = Loc.T("wizard-staff.error.no_badge");
                return false;

            // 409: the email is already registered. Back to the email page to say so.
            case ApiResult<StaffCreatedResponse>.Error { Status: 409 }:
                // Set before the step moves. CanAdvance(EmailStep) then fails until the address is
                // edited, because OnEmailChanged is the only place that clears it.
                EmailConflict = true;
                Step = EmailStep;
                Toast.Show(Loc.T("wizard-staff.email.conflict"), ToastKind.Warning);
                return false;

            case ApiResult<StaffCreatedResponse>.Error e:
                CreateError = string.IsNullOrWhiteSpace(e.Message) ? Loc.T("wizard-staff.error.generic") : e.Message;
                return false;

            // Any result that is neither Ok nor Error stays on the page with no message.
            default:
                return false;
        }
    }

    [RelayCommand]
    async Task Enter()
    {
        // Enter does nothing while the print view is open or a call is running, so it can't create
        // twice or act behind the overlay.
        if (IsBlocked || IsFinished || IsPrintViewOpen || IsBusy || !ShowWizard) return;
        await ContinueCommand.ExecuteAsync(null);
    }

    [RelayCommand] void Escape()
    {
        if (IsPrintViewOpen) IsPrintViewOpen = false;
    }

    // ---- done screen --------------------------------------------------------------

    partial void OnCreatedChanged(StaffCreated? value)
    {
        OnPropertyChanged(nameof(ShowDone));
        OnPropertyChanged(nameof(DoneHeading));
        OnPropertyChanged(nameof(DoneBody));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(DoneJobTitle));
        OnPropertyChanged(nameof(DoneLocation));
        OnPropertyChanged(nameof(BadgeCodeText));
        OnPropertyChanged(nameof(TabletNote));
        RefreshTitle();
    }

    public string DoneHeading => Created is { } c ? Loc.T("wizard-staff.done.heading", c.Name) : "";

    public string DoneBody => Created is { } c ? Loc.T("wizard-staff.done.body", c.Brand.Name, c.Email) : "";

    public string? DoneJobTitle => Created?.JobTitle;

    public string? DoneLocation => Created?.Location?.DisplayName;

    public string BadgeCodeText => Created is { } c ? Loc.T("wizard-staff.badge.code", c.ShortCode) : "";

    /// <summary>One sentence about the next step, addressed by the member's first name.</summary>
    public string TabletNote => Created is { } c
        ? Loc.T("wizard-staff.done.tablet_body", c.Name.Split(' ')[0])
        : "";

    public IReadOnlyList<SummaryRow> Summary
    {
        get
        {
            if (Created is not { } c) return [];
            return
            [
                new SummaryRow(Loc.T("wizard-staff.summary.name"), c.Name, false),
                new SummaryRow(Loc.T("wizard-staff.summary.email"), c.Email, false),
                new SummaryRow(Loc.T("wizard-staff.summary.job"),
                    c.JobTitle ?? Loc.T("wizard-staff.rail.not_set"), c.JobTitle is null),
                new SummaryRow(Loc.T("wizard-staff.summary.brand"), c.Brand.Name, false),
                new SummaryRow(Loc.T("wizard-staff.summary.location"),
                    c.Location?.DisplayName ?? Loc.T("wizard-staff.location.none"), c.Location is null),
                new SummaryRow(Loc.T("wizard-staff.summary.timetable"), ScheduleSummary, Days.All(d => !d.Am && !d.Pm)),
                new SummaryRow(Loc.T("wizard-staff.summary.signin"), Loc.T("wizard-staff.summary.signin_value"), false),
            ];
        }
    }

    [RelayCommand] void OpenProfile()
    {
        if (Created is { } c) Nav.Open("person-detail", c.ToPerson());
    }

    /// <summary>Back to the people list.</summary>
    [RelayCommand] void Done() => _exit.Leave("people", null);

    /// <summary>
    /// Brand and location are left out: brand is often preset or picked for you, so it alone is not
    /// counted as work to lose.
    /// </summary>
    bool HasUnsavedInput => IsAllowed && !IsFinished &&
        (Name.Trim().Length > 0 || Email.Trim().Length > 0 || JobTitle.Trim().Length > 0
         || Days.Any(d => d.Am || d.Pm));

    public override Task<bool> CanLeaveAsync() => _exit.CanLeaveAsync(
        IsBusy, "wizard-staff.leave_busy", HasUnsavedInput ? ConfirmDiscardAsync : null);

    Task<bool> ConfirmDiscardAsync() => Dialogs.ConfirmAsync(
        Loc.T("wizard-staff.discard.title"), Loc.T("wizard-staff.discard.body"),
        Loc.T("wizard-staff.discard.confirm"), Loc.T("wizard-staff.discard.keep"), true);

    /// <summary>Start another without choosing the brand again.</summary>
    [RelayCommand] void AddAnother()
    {
        // Brand and location are left as they were. Everything typed and the schedule are cleared.
        IsPrintViewOpen = false;
        Created = null; BadgeQr = null; CreateError = null;
        // Clearing Email only raises OnEmailChanged when it was not already empty, so the conflict
        // flag is cleared here as well.
        Name = ""; Email = ""; EmailConflict = false; JobTitle = "";
        Fill(false, false);
        // Reset before Step changes, because RefreshSteps only ever raises _furthest. Without the
        // reset the rail would keep the previous member's progress.
        _furthest = 0;
        Step = NameStep;
        IsFinished = false;
        RefreshSteps();
    }

    // ---- QR / badge ---------------------------------------------------------------

    [RelayCommand]
    async Task CopyLink()
    {
        if (Created is not { } c) return;
        if (await StaffBadge.CopyAsync(c.VerifyUrl))
            Toast.Show(Loc.T("wizard-staff.badge.copied"), ToastKind.Success);
        else
            Toast.Show(Loc.T("wizard-staff.badge.copy_failed"), ToastKind.Error);
    }

    [RelayCommand]
    async Task SaveQrPng()
    {
        if (Created is not { } c) return;

        // A failure here is a toast, not an unhandled exception through the command.
        try
        {
            // Saved at a larger scale than the on-screen QR. A null result becomes the save-failed
            // toast.
            var png = StaffBadge.QrPng(c.VerifyUrl, 20);
            if (png is null) { Toast.Show(Loc.T("wizard-staff.badge.save_failed"), ToastKind.Error); return; }

            var path = await Files.SaveAsync(StaffBadge.FileName(c, "png"), png,
                Loc.T("wizard-staff.badge.png_type"), "*.png");
            if (path != null) Toast.Show(Loc.T("wizard-staff.badge.saved_png"), ToastKind.Success);
        }
        catch (Exception ex)
        {
            Log.Error("wizard-staff: saving the badge QR failed", ex);
            Toast.Show(Loc.T("wizard-staff.badge.save_failed"), ToastKind.Error);
        }
    }

    [RelayCommand]
    void OpenVerifyPage()
    {
        if (Created is { } c && !Browser.TryOpen(c.VerifyUrl))
            Toast.Show(Loc.T("wizard-staff.badge.no_browser"), ToastKind.Warning);
    }

    /// <summary>The badge card, drawn by the View from the card's own visual tree.</summary>
    public Func<byte[]?>? RenderBadgeCard { get; set; }

    [RelayCommand]
    void OpenPrintView()
    {
        if (Created != null) IsPrintViewOpen = true;
    }

    [RelayCommand]
    void ClosePrintView() => IsPrintViewOpen = false;

    [RelayCommand]
    void PrintBadge()
    {
        if (Created is not { } c) return;

        // The print page gets its own QR at a different scale than screen or file.
        var png = StaffBadge.QrPng(c.VerifyUrl, 16);
        if (png is null) { Toast.Show(Loc.T("wizard-staff.badge.save_failed"), ToastKind.Error); return; }

        if (StaffBadge.OpenPrintPage(c, png, out _))
            Toast.Show(Loc.T("wizard-staff.print.opened"), ToastKind.Info);
        else
            Toast.Show(Loc.T("wizard-staff.print.no_browser"), ToastKind.Warning);
    }

    [RelayCommand]
    async Task SaveBadgeCard()
    {
        if (Created is not { } c) return;

        // Same guard as the QR above: a failed render or write says so and is logged,
        // rather than escaping the command.
        try
        {
            // The View sets this. While it is unset, or when it returns nothing, the save reports
            // failure.
            var png = RenderBadgeCard?.Invoke();
            if (png is not { Length: > 0 }) { Toast.Show(Loc.T("wizard-staff.badge.save_failed"), ToastKind.Error); return; }

            // The card's suggested file name is the QR's with its prefix swapped, so the two saves
            // don't offer the same name.
            var path = await Files.SaveAsync(StaffBadge.FileName(c, "png").Replace("eltador-badge-", "eltador-badge-card-", StringComparison.Ordinal),
                png, Loc.T("wizard-staff.badge.png_type"), "*.png");
            if (path != null) Toast.Show(Loc.T("wizard-staff.badge.saved_card"), ToastKind.Success);
        }
        catch (Exception ex)
        {
            Log.Error("wizard-staff: saving the badge card failed", ex);
            Toast.Show(Loc.T("wizard-staff.badge.save_failed"), ToastKind.Error);
        }
    }

    // ---- loading ------------------------------------------------------------------

    /// <summary>Requests that may still be in flight when a newer one is asked for — a
    /// brand changed while its locations were loading, or the page loaded twice. Only
    /// the latest call is allowed to commit.</summary>
    int _locationsRequest;

    /// <summary>Only administrators create staff; anyone else sees the denial and
    /// nothing is loaded. Brands, domains and session labels load side by side.</summary>
    protected override async Task LoadAsync()
    {
        if (!Auth.IsAdmin) return;
        StaleNote = null;

        // The three loads run together. Only the brand load can set the page error; the domain and
        // session-label loads fail silently.
        await Task.WhenAll(LoadBrandsAsync(), LoadDomainsAsync(), LoadSessionLabelsAsync());
        // Empty only when brands loaded without error and none came back, so a failure is not
        // shown as an empty state.
        IsEmpty = ErrorMessage == null && Brands.Count == 0;
        OnPropertyChanged(nameof(ShowNoBrands));
    }

    const string BrandsCacheKey = "wizard-staff.brands";

    /// <summary>
    /// Live first; a live answer is cached and shown as it is. When the service cannot be
    /// reached, the last cached copy is shown with its age; with no copy either, the
    /// error is said.
    /// </summary>
    async Task LoadBrandsAsync()
    {
        BrandsError = null;

        // Skeletoned by ShowSkeleton while this runs — no separate brand placeholder.
        var result = await People.CallAsync<BrandsListResponse>("brands.list");
        if (result is ApiResult<BrandsListResponse>.Ok ok)
        {
            // Even an empty live answer is cached. The cache is only read back when it holds at
            // least one brand.
            var fresh = ok.Value?.Brands ?? [];
            Cache.Save(BrandsCacheKey, fresh);
            ApplyBrands(fresh);
            return;
        }

        // Used only when the live call failed and a non-empty copy exists.
        if (Cache.TryLoad<List<HubBrand>>(BrandsCacheKey) is { Count: > 0 } cached)
        {
            ApplyBrands(cached);
            StaleNote = Cache.SavedAt(BrandsCacheKey) is { } at
                ? Loc.T("wizard-staff.stale", Formats.DateAndTime(at))
                : Loc.T("wizard-staff.stale_unknown");
            return;
        }

        // Reached only when there is neither a live answer nor a cached copy. This is the one path
        // that sets the page error.
        BrandsError = result.ErrorMessage ?? Loc.T("common.load_failed");
        ErrorMessage = BrandsError;
    }

    void ApplyBrands(List<HubBrand> list)
    {
        // The current choice wins over the preset id. The preset applies only while nothing is
        // chosen yet.
        var keepId = SelectedBrand?.Brand.Id ?? _presetBrandId;
        // Marks the signed-in user's own brand in the list.
        var assigned = Auth.Brand?.Id ?? Auth.Profile?.BrandId;

        Brands.Clear();
        // Brands without an id are skipped, since selection and location loading both key on it.
        foreach (var b in list.Where(b => !string.IsNullOrWhiteSpace(b.Id))
                              .OrderBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase)
                              .Select(b => new BrandOption(b, b.Id == assigned)))
            Brands.Add(b);

        // The current or preset brand is kept; a single brand is picked for you.
        SelectedBrand = Brands.FirstOrDefault(b => b.Brand.Id == keepId)
                        ?? (Brands.Count == 1 ? Brands[0] : null);
        OnPropertyChanged(nameof(HasBrands));
        OnPropertyChanged(nameof(ShowNoBrands));
        OnPropertyChanged(nameof(ShowSkeleton));
        OnPropertyChanged(nameof(ShowWizard));
    }

    async Task LoadLocationsAsync(string brandId)
    {
        // Each call takes a new number. An answer is dropped when a later call has started since.
        // Say brand A then brand B is picked: A's call is 1 and B's is 2, so A's late reply never
        // fills B's list.
        var request = ++_locationsRequest;
        LocationsLoading = true;
        LocationsError = null;

        // Scoped to the brand; inactive rooms are listed last.
        var result = await People.CallAsync<LocationsListResponse>(
            "locations.list", new { brandId });

        // Committed only if this is still the latest request and the brand is still the
        // one in focus.
        if (request != _locationsRequest || SelectedBrand is not { } b || b.Brand.Id != brandId)
            return;

        // Captured before Clear, because the selection is matched again by id against the rebuilt
        // options.
        var keepId = SelectedLocation?.Location?.Id;
        var wasNone = SelectedLocation?.IsNone ?? false;

        Locations.Clear();
        // "Not sure — we'll sort it out" is an allowed answer and must be reachable.
        var brandName = b.Name;
        // The "none" entry always sits first. So a count of 1 means no real rooms
        // (ShowNoLocations), and a count of at most 1 means nothing has arrived yet
        // (ShowLocationSkeleton).
        Locations.Add(new LocationOption(null, brandName));

        if (result is ApiResult<LocationsListResponse>.Ok ok)
        {
            // Wrong brand is refused; an unassigned room belongs to every brand.
            foreach (var l in (ok.Value?.Locations ?? [])
                         .Where(l => l.BrandId == null || l.BrandId == brandId)
                         .OrderBy(l => l.Active == false)
                         .ThenBy(l => l.DisplayName, StringComparer.CurrentCultureIgnoreCase))
                Locations.Add(new LocationOption(l, brandName));
        }
        else
        {
            LocationsError = result.ErrorMessage ?? Loc.T("common.load_failed");
        }

        // The "none" entry is a fresh object after every reload, so it is picked again by
        // position. The keepId != null test stops a null id from matching that entry's null
        // Location, so a page with nothing chosen stays unchosen. A kept room that is no longer
        // listed leaves the selection empty, and the location step has to be answered again.
        SelectedLocation = wasNone ? Locations[0]
            : Locations.FirstOrDefault(o => o.Location?.Id == keepId && keepId != null);

        LocationsLoading = false;
        RaiseLocationState();
    }

    /// <summary>
    /// The group's allowed staff domains, used only for the email warning. A failed
    /// fetch is silent.
    /// </summary>
    async Task LoadDomainsAsync()
    {
        // LoadAsync has already returned for anyone who is not an administrator.
        if (!Auth.HasAny("admin", "support")) return;

        var result = await Api.InvokeAsync<StaffDomainsResponse>(
            "admin-config", new { key = "allowed_staff_domains", action = "list" });

        // An empty or failed answer leaves _allowedDomains null, and EmailWarning then makes no
        // domain claim.
        if (result is ApiResult<StaffDomainsResponse>.Ok { Value: { Items: { Count: > 0 } items } })
        {
            // Trimmed, lower-cased and emptied of blanks, so entries compare like the lower-cased
            // domain taken from the address.
            _allowedDomains = new HashSet<string>(
                items.Select(i => i.Domain?.Trim().ToLowerInvariant()).Where(d => !string.IsNullOrEmpty(d))!,
                StringComparer.OrdinalIgnoreCase);
            OnPropertyChanged(nameof(EmailWarning));
        }
    }

    /// <summary>
    /// The schedule editor's session times, from this group's own settings. Missing or
    /// unreadable keeps the defaults, silently.
    /// </summary>
    async Task LoadSessionLabelsAsync()
    {
        var result = await Api.GetAsync<List<StaffSettingRow>>(
            "system_settings?select=key,value&key=eq.attendance_windows");

        if (result is not ApiResult<List<StaffSettingRow>>.Ok { Value: { } rows }
            || rows.FirstOrDefault()?.Value is not { } value)
            return;

        // A malformed JSON string raises JsonException, which is caught so the defaults stay.
        try
        {
            // The setting may arrive as an object or as a string that holds JSON. A null string
            // parses as "{}", which matches no keys and keeps the defaults.
            var w = value.ValueKind == JsonValueKind.String
                ? JsonDocument.Parse(value.GetString() ?? "{}").RootElement
                : value;
            if (w.ValueKind != JsonValueKind.Object) return;

            // The arrival/departure keys first, then the older single key per session.
            AmTimes = Range("morning_arrival", "morning_departure", "morning", w) ?? AmTimes;
            PmTimes = Range("afternoon_arrival", "afternoon_departure", "afternoon", w) ?? PmTimes;
        }
        catch (JsonException) { }
    }

    // A session's "start–end", from the arrival and departure entries or else the legacy one.
    static string? Range(string arrival, string departure, string legacy, JsonElement w)
    {
        var start = Text(arrival, "start", w);
        var end = Text(departure, "end", w);
        // Both must be strings. A morning_arrival start of "08:30" and a morning_departure end of
        // "12:00" give "08:30–12:00".
        if (start != null && end != null) return start + "–" + end;

        var s = Text(legacy, "start", w);
        var e = Text(legacy, "end", w);
        // The legacy key is tried only when the arrival/departure pair is incomplete, and it too
        // needs both ends.
        return s != null && e != null ? s + "–" + e : null;
    }

    static string? Text(string key, string field, JsonElement w) =>
        w.TryGetProperty(key, out var range) && range.ValueKind == JsonValueKind.Object
        && range.TryGetProperty(field, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    // ---- design mode --------------------------------------------------------------

    public override void ApplyDesignData() =>
        StaffWizardDesignData.Apply(this);

    internal void DesignSet(IEnumerable<HubBrand> brands, IEnumerable<HubLocation> locations, string[] allowedDomains)
    {
        ApplyBrands(brands.ToList());
        _allowedDomains = new HashSet<string>(allowedDomains, StringComparer.OrdinalIgnoreCase);
        DesignLocations(locations);
    }

    internal void DesignLocations(IEnumerable<HubLocation> locations)
    {
        Locations.Clear();
        Locations.Add(new LocationOption(null, SelectedBrand?.Name ?? ""));
        foreach (var l in locations) Locations.Add(new LocationOption(l, SelectedBrand?.Name ?? ""));
        RaiseLocationState();
    }

    internal void DesignGo(int step)
    {
        // Raised first so the rail shows the design step's predecessors as done.
        _furthest = Math.Max(_furthest, step);
        Step = step;
        RefreshSteps();
    }

    internal void DesignSchedule(bool[] am, bool[] pm)
    {
        _bulkSchedule = true;
        // Both arrays must have at least as many entries as Days.
        for (var i = 0; i < Days.Count; i++) { Days[i].Am = am[i]; Days[i].Pm = pm[i]; }
        _bulkSchedule = false;
        OnScheduleChanged();
    }

    internal void DesignFinish(string userId, string badgeCode)
    {
        // Design data must choose a brand before finishing.
        var brand = SelectedBrand!.Brand;
        var verify = "https://badges.example/staff/" + badgeCode + "/verify";
        Created = new StaffCreated(userId, badgeCode, verify, CleanName(Name),
            Email.Trim().ToLowerInvariant(), JobTitle.Trim() is { Length: > 0 } j ? j : null, brand,
            SelectedLocation?.Location, BuildSchedule());
        BadgeQr = StaffBadge.ToBitmap(StaffBadge.QrPng(verify, 8));
        IsFinished = true;
    }
}
