using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;
using Material.Icons;

namespace ZalvoVo.Desktop.Features.Wizards.Child;

/// <summary>
/// /add-child — six steps in one card: who, where, guardians, who the child is,
/// when, then created. Wire truth lives in ChildWizardApi.
/// </summary>
[NavFeature("add-child", TitleKey = "wizard-child.title", Icon = "AccountPlusOutline",
    Section = NavSection.Children, Hidden = true, Capability = "canManageChildren")]
public sealed partial class AddChildViewModel : StepperPageViewModel
{
    // The design-review harness needs this page's finished state without the network — the seeding
    // brands/guardians and the create round-trip are API-only, which would leave a canned page
    // showing "No brands" and an error. This uses the PUBLIC seams each step already exposes —
    // never touches ChildWizardApi, never changes layout.
    public override void ApplyDesignData()
    {
        var shot = Environment.GetEnvironmentVariable("WIZARD_CHILD_DESIGN") ?? "name";
        if (shot == "blocked")
        {
            BlockedMessage = Loc.T("wizard-child.blocked.permission");
            OnPropertyChanged(nameof(BlockedMessage));
            OnPropertyChanged(nameof(IsBlocked));
            RefreshTitle();
            return;
        }
        // Clears a real blocked message so a design session without the permission still shows the
        // wizard.
        BlockedMessage = null;
        OnPropertyChanged(nameof(IsBlocked));

        Name.FirstName = "Isla";
        Name.MiddleName = "Grace";
        Name.LastName = "Bennett";
        if (shot == "initials")
        {
            Name.NameMode = ChildNameRules.Initials;
            Name.FirstInitials = "Is";
            Name.LastInitials = "Be";
        }
        if (shot == "double")
        {
            Name.NameMode = ChildNameRules.DoubleBarrel;
            Name.DoubleName = "Okafor";
        }
        // A blank name card is the honest default state — no seeded text. The launch-gate captures
        // opt in with WIZARD_CHILD_DESIGN_BLANK=1 so the populated card stays a deliberate shot.
        if (shot == "name" && Environment.GetEnvironmentVariable("WIZARD_CHILD_DESIGN_BLANK") == "1")
            Name.Reset();
        // Brand is null for a non-admin, so the brand list and its selection are skipped and
        // BrandName comes from Auth.
        Brand?.Fill(
        [
            new HubBrand { Id = "b1", Name = "Eltador Education Group", BackgroundColour = "#212625" },
            new HubBrand { Id = "b2", Name = "Little Acorns Nursery", BackgroundColour = "#3F8686" },
            new HubBrand { Id = "b3", Name = "Riverside Early Years", BackgroundColour = "#C9A227" },
            new HubBrand { Id = "b4", Name = "Eltador Demo" }
        ]);
        if (Brand is not null)
            Brand.Selected = Brand.Options.First(o => o.Id == "b1");
        Location.Fill(
        [
            new HubLocation { Id = "l1", BrandId = "b1", Name = "Willow Room", StreetNumber = "12", StreetName = "Station Road", Active = true },
            new HubLocation { Id = "l2", BrandId = "b1", Name = "Oak Room", StreetNumber = "12", StreetName = "Station Road", Active = true },
            new HubLocation { Id = "l3", BrandId = "b1", StreetNumber = "4", StreetName = "Mill Lane", Active = true },
            new HubLocation { Id = "l4", BrandId = "b1", Name = "Maple Room", StreetNumber = "4", StreetName = "Mill Lane", Active = false }
        ], "b1");
        // The location shot leaves the picker with no room chosen.
        if (shot != "location")
            Location.Selected = Location.Options.First(o => o.Id == "l1");
        Guardians?.Fill(
        [
            (Person("g1", "Hannah Bennett", "hannah.bennett@example.org", "parent"), false),
            (Person("g2", "Tom Bennett", "tom.b@example.org", "parent"), false),
            (Person("g3", "Dr Priya Nair", "p.nair@example.nhs.uk", "external"), true),
            (Person("g4", "Chloe Adeyemi", "chloe.adeyemi@example.org", "parent"), false),
            (Person("g5", "Marcus Webb", "marcus.webb@example.org", "parent"), false),
            (Person("g6", "Sofia Russo", "sofia.russo@example.org", "external"), true),
            (Person("g7", "Daniel Hughes", "dan.hughes@example.org", "parent"), false)
        ]);
        if (Guardians is not null)
        {
            foreach (var g in Guardians.Results.Where(g => g.UserId is "g1" or "g3"))
                g.IsPicked = true;
            // The picker opens full, so its card scrolls. Prefilling the search box makes the
            // narrowed picker the opening state (it is a real picker state in any case).
            if (shot == "guardians" &&
                Environment.GetEnvironmentVariable("WIZARD_CHILD_DESIGN_QUERY") is { } q)
                Guardians.Query = q;
        }

        if (shot != "about-empty")
        {
            About.Allergies = "Peanuts — carries an EpiPen in her bag";
            About.Medication = "Blue inhaler as needed, kept in the Willow Room first-aid box";
            About.Likes = "Dinosaurs, painting, being outside, having a job to do";
            About.DislikesTriggers = "Sudden loud noises; being rushed at home time";
            // Picks by index, so Days needs at least 15 entries and Months at least 4.
            About.BirthDay = About.Days[14];
            About.BirthMonth = About.Months[3];
            About.EmergencyContactName = "Hannah Bennett";
            About.EmergencyContactPhone = "07700 900123";
        }

        Timetable.AmLabel = "08:30–11:30";
        Timetable.PmLabel = "12:45–15:45";
        foreach (var d in Timetable.Days)
        {
            // Mon–Thu mornings plus Mon, Tue and Thu afternoons: seven sessions across four days.
            d.Am = d.Key is "mon" or "tue" or "wed" or "thu";
            d.Pm = d.Key is "mon" or "tue" or "thu";
        }

        var target = shot switch
        {
            "brand" => "brand",
            "location" => "location",
            "guardians" => "guardians",
            "about" or "about-empty" => "about",
            "timetable" or "done-warn" or "create-error" or "done" => "timetable",
            _ => "name"
        };
        // FindIndex gives -1 when the target step was dropped (no Brand for a non-admin, no
        // Guardians without canManagePeople), so the shot falls back to the first step.
        var i = Steps.ToList().FindIndex(s => s.Key == target);
        if (i < 0) i = 0;
        // The timetable captures have been through every step; every other target has only
        // reached the step it opens on.
        _furthest = target == "timetable" ? Steps.Count - 1 : i;
        Step = i;
        StepMoved();   // Step == 0 on some captures never fires the property, and design never runs OnEntered

        if (shot == "create-error")
            CreateError = "Those guardians aren't in your brand.";
        if (shot is "done" or "done-warn")
        {
            Created = new HubChild { Id = "design-child", DisplayName = Name.Composed, BrandId = "b1", LocationId = "l1" };
            if (shot == "done-warn")
                AboutError = "You're offline — this will work again once you reconnect.";
            // _sent is null here, so the done card snapshots the seeded inputs.
            BuildDoneRows();
            IsFinished = true;
            RefreshRail();
        }
    }

