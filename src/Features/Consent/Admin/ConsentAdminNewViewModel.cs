using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Consent.Admin;

/// <summary>
/// Creates a new parent-consent form: a title and body, a people picker grouped
/// by role (parent / external / everyone) with a brand filter and search, a child
/// per guardian, an optional signature, an SMS toggle plus a deadline.
/// </summary>
[NavFeature("consent-admin-new", TitleKey = "consent-admin.new.title", Icon = "FileDocumentPlusOutline", Section = NavSection.Communication, Order = 32, Capability = "isAdmin", Hidden = true)]
public sealed partial class ConsentAdminNewViewModel : PageViewModel
{
    /// <summary>
    /// The order matters: someone holding both roles is treated as a parent. Anyone with neither
    /// role is not offered at all.
    /// </summary>
    private static readonly string[] Roles = ["parent", "external"];
    private List<RecipientCandidate> _candidates = new();
    private ConsentCreatedResponse? _created;
    private readonly Action<ConsentForm?>? _onCreated;

    /// <summary>
    /// Whether a POST whose outcome we could not read may already have gone through.
    ///
    /// When this is set, the next press looks for the form that may have been
    /// created before sending anything again.
    /// </summary>
    private bool _uncertain;

    #region Form

    /// <summary>Server limits. A title is short, a body can run to many paragraphs.</summary>
    public const int TitleMin = 3, TitleMax = 160, BodyMin = 5, BodyMax = 8_000;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TitleCount), nameof(TitleError), nameof(HasTitleError), nameof(CanSend), nameof(Blocker), nameof(ReviewTitle))]
    private string _formTitle = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(BodyError), nameof(HasBodyError), nameof(CanSend), nameof(Blocker), nameof(BodyWords))]
    private string _formBody = "";

    /// <summary>When the form closes; empty means no deadline.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DeadlineHint), nameof(DeadlineError), nameof(HasDeadlineError), nameof(CanSend), nameof(Blocker), nameof(PresetWeek), nameof(PresetTwoWeeks), nameof(PresetMonthEnd), nameof(PresetNone))]
    private DateTime? _deadline;

    /// <summary>The common cases get one tap each.</summary>
    [RelayCommand]
    private void SetDeadline(string? preset) =>
        Deadline = preset switch
        {
            "week" => InDays(7).ToDateTime(TimeOnly.MinValue),
            "twoweeks" => InDays(14).ToDateTime(TimeOnly.MinValue),
            "monthend" => MonthEnd.ToDateTime(TimeOnly.MinValue),
            _ => null,
        };

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SignatureHint), nameof(SignatureState))]
    private bool _requiresSignature = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NotifyHint), nameof(NotifyState), nameof(Summary))]
    private bool _notify = true;

    [ObservableProperty] private BrandOption? _brand;
    [ObservableProperty] private bool _peopleLoaded;
    [ObservableProperty] private string? _childrenWarning;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasTitleError), nameof(HasBodyError), nameof(Blocker), nameof(HasRecipientsError))]
    private bool _attempted;

    public ObservableCollection<RecipientCandidate> Visible { get; } = new();
    public ObservableCollection<RecipientCandidate> Selected { get; } = new();
    public ObservableCollection<BrandOption> Brands { get; } = new();

    public ConsentAdminNewViewModel() : this(null) { }

    public ConsentAdminNewViewModel(Action<ConsentForm?>? onCreated)
    {
        _onCreated = onCreated;
        // Index 0 is always the "all" option with a null Id. SetBrands never removes it.
        Brands.Add(new BrandOption(null, Loc.T("consent-admin.new.brand_all")));
        _brand = Brands[0];
    }

    protected override string TitleKey => "consent-admin.new.title";
    public override string Subtitle => Loc.T("consent-admin.new.subtitle");

    public bool IsAdmin => Svc.Auth.IsAdmin;

    /// <summary>
    /// Counts the trimmed title, so "  Trip " shows 4/160.
    /// </summary>
    public string TitleCount => $"{FormTitle.Trim().Length}/{TitleMax}";

    public string BodyWords
    {
        get
        {
            // Splitting on null separates on any whitespace and drops empties, so "a  b\nc" counts
            // as 3 words.
            var count = FormBody.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
            return ConsentFormat.Plural("consent-admin.new.words", count, count);
        }
    }

    public string? TitleError => FormTitle.Trim().Length < TitleMin ? Loc.T("consent-admin.new.err_title", TitleMin) : null;
    public string? BodyError => FormBody.Trim().Length < BodyMin ? Loc.T("consent-admin.new.err_body") : null;
    public bool HasTitleError => Attempted && TitleError is not null;
    public bool HasBodyError => Attempted && BodyError is not null;

    public string ReviewTitle => FormTitle.Trim();

    #endregion

    #region Deadline

    /// <summary>Nothing to answer by before today, so nothing earlier either.</summary>
    public DateTime FirstAllowedDate => DateTime.Today;

    private DateOnly? DeadlineDate => Deadline is { } d ? DateOnly.FromDateTime(d) : null;

    private static DateOnly InDays(int n) => DateOnly.FromDateTime(DateTime.Today.AddDays(n));

    /// <summary>
    /// The last day of the current month, for example the 30th in a 30-day month.
    /// </summary>
    private static DateOnly MonthEnd => DateOnly.FromDateTime(new DateTime(
        DateTime.Today.Year, DateTime.Today.Month, DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month)));

    /// <summary>
    /// Compared as dates, so any time of day on the right date lights the preset.
    /// </summary>
    public bool PresetWeek => DeadlineDate == InDays(7);
    public bool PresetTwoWeeks => DeadlineDate == InDays(14);
    public bool PresetMonthEnd => DeadlineDate == MonthEnd;
    public bool PresetNone => Deadline is null;

    public string DeadlineHint => DeadlineDate is { } d ? Loc.T("consent-admin.new.deadline_set", ConsentFormat.DeadlineLabel(d)) : Loc.T("consent-admin.new.deadline_none");

    /// <summary>A date we already know has passed.</summary>
    public string? DeadlineError => DeadlineDate is { } d && d < ConsentFormat.Today ? Loc.T("consent-admin.new.err_deadline") : null;
    public bool HasDeadlineError => DeadlineError is not null;

    #endregion

    #region New — signature, notifications

    /// <summary>Whether parents are asked to draw their signature on what they sign.</summary>
    public string SignatureHint => Loc.T(RequiresSignature ? "consent-admin.new.signature_on_hint" : "consent-admin.new.signature_off_hint");
    public string SignatureState => Loc.T(RequiresSignature ? "consent-admin.new.signature_on" : "consent-admin.new.signature_off");
    public string NotifyHint => Loc.T(Notify ? "consent-admin.new.notify_on_hint" : "consent-admin.new.notify_off_hint");
    public string NotifyState => Loc.T(Notify ? "consent-admin.new.notify_on" : "consent-admin.new.notify_off");

    #endregion

    #region People picker

    [ObservableProperty]
    private string _roleFilter = "all";
    [ObservableProperty]
    private string _peopleSearch = "";

    public bool RoleAll => RoleFilter == "all";
    public bool RoleParent => RoleFilter == "parent";
    public bool RoleExternal => RoleFilter == "external";

    public string RoleAllText => Loc.T("consent-admin.new.role_all", _candidates.Count);
    public string RoleParentText => Loc.T("consent-admin.new.role_parent", _candidates.Count(c => c.Role == "parent"));
    public string RoleExternalText => Loc.T("consent-admin.new.role_external", _candidates.Count(c => c.Role == "external"));

    /// <summary>
    /// Three or more entries means "all" plus at least two brands; with a single brand there is
    /// nothing to filter by.
    /// </summary>
    public bool ShowBrandFilter => Brands.Count > 2;
    public string ShownText => Loc.T("consent-admin.new.shown", Visible.Count);
    public string SelectedHeading => Loc.T("consent-admin.new.selected_heading", Selected.Count);
    public bool HasSelected => Selected.Count > 0;
    public bool NoneSelected => Selected.Count == 0;
    public bool ShowNoPeople => PeopleLoaded && _candidates.Count == 0;
    public bool ShowNoMatches => PeopleLoaded && _candidates.Count > 0 && Visible.Count == 0;
    public bool CanSelectAllShown => Visible.Any(v => !v.IsSelected);
    public bool ShowPeopleSkeleton => IsLoading && !PeopleLoaded;

    /// <summary>How many the SMS actually reaches. An email-only person costs nothing.</summary>
    public int TextedCount => Notify ? Selected.Count(s => s.HasPhone) : 0;

    [RelayCommand]
    private void SetRole(string role) => RoleFilter = role;

    /// <summary>Select everything matching the current filters and search.</summary>
    [RelayCommand]
    private void SelectAllShown()
    {
        foreach (var candidate in Visible.ToList()) candidate.IsSelected = true;
    }

    [RelayCommand]
    private void ClearSelected()
    {
        // Deselecting takes candidates out of Selected through OnCandidateChanged, so the loop
        // runs over a copy.
        foreach (var candidate in Selected.ToList()) candidate.IsSelected = false;
    }

    /// <summary>Picking nobody is not an error until someone tried to send.</summary>
    public bool HasRecipientsError => Attempted && Selected.Count == 0;

    #endregion

    #region Send

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSend), nameof(SendText))]
    private bool _isSending;

    [ObservableProperty] private string? _sendError;

    /// <summary>
    /// Makes the same checks as Blocker. IsSending is included so a second press during a send does
    /// nothing.
    /// </summary>
    public bool CanSend => IsAdmin && !IsSending && TitleError is null && BodyError is null && DeadlineError is null && Selected.Count > 0;
    public string SendText => IsSending ? Loc.T("consent-admin.new.sending") : Selected.Count > 0 ? Loc.T("consent-admin.new.send_n", Selected.Count) : Loc.T("consent-admin.new.send");

    /// <summary>
    /// What stands between pressing Send and it working, in one place, so the bar at
    /// the bottom always says it rather than leaving the field in red to be found.
    /// Null once everything is in order.
    /// </summary>
    public string? Blocker
    {
        get
        {
            // Checked in order, and only the first problem found is shown.
            if (!IsAdmin) return Loc.T("consent-admin.new.admin_only");
            if (TitleError is not null) return Loc.T("consent-admin.new.need_title");
            if (BodyError is not null) return Loc.T("consent-admin.new.need_body");
            if (DeadlineError is not null) return DeadlineError;
            return Selected.Count == 0 ? Loc.T("consent-admin.new.need_people") : null;
        }
    }

    public bool HasBlocker => Blocker is not null;

    /// <summary>N people · how many of those they can tell by text.</summary>
    public string Summary => Selected.Count == 0 ? "" : Notify
        ? ConsentFormat.Plural("consent-admin.new.summary_sms", Selected.Count, Selected.Count, TextedCount)
        : ConsentFormat.Plural("consent-admin.new.summary_app", Selected.Count, Selected.Count);

    /// <summary>
    /// Any typed text or any pick counts, so an untouched screen closes without asking.
    /// </summary>
    private bool IsDirty => FormTitle.Trim().Length > 0 || FormBody.Trim().Length > 0 || Selected.Count > 0;

    [RelayCommand]
    private async Task Send()
    {
        // Set even when the form is invalid, so the field errors and the recipients error start to
        // show.
        Attempted = true;

        // Created already: this screen only ever pops.
        if (_created is not null) { Leave(); return; }
        // Everything between the dialog and the POST relies on this check having passed.
        if (!CanSend) return;

        // Taken before the confirm dialog, so the numbers shown there are the ones used as the
        // fallback after sending.
        var count = Selected.Count;
        var texted = TextedCount;
        var body = Notify
            ? ConsentFormat.Plural("consent-admin.new.confirm_body_sms", count, FormTitle.Trim(), count, texted)
            : ConsentFormat.Plural("consent-admin.new.confirm_body_app", count, FormTitle.Trim(), count);

        var confirmed = await Svc.Dialogs.ConfirmAsync(
            Loc.T("consent-admin.new.confirm_title"),
            body,
            Loc.T("consent-admin.new.confirm_send"), Loc.T("common.cancel"), destructive: false);
        if (!confirmed) return;

        IsSending = true;
        SendError = null;
        try
        {
            // Asked again after an unclear attempt, and only then: that moment is when
            // a second POST could land as a second send.
            if (_uncertain)
            {
                // If the list cannot be read, nothing is sent and the flag stays set, so the next
                // press checks again instead of risking a second POST.
                var (known, sent) = await FindJustSentAsync();
                if (!known)
                {
                    SendError = Loc.T("consent-admin.new.send_uncertain");
                    return;
                }
                // Cleared only once the list gave a definite answer. If the POST below is unclear
                // again, it is set again further down.
                _uncertain = false;
                if (sent is not null)
                {
                    // Setting _created makes any later press of Send just leave the screen instead
                    // of posting.
                    _created = new ConsentCreatedResponse { Ok = true, Form = sent };
                    Svc.Toast.Show(Loc.T("consent-admin.new.already_sent"), ToastKind.Info);
                    Leave();
                    return;
                }
            }

            var title = FormTitle.Trim();
            var content = FormBody.Trim();
            // One pair per selected person. The child part is whatever was picked for them, and
            // may be empty for someone with no child.
            var recipients = Selected.Select(s => (s.UserId, s.ChildId)).ToList();
            // Date only, with no time. Null when there is no deadline.
            var due = DeadlineDate?.ToString("yyyy-MM-dd");
            var result = await ConsentAdminApi.CreateAsync(title, content, recipients, due, RequiresSignature, Notify, Brand?.Id);

            if (result is ApiResult<ConsentCreatedResponse>.Ok ok)
            {
                _created = ok.Value;
                // `recipientCount` is what the server actually addressed; the picker
                // count is only the fallback if it is missing.
                var sent = ok.Value.RecipientCount > 0 ? ok.Value.RecipientCount : count;
                Svc.Toast.Show(Notify
                    ? ConsentFormat.Plural("consent-admin.new.sent_sms", sent, sent, ok.Value.SmsCount)
                    : ConsentFormat.Plural("consent-admin.new.sent_app", sent, sent), ToastKind.Success);

                // Only read once the send succeeded.
                var errors = ok.Value.SmsErrorLines;
                if (errors.Count > 0)
                {
                    await Svc.Dialogs.AlertAsync(
                        Loc.T("consent-admin.new.sms_errors_title"),
                        ConsentFormat.Plural("consent-admin.new.sms_errors_body", errors.Count, errors.Count) + "\n\n" + string.Join("\n", errors.Take(8)));
                }

                Leave();
            }
            else if (result is ApiResult<ConsentCreatedResponse>.Error { Offline: true } or ApiResult<ConsentCreatedResponse>.Error { Status: >= 500 })
            {
                // Offline or a 5xx: the server may have created it anyway, and another
                // press must check before it re-sends.
                _uncertain = true;
                SendError = Loc.T("consent-admin.new.send_uncertain");
            }
            else SendError = result.ErrorMessage ?? Loc.T("consent-admin.new.send_failed");
        }
        catch (Exception ex)
        {
            Log.Error("consent.create failed", ex);
            SendError = Loc.T("consent-admin.new.send_failed");
        }
        finally { IsSending = false; }
    }

    /// <summary>
    /// Looks for the form this screen may already have created, after an attempt
    /// whose outcome we could not read. Done before sending again — a person may
    /// already have been texted, so it gets no second POST.
    ///
    /// Title plus a recent creation time limit what is ever compared: the list holds
    /// far older forms that can legitimately share a title.
    /// </summary>
    private async Task<(bool Known, ConsentForm? Form)> FindJustSentAsync()
    {
        if (await ConsentAdminApi.ListAsync() is not ApiResult<ConsentListResponse>.Ok ok)
            return (false, null);

        var title = FormTitle.Trim();
        // The window is thirty minutes back from now in UTC, so a form created forty minutes ago
        // is never taken for this one, however alike the titles.
        var since = DateTimeOffset.UtcNow.AddMinutes(-30);

        // A match needs at least one recipient, the same trimmed title ignoring case, and a
        // readable creation time inside the window. If several qualify, the newest is taken.
        var match = ok.Value.Forms
            .Where(f => (f.Counts?.Total ?? 0) > 0)
            .Where(f => string.Equals((f.Title ?? "").Trim(), title, StringComparison.CurrentCultureIgnoreCase))
            .Where(f => ConsentFormat.Instant(f.CreatedAt) is { } at && at >= since)
            .OrderByDescending(f => ConsentFormat.Instant(f.CreatedAt))
            .FirstOrDefault();
        return (true, match);
    }

    [RelayCommand]
    private async Task Cancel()
    {
        // Leaving is not allowed while a send is in flight.
        if (IsSending) return;
        // Discarding typed text or picks asks first.
        if (_created is null && IsDirty && !await Svc.Dialogs.ConfirmAsync(
                Loc.T("consent-admin.new.discard_title"), Loc.T("consent-admin.new.discard_body"),
                Loc.T("consent-admin.new.discard_confirm"), Loc.T("consent-admin.new.discard_keep"),
                destructive: true)) return;
        Leave(created: false);
    }

    private void Leave(bool created = true)
    {
        // With no back history, this goes to the consent list instead.
        if (Svc.Nav.CanGoBack) Svc.Nav.Back();
        else Svc.Nav.GoTo("consent-admin");
        // Cancel passes false, so the callback only runs after a create. It runs after navigating
        // away.
        if (created) _onCreated?.Invoke(_created?.Form);
    }

    #endregion

    protected override async Task LoadAsync()
    {
        OnPropertyChanged(nameof(ShowPeopleSkeleton));

        // People matter most. A parent who cannot be chosen means the form cannot be
        // sent, which is worse than a form sent to someone with no child on it yet.
        var peopleTask = ConsentAdminApi.PeopleAsync();
        var childrenTask = ConsentAdminApi.ChildrenAsync();
        var brandsTask = ConsentAdminApi.BrandsAsync();

        // All three requests run at once. Only the people list is required; children and brands
        // are optional.
        await Task.WhenAll(peopleTask, childrenTask, brandsTask);

        if (peopleTask.Result is not ApiResult<ConsentPeopleResponse>.Ok people)
        {
            // The children and brands results are dropped here, and the picker stays empty.
            ErrorMessage = peopleTask.Result.ErrorMessage;
            OnPropertyChanged(nameof(ShowPeopleSkeleton));
            return;
        }

        if (brandsTask.Result is ApiResult<ConsentBrandsResponse>.Ok brands)
            SetBrands(brands.Value.Brands);

        // Children decide which child each sendable person is tied to. Without them
        // every guardian is still sendable.
        var children = childrenTask.Result is ApiResult<ConsentChildrenResponse>.Ok kids ? kids.Value.Children : null;
        // Without children everyone still loads with no child options, and a warning says why.
        ChildrenWarning = children is null ? Loc.T("consent-admin.new.children_failed") : null;

        // Roles are compared ignoring case, and the first entry of Roles that the person holds
        // becomes their single role here.
        var sendable = people.Value.People
            .Select(p => (Role: Roles.FirstOrDefault(r => p.Roles.Contains(r, StringComparer.OrdinalIgnoreCase)), p))
            .Where(x => x.Role is not null)
            .Select(x => (x.Role!, x.p));
        SetCandidates(sendable, children ?? new List<HubChild>());

        OnPropertyChanged(nameof(ShowPeopleSkeleton));
    }

    private void SetBrands(IEnumerable<HubBrand> brands)
    {
        // The chosen brand survives a reload if it still exists. Otherwise the choice falls back
        // to the "all" entry, whose Id is null, so a null keep matches it directly.
        var keep = Brand?.Id;
        while (Brands.Count > 1) Brands.RemoveAt(1);
        foreach (var brand in brands.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
            Brands.Add(new BrandOption(brand.Id, brand.Name));

        Brand = Brands.FirstOrDefault(x => x.Id == keep) ?? Brands[0];
        OnPropertyChanged(nameof(ShowBrandFilter));
    }

    private void SetCandidates(IEnumerable<(string Role, HubPerson Person)> people, IEnumerable<HubChild> children)
    {
        // Which active children each guardian is the grown-up for. A child can name
        // two guardians, so the same pair may sit under both parents — that is right,
        // it has to go out twice (one response per person), so no de-duplication
        // across guardians.
        var byGuardian = new Dictionary<string, List<ChildOption>>();
        // Children are sorted by name before grouping, so each guardian's child options come out
        // in name order, and the first option used as a fallback is the first name alphabetically.
        // Inactive children are never offered.
        foreach (var ch in children.Where(ch => ch.IsActive).OrderBy(ch => ch.Name, StringComparer.CurrentCultureIgnoreCase))
            foreach (var g in ch.Guardians ?? new List<HubGuardian>())
            {
                if (string.IsNullOrEmpty(g.UserId)) continue;
                if (!byGuardian.TryGetValue(g.UserId, out var list)) byGuardian[g.UserId] = list = new();
                // Keeps one entry per child under a guardian, even if the child lists the same
                // guardian more than once.
                if (!list.Any(x => x.Id == ch.Id)) list.Add(new ChildOption(ch.Id, ch.Name));
            }

        // Brand names come from Brands, so SetBrands has to run before this; when brands failed to
        // load, every candidate's brand name is null.
        var brandNames = Brands.Where(x => x.Id is not null).ToDictionary(x => x.Id!, x => x.Name);
        // Who was already ticked survives, with the child picked for them.
        var previous = _candidates.Where(x => x.IsSelected).ToDictionary(x => x.UserId, x => x.ChildId);
        // People without a user id are dropped. A user id listed more than once keeps only its
        // first entry, and so its first role.
        _candidates = people
            .Where(p => !string.IsNullOrEmpty(p.Person.UserId))
            .GroupBy(p => p.Person.UserId!)
            .Select(g => g.First())
            .Select(p => new RecipientCandidate(
                p.Person.UserId!, p.Person.Name, p.Person.Email, p.Person.PhoneNumber, p.Role,
                p.Person.BrandId, p.Person.BrandId is not null && brandNames.TryGetValue(p.Person.BrandId, out var brand) ? brand : null,
                byGuardian.TryGetValue(p.Person.UserId!, out var kids) ? kids : new(),
                OnCandidateChanged))
            .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Selected still holds the candidate objects being replaced; it is built again from the
        // new ones below.
        Selected.Clear();
        // Earlier picks keep their child, or fall back to the first one.
        foreach (var c in _candidates.Where(c => previous.ContainsKey(c.UserId)))
        {
            // Falls back to the first child if the old one is gone, or to no child when the person
            // has none.
            c.SelectedChild = c.ChildOptions.FirstOrDefault(o => o.Id == previous[c.UserId]) ?? c.ChildOptions.FirstOrDefault();
            c.IsSelected = true;
        }

        PeopleLoaded = true;
        OnPropertyChanged(nameof(RoleAllText));
        OnPropertyChanged(nameof(RoleParentText));
        OnPropertyChanged(nameof(RoleExternalText));
        OnPropertyChanged(nameof(ShowNoPeople));
        ApplyPeopleFilter();
    }

    partial void OnRoleFilterChanged(string value) { ApplyPeopleFilter(); OnPropertyChanged(nameof(RoleAll)); OnPropertyChanged(nameof(RoleParent)); OnPropertyChanged(nameof(RoleExternal)); }
    partial void OnPeopleSearchChanged(string value) => ApplyPeopleFilter();
    partial void OnBrandChanged(BrandOption? value)
    {
        // Put back to the "all" entry, which always exists. Setting Brand here fires this handler
        // again with a value, and that call runs the filter.
        if (value is null) { Brand = Brands.FirstOrDefault(); return; }
        ApplyPeopleFilter();
    }

    private void ApplyPeopleFilter()
    {
        var term = PeopleSearch.Trim();
        Visible.Clear();
        foreach (var candidate in _candidates)
        {
            // Filter values match the strings in Roles, plus "all".
            if (RoleFilter != "all" && candidate.Role != RoleFilter) continue;
            // A null brand Id means every brand. Once a brand is chosen, candidates with no brand
            // are hidden.
            if (Brand?.Id is { } brand && candidate.BrandId != brand) continue;
            if (!candidate.Matches(term)) continue;
            Visible.Add(candidate);
        }
        OnPropertyChanged(nameof(ShownText));
        OnPropertyChanged(nameof(ShowNoMatches));
        OnPropertyChanged(nameof(CanSelectAllShown));
    }

    private void OnCandidateChanged(RecipientCandidate c)
    {
        // The Contains check keeps a candidate from being added twice; removing one that is not
        // there does nothing.
        if (c.IsSelected && !Selected.Contains(c)) Selected.Add(c); else if (!c.IsSelected) Selected.Remove(c);
        foreach (var p in new[] { nameof(SelectedHeading), nameof(HasSelected), nameof(NoneSelected), nameof(CanSend), nameof(Blocker), nameof(HasBlocker), nameof(Summary), nameof(SendText), nameof(TextedCount), nameof(HasRecipientsError), nameof(CanSelectAllShown) })
            OnPropertyChanged(p);
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // `HasBlocker` follows `Blocker`, and the skeleton follows loading.
        if (e.PropertyName == nameof(Blocker)) OnPropertyChanged(nameof(HasBlocker));
        if (e.PropertyName == nameof(IsLoading)) OnPropertyChanged(nameof(ShowPeopleSkeleton));
    }

    public override void ApplyDesignData()
    {
        // The scenario to show is picked with CONSENT_ADMIN_DESIGN.
        static HubChild C(string i, string name, params string[] guardians) => new()
        {
            Id = i, DisplayName = name, Status = "active",
            Guardians = guardians.Select(k => new HubGuardian { UserId = k, Relation = "parent" }).ToList(),
        };

        SetBrands(new[] { new HubBrand { Id = "b1", Name = "Eltador Education Group" }, new HubBrand { Id = "b2", Name = "Eltador Demo" } });

        var parents = new[]
        {
            P("p1", "Hannah Thompson", "hannah.t@example.com", "07700 900123"),
            P("p2", "Imran Khan", "imran.khan@example.com", "07700 900123"),
            P("p3", "Claire Morgan", "claire.morgan@example.com", null),
            P("p4", "Priya Patel", "priya.p@example.com", "07700 900123"),
            P("p5", "Gareth Hughes", "g.hughes@example.com", "07700 900123"),
            P("p6", "Sophie Bennett", "sophie.bennett@example.com", "07700 900123"),
            P("p7", "Laura Clarke", "laura.c@example.com", "07700 900123"),
            P("p8", "Dan Fletcher", "dan.fletcher@example.com", null),
            P("p9", "Megan Walsh", "megan.walsh@example.com", "07700 900123"),
            P("p10", "Tom Harrison", "tom.h@example.com", "07700 900123"),
            P("p11", "Nadia Rahman", "nadia.rahman@example.com", "07700 900123"),
        };
        var external = new[]
        {
            P("e1", "Dr Rhiannon Price", "r.price@example.org", null),
            P("e2", "Marcus Webb (SENCo)", "m.webb@example.org", "07700 900123"),
        };

        var children = new[]
        {
            C("c1", "Ava Thompson", "p1"), C("c2", "Leo Thompson", "p1"),
            C("c3", "Oliver Khan", "p2", "e1"), C("c4", "Isla Morgan", "p3"),
            C("c5", "Maya Patel", "p4"), C("c6", "Freya Hughes", "p5"),
            C("c7", "Noah Bennett", "p6"), C("c8", "Maisie Clarke", "p7"),
            C("c9", "Arlo Fletcher", "p8", "e2"), C("c10", "Poppy Walsh", "p9"),
            C("c11", "Jude Harrison", "p10"), C("c12", "Ivy Rahman", "p11"),
        };
        SetCandidates(parents.Select(p => ("parent", p)).Concat(external.Select(p => ("external", p))), children);

        // "blank" shows only the people, "invalid" shows the errors of an empty form, "error"
        // fills the form and also shows a send error, and any other value shows the filled form.
        var scenario = Environment.GetEnvironmentVariable("CONSENT_ADMIN_DESIGN");
        if (scenario == "blank") return;
        if (scenario == "invalid") { Attempted = true; return; }

        FormTitle = "Trip to Hollins Farm";
        FormBody = """
            On Thursday 16 October we're taking the Robins group to Hollins Farm for the morning. We'll travel by minibus, leaving at 9:15 and back in time for lunch.

            The children will feed the lambs, see the tractors and have a snack in the barn. Staff ratio on the day is 1:3.

            Please let us know that your child can come, and tell us about anything we should know — allergies, travel sickness, or a comforter they'll want to bring.
            """;
        Deadline = InDays(14).ToDateTime(TimeOnly.MinValue);

        // e1 is a listed guardian of c3, so this external contact is tied to that child.
        foreach (var id in new[] { "p1", "p2", "p4", "e1" })
            _candidates.First(c => c.UserId == id).IsSelected = true;

        // The second child on the first parent's form: a parent who can be tied to more than one.
        var hannah = _candidates.First(c => c.UserId == "p1");
        // p1's two children sort to Ava then Leo, so index 1 picks Leo.
        hannah.SelectedChild = hannah.ChildOptions[1];
        var imran = _candidates.First(c => c.UserId == "p2");
        imran.SelectedChild = imran.ChildOptions[1];

        if (scenario == "error") SendError = "Reviewer mode — this action is disabled in the demo.";
    }

    /// <summary>
    /// Every design person belongs to brand b1, and has the sample phone number unless one is
    /// given.
    /// </summary>
    internal static HubPerson P(string id, string name, string email, string? phone = "07700 900123") =>
        new() { UserId = id, FullName = name, Email = email, PhoneNumber = phone, BrandId = "b1" };
}
