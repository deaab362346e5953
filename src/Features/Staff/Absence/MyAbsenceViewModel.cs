using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Platform.Desktop;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Staff.Absence;

/// <summary>
/// Staff Portal → <c>my-absence</c>: the signed-in staff member's own absence record —
/// every kind they have asked for, with its dates, days and status, filed straight from the form.
/// Both sides of it: the form on the left to file a new request and the list on the
/// right of requests already in (pending, approved, approved with guidance or denied,
/// their dates, days, the HR note, status swatch and a cancel on pending ones).
/// Reached from the Staff Portal hub's "My absence" card. The page asks for a reauth
/// when it first loads, and one unlock covers the list and the form for the life of
/// this page instance. The API: <c>GET /staff/me/absence-requests</c> +
/// <c>POST /staff/me/absence-request</c>, reached as the signed-in user.
/// </summary>
[NavFeature("my-absence", TitleKey = "staff-absence.nav", Icon = "CalendarAccountOutline",
    Section = NavSection.Account, Order = 60, Roles = new[] { "staff", "hr" })]
public sealed partial class MyAbsenceViewModel : PageViewModel
{
    private const string CacheKey = "staff-absence.mine";
    private const int MaxSickDays = 5;

    /// <summary>One reauth leaves the record open for the rest of this page instance.</summary>
    private bool _unlocked;
    private IDisposable? _live;
    private IDisposable? _captureShield;

    [ObservableProperty] private bool _isLocked;
    [ObservableProperty] private string? _staleNote;

    protected override string TitleKey => "staff-absence.title";
    public override string Subtitle => Loc.T("staff-absence.subtitle");