    private static HubPerson Person(string id, string name, string email, string role) => new()
    {
        UserId = id,
        FullName = name,
        Email = email,
        Roles = [role],
        BrandId = "b1"
    };

    public ObservableCollection<RailItem> Rail { get; } = [];
    public ObservableCollection<DoneRow> DoneRows { get; } = [];
    // `partial` so [NotifyPropertyChangedFor] below has a generated counterpart to attach to.
#pragma warning disable MVVMTK0034
    readonly WizardLeaveGuard _exit = new();
    readonly LastStepSettle _settle = new();
#pragma warning restore MVVMTK0034

    public AddChildViewModel()
    {
        IsAdmin = Svc.Auth.IsAdmin;
        CanLinkGuardians = IsAdmin || Svc.Auth.Can("canManagePeople");
        Name = new ChildNameStepViewModel(this);
        Brand = IsAdmin ? new ChildBrandStepViewModel(this) : null;
        Location = new ChildLocationStepViewModel(this);
        Guardians = CanLinkGuardians ? new ChildGuardiansStepViewModel(this) : null;
        About = new ChildAboutStepViewModel(this);
        Timetable = new ChildTimetableStepViewModel(this);
        // Null steps are dropped, so indexes shift: an admin gets six steps, a delegate without
        // canManagePeople gets four (name, location, about, timetable). Step, _furthest and rail
        // indexes all count in this list.
        Steps = new ChildStepViewModel?[] { Name, Brand, Location, Guardians, About, Timetable }
            .Where(s => s is not null).Select(s => s!).ToList();
        // Rail item i always stands for Steps[i]; both lists are fixed after construction.
        for (var i = 0; i < Steps.Count; i++) Rail.Add(new RailItem(i, Steps[i], this));

        // The distinct line is what tells a blocked user WHY on this screen, not just that they're out.
        BlockedMessage = !Svc.Auth.Can("canManageChildren")
            ? Loc.T("wizard-child.blocked.permission")
            : (!IsAdmin && string.IsNullOrEmpty(BrandId)) ? Loc.T("wizard-child.blocked.no_brand") : null;

        PropertyChanged += OnOwnPropertyChanged;
        StepMoved();
    }

    protected override string TitleKey => "wizard-child.title";
    // Composed while not blocked, so RefreshTitle picks up a brand that loads after the page is open.
    public override string? Subtitle => IsBlocked
        ? null
        : IsAdmin ? Loc.T("wizard-child.subtitle.admin")
            : Loc.T("wizard-child.subtitle.delegate", BrandName ?? Loc.T("wizard-child.brand.yours"));
    public bool IsAdmin { get; }
    public bool CanLinkGuardians { get; }
    public ChildNameStepViewModel Name { get; }
    public ChildBrandStepViewModel? Brand { get; }
    public ChildLocationStepViewModel Location { get; }
    public ChildGuardiansStepViewModel? Guardians { get; }
    public ChildAboutStepViewModel About { get; }
    public ChildTimetableStepViewModel Timetable { get; }
    public IReadOnlyList<ChildStepViewModel> Steps { get; }
    protected override int StepCount => Steps.Count;
    public ChildStepViewModel CurrentStep => Steps[Math.Clamp(Step, 0, Steps.Count - 1)];
    public string StepCounter => Loc.T("wizard-child.step_of", Step + 1, Steps.Count);
    public string Heading => CurrentStep.Heading;
    public string Lead => CurrentStep.Lead;
    public string ContinueText => IsLastStep
        ? (IsBusy ? Loc.T("wizard-child.creating", ChildLabel) : Loc.T("wizard-child.create"))
        : CurrentStep.ContinueLabel;
    public MaterialIconKind ContinueIcon => IsLastStep ? MaterialIconKind.Check : MaterialIconKind.ArrowRight;
    public string ChildLabel => Name.ShortName is { Length: > 0 } n ? n : Loc.T("wizard-child.this_child");
    /// <summary>The brand the create is booked under — the chosen one (admin) or the operator's own.</summary>
    public string? BrandId => IsAdmin ? Brand?.Selected?.Id : Svc.Auth.Brand?.Id ?? Svc.Auth.Profile?.BrandId;
    public string? BrandName => IsAdmin ? Brand?.Selected?.Name : Svc.Auth.Brand?.Name;
    public string? BlockedMessage { get; private set; }
    public bool IsBlocked => BlockedMessage is not null;
    /// <summary>On the last step, the name of the first step that still has a gap — what's greyed and why.</summary>
    public string? FixFirst => IsLastStep && !IsBlocked
        ? Steps.Take(Steps.Count - 1).FirstOrDefault(s => !s.IsValid) is { } gap
            ? Loc.T("wizard-child.fix_first", gap.RailTitle)
            : null
        : null;