    // ── The form ────────────────────────────────────────────────────────────
    public ObservableCollection<KindOption> Kinds { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSickness), nameof(ShowDates), nameof(HasKind),
        nameof(HelperText), nameof(ReasonCounter), nameof(ReasonMet), nameof(ShowReason), nameof(CanHalfDay), nameof(Summary))]
    private AbsenceKind? _selectedKind;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanHalfDay), nameof(Summary))] private DateTime? _startDate;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanHalfDay), nameof(Summary))] private DateTime? _endDate;

    /// <summary>Moving the start past the end pulls the end along with it.</summary>
    partial void OnStartDateChanged(DateTime? value)
    {
        // This keeps end at or after start only when the start moves. An end typed before the
        // start is still caught on submit.
        if (value is DateTime start && EndDate is DateTime end && end < start)
            EndDate = start;
    }

    public DateTime FirstAllowedDate => Today;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))] private bool _isHalfDay;
    /// <summary>Morning first: the first half of the working day.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HalfDayAm), nameof(Summary))] private bool _halfDayPm;
    // The inverse of HalfDayPm. With HalfDayPm false by default, the morning is selected.
    public bool HalfDayAm { get => !HalfDayPm; set => HalfDayPm = !value; }

    /// <summary>The days-off options a sickness has; the highlighted one is <see cref="SickDays"/>.</summary>
    public ObservableCollection<SickDayOption> SickDayOptions { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))] private int _sickDays = 1;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ReasonCounter), nameof(ReasonMet))] private string _reason = "";
    [ObservableProperty] private string? _formError;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SubmitCommand)), NotifyPropertyChangedFor(nameof(SubmitLabel))]
    private bool _isSubmitting;

    /// <summary>Picking a kind is what reveals its form — the sickness questions aren't shown before one is chosen.</summary>
    public bool HasKind => SelectedKind != null;

    public bool IsSickness => SelectedKind?.IsSickness ?? false;

    public bool ShowDates => SelectedKind is { IsSickness: false };

    public bool ShowReason => SelectedKind is { IsSickness: false };

    /// <summary>The action's own example, behind the focused reason box.</summary>
    public string HelperText => SelectedKind is { } kind ? Loc.T(kind.HelperKey) : "";

    public bool CanHalfDay
    {
        get
        {
            // ShowDates is false for sickness, so a sickness never offers a half day.
            if (!ShowDates || StartDate == null) return false;
            var start = StartDate.Value;
            // A half day needs a single-day range. An empty end counts as the same day as the
            // start.
            return EndDate == null || EndDate.Value.Date == start.Date;
        }
    }

    /// <summary>Whether the reason is long enough for the chosen kind.</summary>
    public bool ReasonMet => SelectedKind is not { } kind || Reason.Trim().Length >= kind.MinReason;

    // The counter shows only for kinds that demand a minimum reason length.
    public string ReasonCounter => SelectedKind is { MinReason: > 0 } kind
        ? Loc.T("staff-absence.form.reason_counter", Reason.Trim().Length, kind.MinReason) : "";

    public string SubmitLabel => Loc.T(IsSubmitting ? "staff-absence.form.sending" : "staff-absence.form.send");

    public string Summary
    {
        get
        {
            if (SelectedKind == null) return "";
            var (start, end) = Range();
            // A range with a missing or reversed end shows no summary.
            if (start == null || end == null || end < start) return "";
            var dates = start == end
                ? $"{Formats.Weekday(start.Value, true)} {Formats.DayMonth(start.Value)}"
                : $"{Formats.Weekday(start.Value, true)} {Formats.DayMonth(start.Value)} – " +
                  $"{Formats.Weekday(end.Value, true)} {Formats.DayMonth(end.Value)}";
            if (IsHalfDay && CanHalfDay)
                return Loc.T("staff-absence.form.summary_half",
                    dates, Loc.T(HalfDayPm ? "staff-absence.form.pm" : "staff-absence.form.am"));
            // This can be 0 when the whole range falls on a weekend, which takes the plural
            // wording.
            var days = WorkingDays(start.Value, end.Value);
            return Loc.T(days == 1 ? "staff-absence.form.summary_one" : "staff-absence.form.summary", dates, days);
        }
    }

    // ── The list ────────────────────────────────────────────────────────────
    public ObservableCollection<AbsenceRow> Requests { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPending))]
    private string _pendingCount = "0";   // computed from the loaded list
    [ObservableProperty] private string _takenThisYear = "0";
    [ObservableProperty] private string _sickThisYear = "0";
    [ObservableProperty] private string _listCaption = "";

    public bool HasPending => PendingCount != "0";

    /// <summary>Plays while the list first loads and nothing is shown yet.</summary>
    public bool ShowLoading => IsLoading && !HasRequests;

    public bool HasRequests => Requests.Count > 0;

    public MyAbsenceViewModel()
    {
        foreach (var kind in AbsenceKind.Requestable) Kinds.Add(new KindOption(kind, Choose));
        // The options run from 1 to 5, with 1 highlighted to match SickDays' starting value.
        foreach (var d in Enumerable.Range(1, MaxSickDays))
            SickDayOptions.Add(new SickDayOption(d, ChooseSickDays) { IsSelected = d == 1 });
        PropertyChanged += (_, e) =>
        {
            // IsLoading belongs to the base page, so the change is relayed here by hand for
            // ShowLoading.
            if (e.PropertyName == nameof(IsLoading)) OnPropertyChanged(nameof(ShowLoading));
        };
    }

    /// <summary>
    /// "Today" as the form sees it — in design mode today is pinned to the same date the demo rows
    /// orbit rather than the render machine's clock.
    /// </summary>
    private static DateTime Today
        => DesignMode ? DesignToday : Formats.Today;

    private void Choose(AbsenceKind kind)
    {
        SelectedKind = kind;
        foreach (var option in Kinds) option.IsSelected = option.Kind == kind;
        FormError = null;
        // A start already chosen is kept when switching between kinds.
        if (StartDate == null && !kind.IsSickness) StartDate = Today;   // the usual day to pick first
    }

    private void ChooseSickDays(int n)
    {
        SickDays = n;
        foreach (var option in SickDayOptions) option.IsSelected = option.Days == n;
    }

    /// <summary>
    /// The request's range as dates — validation and the summary read this, never the raw fields.
    /// </summary>
    private (DateTime? start, DateTime? end) Range() => IsSickness
        // The sickness tile has no date fields: it runs from today for the chosen number of days.
        ? (Today, Today.AddDays(SickDays - 1))
        : (StartDate?.Date, (EndDate ?? StartDate)?.Date);

    /// <summary>Working days are Monday–Friday.</summary>
    private static int WorkingDays(DateTime start, DateTime end)
    {
        var days = 0;
        // Both ends are inclusive and only Saturday and Sunday are skipped. Friday to Monday gives
        // 2, a Saturday-to-Sunday range gives 0, and end before start gives 0.
        for (var day = start; day <= end; day = day.AddDays(1))
            if (day.DayOfWeek is not DayOfWeek.Saturday and not DayOfWeek.Sunday) days++;
        return days;
    }

    [RelayCommand]
    private void ClearForm()
    {
        SelectedKind = null;
        foreach (var option in Kinds) option.IsSelected = false;
        StartDate = null; EndDate = null; IsHalfDay = false; HalfDayPm = false;
        Reason = ""; FormError = null;
        // This resets both the value and the highlighted tile to 1.
        ChooseSickDays(1);
    }

    private bool CanSubmit() => !IsSubmitting;

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task Submit()
    {
        var kind = SelectedKind;
        if (kind == null) { FormError = Loc.T("staff-absence.form.err_type"); return; }
        var (startDate, endDate) = Range();
        if (startDate is not DateTime start || endDate is not DateTime end)
        { FormError = Loc.T("staff-absence.form.err_dates"); return; }
        if (end < start) { FormError = Loc.T("staff-absence.form.err_order"); return; }
        // Requests may not start before today.
        if (start < Today) { FormError = Loc.T("staff-absence.form.err_past"); return; }

        // Trimmed before measuring, and the half-day prefix is added only after this check.
        // Neither whitespace nor the prefix counts toward MinReason.
        var reason = Reason.Trim();
        if (reason.Length < kind.MinReason)
        { FormError = Loc.T("staff-absence.form.err_reason", kind.MinReason, reason.Length); return; }

        // Half a day is stored as a line that opens the reason, so the half-day choice is folded in here.
        if (!kind.IsSickness && IsHalfDay && CanHalfDay)
            reason = Loc.T(HalfDayPm ? "staff-absence.form.half_prefix_pm" : "staff-absence.form.half_prefix_am") + " " + reason;

        var staff = Auth.UserId;
        if (string.IsNullOrEmpty(staff))
        { FormError = Loc.T("staff-absence.form.err_signed_out"); return; }

        FormError = null;
        // Validation still runs in design mode, but nothing is sent.
        if (DesignMode) return;   // the form looks filled in; nothing real is filed from the render machine's design data
        IsSubmitting = true;
        try
        {
            // Dates go out in invariant yyyy-MM-dd whatever the UI culture. A sickness sends
            // SickDays and no reason. Other kinds send SickDays as null, and an empty reason as
            // null.
            var error = (await AbsenceApi.CreateAsync(new AbsenceInsert
            {
                StaffId = staff, StartDate = start.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                EndDate = end.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                Type = kind.Key,
                Reason = kind.IsSickness || reason.Length == 0 ? null : reason,
                SickDays = kind.IsSickness ? SickDays : null,
            })).ErrorMessage;
            // On failure the form stays filled so the request can be resent as is.
            if (error != null) { FormError = error; return; }

            // Plain copy for the phone's lock screen, never a name or the reason.
            _ = AbsenceApi.NotifyHrAsync(Loc.T("staff-absence.push.title"),
                Loc.T("staff-absence.push.body", Loc.T(kind.LabelKey), Formats.Date(start), Formats.Date(end)));

            Toast.Show(Loc.T("staff-absence.form.sent"), ToastKind.Success);
            // Cleared before the reload, so a reload failure still leaves an empty form. The
            // finally re-enables submit either way.
            ClearForm();              // the form empties for the next request
            await ReloadAsync();
        }
        finally { IsSubmitting = false; }
    }

    protected override async Task LoadAsync()
    {
        // One reauth covers the list and the form for this page instance.
        if (!_unlocked)
        {
            // A refused reauth leaves the page locked and loads nothing. _unlocked stays false, so
            // the next load asks again.
            if (!await Reauth.RequireAsync("absence", Loc.T("staff-absence.reauth.reason")))
            { IsLocked = true; return; }
            _unlocked = true;
            IsLocked = false;
        }
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // Without this the GETs fail opaquely and the list would sit empty.
        var staff = Auth.UserId;
        if (string.IsNullOrEmpty(staff))
        { ErrorMessage = Loc.T("staff-absence.form.err_signed_out"); return; }

        var res = await AbsenceApi.MineAsync(staff);
        if (res.ValueOrDefault is { } fresh)
        {
            ErrorMessage = null; StaleNote = null;
            // Only a successful answer is cached, so the cache always holds the last good list.
            Cache.Save(CacheKey, fresh);
            Fill(fresh);
            return;
        }
        // The cache stands in only when nothing is shown yet. A failed refresh leaves the rows
        // already on screen rather than swapping in an older saved copy.
        if (Requests.Count == 0 && Cache.TryLoad<List<AbsenceRequest>>(CacheKey) is { } stale)
        {
            // With no recorded save time, the note falls back to the wording without a time.
            StaleNote = Cache.SavedAt(CacheKey) is DateTime savedAt
                ? Loc.T("staff-absence.stale", Formats.DateAndTime(savedAt))
                : Loc.T("staff-absence.stale_unknown");

            Fill(stale);
        }
        // Set even when cached rows were filled, so the stale note and the error show together.
        ErrorMessage = res.ErrorMessage;
    }

    private void Fill(IEnumerable<AbsenceRequest> rows)
    {
        // Materialised once because the rows are enumerated for the sort and for every count.
        var all = rows.ToList();
        // Rows are rebuilt from scratch on each fill. The ordinal sort on StartDate below gives
        // date order only while dates are yyyy-MM-dd text, the form the insert sends.
        // OrderByDescending on the bool puts pending (true) ahead of the rest.
        Requests.Clear();
        // Needing the answer before the ones already decided, latest start first.
        foreach (var row in all.OrderByDescending(x => x.Status == "pending")
                               .ThenByDescending(x => x.StartDate, StringComparer.Ordinal))
            Requests.Add(new AbsenceRow(row, CancelAsync));
        // Strip counts read off the rows themselves, so a row never disagrees with its own strip.
        var year = Today.Year;
        PendingCount = all.Count(x => x.Status == "pending").ToString(System.Globalization.CultureInfo.CurrentCulture);
        // Only approved rows (with or without guidance) whose start falls in the current year
        // count. A start date that Parse can't read yields null, never equals the year, and so
        // drops out.
        var decided = all.Where(x => x.Status is "approved" or "approved_with_guidance" && AbsenceRow.Parse(x.StartDate)?.Year == year).ToList();
        // Split on Describe's category rather than the raw Type key, so the taken and sick totals
        // use the same grouping as the rows.
        TakenThisYear = decided.Where(x => AbsenceRow.Describe(x.Type) != "sickness").Sum(AbsenceRow.DaysOf)
            .ToString(System.Globalization.CultureInfo.CurrentCulture);
        SickThisYear = decided.Where(x => AbsenceRow.Describe(x.Type) == "sickness").Sum(AbsenceRow.DaysOf)
            .ToString(System.Globalization.CultureInfo.CurrentCulture);
        ListCaption = Loc.T(all.Count == 1 ? "staff-absence.list.count_one" : "staff-absence.list.count", all.Count);
        IsEmpty = all.Count == 0;
        // HasRequests and ShowLoading derive from Requests.Count, which raises no property change
        // of its own.
        OnPropertyChanged(nameof(HasRequests));
        OnPropertyChanged(nameof(ShowLoading));
    }

    private async Task CancelAsync(AbsenceRow row)
    {
        // Only pending rows can be cancelled. This guards against a stale button.
        if (!row.CanCancel) return;
        if (!await Dialogs.ConfirmAsync(Loc.T("staff-absence.cancel.title"),
            Loc.T("staff-absence.cancel.body", row.KindLabel, row.Dates),
            Loc.T("staff-absence.cancel.confirm"), Loc.T("staff-absence.cancel.keep"), destructive: true)) return;
        // Read before the request is launched, so a sign-out landing mid-flight can't change whose request it is.
        string? actorId = DesignMode ? null : Auth.UserId;
        // Design mode yields a null actor and stops here, so a demo row is never cancelled. A
        // signed-out user also stops silently.
        if (string.IsNullOrEmpty(actorId)) return;
        // Busy is cleared in the finally whatever the outcome.
        row.IsBusy = true;
        try
        {
            var res = await AbsenceApi.CancelAsync(row.Id, actorId);
            if (res.ErrorMessage is { } error) { Toast.Show(error, ToastKind.Error); return; }
            // The guarded write answers with the record itself; an empty answer means it's already past pending,
            // and the list is stale, so it reloads rather than pretending.
            if (res.ValueOrDefault is not { Count: > 0 })
            { Toast.Show(Loc.T("staff-absence.cancel.not_allowed"), ToastKind.Warning); await ReloadAsync(); return; }
            Toast.Show(Loc.T("staff-absence.cancel.done"), ToastKind.Success);
            await ReloadAsync();
        }
        finally { row.IsBusy = false; }
    }

    public override void OnActivated()
    {
        // The null check keeps a second activation from stacking another request. Design mode
        // never requests capture protection.
        if (!DesignMode && _captureShield == null)
            _captureShield = CaptureProtection.Request();

        // Only while the tab is open; a refresh that lands mid-submit would make the form flicker closed under the finger.
        _live ??= Realtime.Subscribe("absence_requests", () => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Posted to the UI thread because Requests is a bound collection. No reload runs while
            // the page is still locked or a submit is in flight.
            if (_unlocked && !IsSubmitting) _ = ReloadAsync();
        }));
    }

    public override void OnDeactivated()
    {
        // Both handles are nulled so the next OnActivated subscribes and requests protection
        // again.
        _captureShield?.Dispose();
        _captureShield = null;
        _live?.Dispose(); _live = null;
        // Deliberately not re-locked here: the unlock lasts for the page instance's lifetime.
    }

    /// <summary>Stage-render sample: a filled list and a form already in progress.</summary>
    public override void ApplyDesignData()
    {
        // Set so the demo list shows without a reauth prompt.
        _unlocked = true;   // the stage fakes the reauth; the list below is the stand-in it releases
        var iso = System.Globalization.CultureInfo.InvariantCulture;
        string D(int days) => DesignToday.AddDays(days).ToString("yyyy-MM-dd", iso);
        Fill(new[]
        {
            // Pending with its longer note on, and one waiting on an answer.
            new AbsenceRequest { Id = "a1", Type = "holiday", Status = "pending", StartDate = D(27), EndDate = D(31),
                Reason = "Half-term week with the family — we have booked a cottage in the Lake District and the children are off school the same week.",
                CreatedAt = DateTimeOffset.UtcNow.AddHours(-3) },
            new AbsenceRequest { Id = "a2", Type = "other", Status = "pending", StartDate = D(9), EndDate = D(9),
                Reason = "[Half day — afternoon] Graduation ceremony for my sister at the university, which starts at 1pm.",
                CreatedAt = DateTimeOffset.UtcNow.AddDays(-1) },
            // The decided statuses, some with an HR note.
            new AbsenceRequest { Id = "a3", Type = "sickness", Status = "approved", StartDate = D(-12), EndDate = D(-11), SickDays = 2,
                CreatedAt = DateTimeOffset.UtcNow.AddDays(-12), DecidedAt = DateTimeOffset.UtcNow.AddDays(-12) },
            new AbsenceRequest { Id = "a4", Type = "holiday", Status = "approved_with_guidance", StartDate = D(-40), EndDate = D(-36),
                Reason = "Summer break abroad visiting grandparents in Portugal for a family birthday, flights already paid for.",
                GuidanceNote = "Approved — please hand over the Willow Room planning to Jordan before you go.",
                CreatedAt = DateTimeOffset.UtcNow.AddDays(-70), DecidedAt = DateTimeOffset.UtcNow.AddDays(-68) },
            new AbsenceRequest { Id = "a5", Type = "family_emergency", Status = "denied", StartDate = D(-55), EndDate = D(-55),
                Reason = "Boiler repair — engineer can only come on the Tuesday morning.",
                GuidanceNote = "We're short that morning — could the engineer come after 3pm instead?",
                CreatedAt = DateTimeOffset.UtcNow.AddDays(-58), DecidedAt = DateTimeOffset.UtcNow.AddDays(-57) },
            // An old row in the database's own vocabulary: the renamed kind, and no note at all.
            new AbsenceRequest { Id = "a6", Type = "sick", Status = "approved", StartDate = D(-120), EndDate = D(-120), SickDays = 1,
                CreatedAt = DateTimeOffset.UtcNow.AddDays(-120) },
        });
        // One kind open with its example, so the render leads with an action rather than a blank chooser.
        Choose(AbsenceKind.Holiday);
        StartDate = DesignToday.AddDays(55);
        EndDate = DesignToday.AddDays(57);
        Reason = "Long weekend for my brother's wedding in Cardiff.";
    }

    /// <summary>The day the demo strip centres on. It must stay ahead of the render machine's clock,
    /// because a request may not start in the past.</summary>
    private static readonly DateTime DesignToday = new(2026, 9, 30);
}