    /// <summary>
    /// The last step needs every step valid, not just itself. With four steps, advancing from index
    /// 3 needs indexes 0–3 all valid; from index 1 only step 1 is checked.
    /// </summary>
    protected override bool CanAdvance(int step) =>
        !IsBlocked && step >= 0 && step < Steps.Count && Steps[step].IsValid &&
        (step < Steps.Count - 1 || Steps.All(s => s.IsValid));
    // ─────────────────────────────────────────────────────────────────────────────────────────────────
    //  Events
    //
    //  The very first step (Name) never receives a Step change, so the constructor moves onto it
    //  itself.
    // ─────────────────────────────────────────────────────────────────────────────────────────────────
    void OnOwnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(Step):
                // Open the settle window first, then bring the new step in.
                _settle.StepChanged();
                StepMoved();
                break;
            case nameof(IsBusy):
                OnPropertyChanged(nameof(ContinueText));
                RefreshRail();
                break;
            case nameof(IsFinished):
                OnPropertyChanged(nameof(IsWorking));
                OnPropertyChanged(nameof(DoneProgress));
                RefreshRail();
                break;
        }
    }

    void StepMoved()
    {
        // A high-water mark: moving back never lowers it; only AddAnother and the design data set
        // it directly.
        _furthest = Math.Max(_furthest, Step);
        // Any step move clears a create error, so it never shows on a step other than the one it
        // came from.
        CreateError = null;
        OnPropertyChanged(nameof(CurrentStep));
        OnPropertyChanged(nameof(StepCounter));
        OnPropertyChanged(nameof(DoneProgress));
        StepStateChanged();
        // Once finished, steps aren't re-entered, so a Step change on the done card loads nothing.
        if (!IsFinished) CurrentStep.OnEntered();
    }

    /// <summary>A step recomputed its validity or its Back is off — the footer follows.</summary>
    internal void StepStateChanged()
    {
        OnPropertyChanged(nameof(CanContinue));
        OnPropertyChanged(nameof(ContinueText));
        OnPropertyChanged(nameof(ContinueIcon));
        OnPropertyChanged(nameof(Heading));
        OnPropertyChanged(nameof(Lead));
        OnPropertyChanged(nameof(ChildLabel));
        OnPropertyChanged(nameof(FixFirst));
        RefreshRail();
    }

    /// <summary>
    /// One rail marker per step: current while on it, done once it has a valid value
    /// and the nav has been there, so a back-navigation doesn't leave a stale mark. Jumping back is
    /// always allowed; jumping forward is only to a step already visited and valid.
    /// </summary>
    void RefreshRail()
    {
        for (var i = 0; i < Rail.Count; i++)
        {
            var item = Rail[i];
            item.IsCurrent = i == Step && !IsFinished;
            item.IsDone = IsFinished || (i != Step && i <= _furthest && Steps[i].IsValid);
            // A step before the current one shows its value even when it isn't valid; a step ahead
            // shows one only when marked done.
            item.Value = item.IsDone || i < Step ? Steps[i].Value : null;
            // Forward jumps also need every earlier step valid. With _furthest 3 and step 1
            // invalid, steps 0 and 1 can be jumped to but 2 and 3 cannot.
            item.CanJump = !IsFinished && !IsBusy && i != Step &&
                i <= _furthest && Steps.Take(i).All(s => s.IsValid);
        }
    }

    internal void JumpTo(int index)
    {
        if (index < 0 || index >= Steps.Count || IsBusy || IsFinished) return;
        // Rechecks the rail's CanJump rule here, so a stale marker can't move the wizard past a
        // gap or beyond the furthest step reached.
        if (index > _furthest || !Steps.Take(index).All(s => s.IsValid)) return;
        Step = index;
    }

    internal void BrandChanged()
    {
        Location.BrandChanged();
        Guardians?.BrandChanged();
        OnPropertyChanged(nameof(BrandName));
    }

    protected override async Task LoadAsync()
    {
        if (IsBlocked) return;
        // The first load warms only the opening data source; later loads reload just the current
        // step, and none once finished.
        if (!_warmed)
        {
            _warmed = true;
            // At brands — or Child Location when the brand is already fixed (a delegate).
            if (Brand is not null) await Brand.LoadAsync();
            else await Location.LoadAsync();
        }
        else if (!IsFinished)
            await CurrentStep.ReloadAsync();
    }

    /// <summary>What was sent, read while the inputs still exist — the done card outlives them.</summary>
    sealed record SentChild(string Name, string NameMode, string? BrandName, HubLocation? Location,
        IReadOnlyList<string> Guardians, string? Week);
    bool _warmed;
    int _furthest;
    SentChild? _sent;

    /// <summary>
    /// Without a guardians step the list is empty; Week may be null, which the done card shows as
    /// no timetable.
    /// </summary>
    SentChild TakeSnapshot() => new(Name.Composed, Name.NameMode, BrandName, Location.Location,
        Guardians?.Selected.Select(g => g.Name).ToList() ?? [], WeekPlan.Summary(Timetable.Days));

    /// <summary>Inverted at the call site — a named !IsFinished reads better than "IsWorking == false".</summary>
    public bool IsWorking => !IsFinished;
    public double DoneProgress => IsFinished ? 1 : Progress;
    [ObservableProperty]
    string? _createError;
    [ObservableProperty]
    bool _createErrorIsNotice;
    // ── Done ────────────────────────────────────────────────────────────────────────────────────────
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRecord), nameof(CanRetryAbout), nameof(DoneName),
        nameof(DoneSentence), nameof(AboutErrorText))]
    HubChild? _created;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAboutError), nameof(CanRetryAbout), nameof(AboutErrorText))]
    string? _aboutError;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanLeaveDone))]
    bool _isSavingAbout;

    public bool HasRecord => !string.IsNullOrEmpty(Created?.Id);
    /// <summary>
    /// Falls back from the server's display name to the sent name, then to the live composed name.
    /// </summary>
    public string DoneName => Created?.DisplayName is { Length: > 0 } shown ? shown : _sent?.Name ?? Name.Composed;
    // Read off what was sent, not the live inputs — the create clears them while this still shows.
    public string DoneSentence =>
        _sent?.BrandName is { } brand
            ? (_sent.Location?.DisplayName is { } room
                ? Loc.T("wizard-child.done.added_brand_location", DoneName, brand, room)
                : Loc.T("wizard-child.done.added_brand", DoneName, brand))
            : Loc.T("wizard-child.done.added", DoneName);
    /// <summary>
    /// An absent error is passed as an empty string, so the format argument is never null.
    /// </summary>
    public string AboutErrorText => Loc.T("wizard-child.done.about_failed", DoneName, AboutError ?? "");
    public bool HasAboutError => AboutError is not null;
    /// <summary>
    /// Retry needs a record Id to update; without one SaveAboutAsync would only repeat the
    /// about_no_id message.
    /// </summary>
    public bool CanRetryAbout => HasAboutError && HasRecord;
    public bool CanLeaveDone => !IsSavingAbout;
    /// <summary>Created, but the About step that was filled in hasn't saved — leaving would drop it.</summary>
    public bool HasUnsavedAbout => Created is not null && AboutError is not null && About.HasAny;

    /// <summary>
    /// Idempotent once Created is set, so Continue-then-the-runner's-own-FinishCommand can't
    /// create twice — and stops before the create on a step that cannot save.
    ///
    /// Create-then-fill-About-later: the create bakes the whole schedule in one round trip, but the
    /// natural paper order is name → brand → location → guardians → about → days. So About is a
    /// separate children.update right after, and it has to land before we celebrate. The create has
    /// already succeeded by then, so a failed About must not strand the operator on a step whose own
    /// Continue would then close a wizard that owes them a save — it falls through to the done card,
    /// which names what didn't land and lets them retry it without losing the child.
    /// </summary>
    protected override async Task<bool> FinishAsync()
    {
        // Created is only cleared by AddAnother, so every call after a successful create returns
        // true without sending anything.
        if (Created is not null) return true;
        if (IsBlocked) return false;
        // Refuses the create while the settle window opened by the latest Step change is still
        // open; a false return leaves the wizard on this step with nothing sent.
        if (_settle.JustArrived) return false;
        if (Steps.FirstOrDefault(s => !s.IsValid) is { } gap)
        {
            Step = Steps.ToList().IndexOf(gap);
            return false;
        }

        CreateError = null;
        CreateErrorIsNotice = false;
        var name = Name.WireParts();
        var guardians = Guardians?.SelectedIds ?? [];
        var request = new ChildCreateRequest
        {
            // Only when the caller may choose — a delegate's own brand is implied.
            brandId = IsAdmin ? BrandId : null,
            nameMode = Name.NameMode,
            firstName = name.First, middleName = name.Middle, lastName = name.Last,
            firstInitials = name.FirstInitials, middleInitials = name.MiddleInitials, lastInitials = name.LastInitials,
            doubleName = name.DoubleName,
            locationId = Location.Location?.Id,
            schedule = WeekPlan.ToWire(Timetable.Days),
            guardianUserIds = guardians.Count > 0 ? guardians.ToList() : null
        };
        // Taken before the await but kept only on success, so the done card reports the inputs as
        // they were when sent, not as edited while the call was in flight.
        var sent = TakeSnapshot();
        ApiResult<ChildCreatedResponse> result;
        try { result = await ChildWizardApi.Create(request); }
        catch (Exception ex)
        {
            Log.Error("child wizard: children.create threw", ex);
            CreateError = Loc.T("wizard-child.create_failed");
            return false;
        }
        if (result is not ApiResult<ChildCreatedResponse>.Ok ok)
        {
            // Any result that isn't Ok is taken as Error; the cast throws InvalidCastException for
            // any other ApiResult case.
            var error = (ApiResult<ChildCreatedResponse>.Error)result;
            CreateError = error.Message;
            // A 403 from the Reviewer guard is worded as a notice, not a failure.
            CreateErrorIsNotice = error.Status == 403 && error.Message.Contains("Reviewer", StringComparison.OrdinalIgnoreCase);
            return false;
        }

        _sent = sent;
        // Created is never null after this, which is what keeps FinishAsync idempotent. A reply
        // without a child gives a record whose Id HasRecord checks before About is saved or the
        // record opened.
        Created = ok.Value.Child ?? new HubChild();
        // Raised before the About save, so lists refresh for the new child even when About then
        // fails.
        Svc.Events.Raise(AppEvents.ChildrenChanged);

        // Save About before the done card — the header already says "You've added", so a still-saving
        // row beside it would contradict the title. Only when there's something to save.
        if (About.HasAny) await SaveAboutAsync();

        BuildDoneRows();
        return true;
    }

    /// <summary>
    /// Sends About onto the child the create just returned, as an ordinary update call. A failure
    /// lands on AboutError rather than failing the wizard, since the child already exists.
    /// </summary>
    async Task SaveAboutAsync()
    {
        if (!HasRecord)
        {
            AboutError = Loc.T("wizard-child.done.about_no_id");
            return;
        }
        // While true, CanLeaveDone is false and the open, add-another, close and retry paths all
        // return early.
        IsSavingAbout = true;
        try
        {
            var result = await ChildWizardApi.SaveAbout(About.ToRequest(Created!.Id));
            // Any non-Error result clears AboutError, so a retry that succeeds removes the warning
            // from the done card.
            AboutError = result is ApiResult<ChildCreatedResponse>.Error e ? e.Message : null;
        }
        catch (Exception ex)
        {
            Log.Error("child wizard: children.update threw", ex);
            AboutError = Loc.T("wizard-child.create_failed");
        }
        finally { IsSavingAbout = false; }
    }

    /// <summary>Retries the About save — on the child the failed one just left a record for.</summary>
    [RelayCommand]
    async Task RetryAbout()
    {
        if (IsSavingAbout) return;
        await SaveAboutAsync();
        if (AboutError is null)
        {
            Svc.Toast?.Show(Loc.T("wizard-child.done.about_saved"), ToastKind.Success);
            BuildDoneRows();
        }
    }

    void BuildDoneRows()
    {
        // Read off the snapshot, not the live inputs, and keep it so the card stays on what was sent.
        var sent = _sent ??= TakeSnapshot();
        DoneRows.Clear();
        DoneRows.Add(new DoneRow(MaterialIconKind.AccountOutline, Loc.T("wizard-child.done.row.name"),
            Loc.T("wizard-child.done.name_value", DoneName, ChildNameRules.ModeLabel(sent.NameMode)), false));
        if (sent.BrandName is { } brand)
            DoneRows.Add(new DoneRow(MaterialIconKind.DomainOff, Loc.T("wizard-child.done.row.brand"), brand, false));
        DoneRows.Add(sent.Location is not null
            ? new DoneRow(MaterialIconKind.MapMarkerOutline, Loc.T("wizard-child.done.row.location"), sent.Location.DisplayName, false)
            : new DoneRow(MaterialIconKind.MapMarkerOutline, Loc.T("wizard-child.done.row.location"), Loc.T("wizard-child.done.not_set"), true));
        var linked = sent.Guardians;
        DoneRows.Add(new DoneRow(MaterialIconKind.AccountGroupOutline, Loc.T("wizard-child.done.row.guardians"),
            linked.Count > 0 ? string.Join(", ", linked) : CanLinkGuardians ? Loc.T("wizard-child.done.no_guardians") : Loc.T("wizard-child.done.guardians_later"), linked.Count == 0));
        // About is read live, unlike the other rows, because SaveAboutAsync also sends the live
        // About and a retry must report what it re-sent.
        var about = About.DoneSummary;
        DoneRows.Add(new DoneRow(MaterialIconKind.HeartOutline, Loc.T("wizard-child.done.row.about"),
            about is null ? Loc.T("wizard-child.done.no_about")
                : AboutError is null ? about
                : Loc.T("wizard-child.done.about_not_saved", about),
            about is null || AboutError is not null));
        var week = sent.Week;
        DoneRows.Add(new DoneRow(MaterialIconKind.ClockOutline, Loc.T("wizard-child.done.row.timetable"),
            week ?? Loc.T("wizard-child.timetable.none"), week is null));

        OnPropertyChanged(nameof(DoneSentence));
    }

    /// <summary>
    /// On the done card Primary opens the record only when it exists, About has no error and
    /// nothing is saving; otherwise it does nothing, leaving retry to its own command.
    /// </summary>
    [RelayCommand]
    void Primary() { if (IsFinished) { if (HasRecord && !HasAboutError && !IsSavingAbout) OpenRecordCommand.Execute(null); return; } if (CanContinue) ContinueCommand.Execute(null); }
    [RelayCommand]
    void BackStep() { if (!IsBusy && !IsFinished) StepBackCommand.Execute(null); }

    [RelayCommand]
    async Task OpenRecord()
    {
        if (!HasRecord || IsSavingAbout) return;
        if (!await ConfirmDropUnsavedAboutAsync()) return;
        // Captured into a local so the navigation callback doesn't read Created when it runs.
        var id = Created!.Id!;
        _exit.Leave("children", () => Svc.Nav.Open("child-record", id));
    }

    /// <summary>Start another child under the same brand — the count-up loop. Nothing else changes.</summary>
    [RelayCommand]
    async Task AddAnother()
    {
        if (IsBusy || IsSavingAbout) return;
        if (!await ConfirmDropUnsavedAboutAsync()) return;
        Name.Reset();
        Location.ClearChoice();
        Guardians?.ClearSelection();
        About.Reset();
        Timetable.Reset();

        // Created must go first, or the card recomputes a summary off the still-hidden inputs.
        Created = null;
        _sent = null;
        AboutError = null;
        CreateError = null;
        DoneRows.Clear();
        // Resetting the high-water mark locks every forward rail jump until the steps are walked
        // again.
        _furthest = 0;
        IsFinished = false;
        // IsFinished is cleared before Step moves so StepMoved calls OnEntered again; the explicit
        // StepMoved covers Step already being 0, when setting it raises no change.
        Step = 0;
        StepMoved();
    }

    /// <summary>
    /// True once there's typed data to lose; once the create has returned, only an About that
    /// didn't save counts.
    /// </summary>
    public bool IsDirty
    {
        get
        {
            // After the create, only an unsaved About counts as data to lose.
            if (Created is not null) return HasUnsavedAbout;
            return Name.HasAnyText || About.HasAny || Timetable.HasSessions || Location.Location is not null ||
                   (Guardians?.HasSelected ?? false);
        }
    }

    /// <summary>
    /// While busy or saving, leaving is refused with the leave_busy message; a confirm is asked
    /// only when there's something to lose.
    /// </summary>
    public override Task<bool> CanLeaveAsync() => _exit.CanLeaveAsync(
        IsBusy || IsSavingAbout, "wizard-child.leave_busy",
        IsDirty ? ConfirmLeaveAsync : null);
    Task<bool> ConfirmLeaveAsync() => HasUnsavedAbout
        ? ConfirmDropUnsavedAboutAsync()
        : Svc.Dialogs.ConfirmAsync(Loc.T("wizard-child.discard.title"), Loc.T("wizard-child.discard.body", ChildLabel),
             Loc.T("wizard-child.discard.confirm"), Loc.T("wizard-child.discard.keep"), destructive: true);

    /// <summary>
    /// Created, but the About step that was filled in never saved. Shared by every path that leaves
    /// the done card, which is how all of them get the guard.
    /// </summary>
    Task<bool> ConfirmDropUnsavedAboutAsync() => HasUnsavedAbout && Svc.Dialogs is not null
        ? Svc.Dialogs.ConfirmAsync(Loc.T("wizard-child.about_unsaved.title", DoneName),
            Loc.T("wizard-child.about_unsaved.body", DoneName, About.DoneSummary ?? Loc.T("wizard-child.rail.about")),
            Loc.T("wizard-child.about_unsaved.confirm"), Loc.T("wizard-child.about_unsaved.keep"), destructive: true)
        : Task.FromResult(true);

    [RelayCommand]
    void Cancel() { if (!IsBusy && !IsSavingAbout) WizardLeaveGuard.RequestLeave("children"); }

    [RelayCommand]
    async Task Close()
    {
        if (IsSavingAbout) return;
        if (!await ConfirmDropUnsavedAboutAsync()) return;
        _exit.Leave("children", null);
    }
}
