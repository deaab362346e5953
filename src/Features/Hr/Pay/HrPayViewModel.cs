using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Platform.Desktop;
using ZalvoVo.Desktop.Core.Brokers;
using ZalvoVo.Desktop.Core.Http;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Hr.Pay;

/// <summary>Payroll (HR only) — staff list plus salary configuration and adjustments.
/// Lists every staff member with their salary setup; HR can edit a person's rate set-up
/// and view their pay adjustments (bonuses, deductions).
/// Locked until device re-auth succeeds.</summary>
[NavFeature("hr-pay",
    TitleKey = "hr-pay.nav",
    Section = NavSection.People,
    Icon = "CashMultiple",
    Order = 31,
    // Payroll is HR-only — managers don't see it.
    Roles = ["hr", "admin", "support"])]
public sealed partial class HrPayViewModel : PageViewModel
{
    /// <summary>Every row from the last fetch, unfiltered — the search box filters this.</summary>
    private readonly List<HrPayRow> _all = [];

    /// <summary>The last-selected staff, used by <see cref="PreferredSelection"/>.</summary>
    private HrPayRow? _lastSelected;

    /// <summary>Incremented on every (re)load; the load and the salary batch each capture it
    /// up front and re-read it after awaiting, so a refresh that lands mid-flight discards
    /// the older call's results instead of overwriting rows the newer load already replaced.</summary>
    private int _loadGeneration;

    /// <summary>Incremented on every adjustments (re)load; a superseded read is discarded the
    /// same way the salary batch above is, so rapid row changes cannot leak stale entries.</summary>
    private int _adjGeneration;

    /// <summary>Payroll data is sensitive; screen capture is blocked while the page is active,
    /// where the platform supports it.</summary>
    private IDisposable? _captureShield;

    public HrPayViewModel() { }

    [ObservableProperty]
    private bool _isLocked;

    protected override string TitleKey => "hr-pay.title";

    public override string Subtitle => Loc.T("hr-pay.subtitle");

    /// <summary>The header label for the current basis field.
    /// Derived, so it tracks the basis radio's selection without its own parallel state.</summary>
    public string RateFieldLabel =>
        Loc.T("hr-pay.edit.rate", new object[] { HrPayRow.PerUnit(EditBasis?.Value) });

    /// <summary>Staff rows, filtered by <see cref="Query"/>.</summary>
    public ObservableCollection<HrPayRow> Rows { get; } = [];

    [ObservableProperty]
    private string _query = "";

    [ObservableProperty]
    private string _summary = "";

    /// <summary>The pay bases offered by the edit form.</summary>
    public IReadOnlyList<HrPayBasisOption> BasisOptions { get; } = new HrPayBasisOption[]
    {
        new HrPayBasisOption("monthly", Loc.T("hr-pay.basis.monthly")),
        new HrPayBasisOption("hourly", Loc.T("hr-pay.basis.hourly")),
        new HrPayBasisOption("daily", Loc.T("hr-pay.basis.daily")),
    };

    // ---- Selected-staff pay adjustments (read-only) ----

    /// <summary>The selected staff's pay adjustments (bonuses/deductions). Display-only.</summary>
    public ObservableCollection<HrPayAdjustmentRow> Adjustments { get; } = [];

    [ObservableProperty]
    private bool _adjLoading;

    [ObservableProperty]
    private string? _adjError;

    [ObservableProperty]
    private bool _adjEmpty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection)), NotifyPropertyChangedFor(nameof(NoSelection)), NotifyCanExecuteChangedFor(nameof(EditCommand))]
    private HrPayRow? _selectedRow;

    // ---- Edit rates & daily, hours & working days ----

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private bool _isSaving;

    [ObservableProperty]
    private string? _editError;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(RateFieldLabel))]
    private HrPayBasisOption? _editBasis;

    [ObservableProperty]
    private string _editRate = "";

    [ObservableProperty]
    private string _editDaily = "";

    [ObservableProperty]
    private string _editHours = "";

    [ObservableProperty]
    private string _editDays = "";

    [ObservableProperty]
    private bool _editSsp = true;

    [ObservableProperty]
    private string _editName = "";

    /// <summary>Starts an edit of the selected staff member, seeded with their saved settings.</summary>
    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void Edit()
    {
        HrPayRow? row = SelectedRow;
        if (row is null) return;
        HrPaySettings? settings = row.Settings;
        // Trimmed and lower-cased so " Hourly" from the server still matches the "hourly" option.
        string basis = (settings?.PayType ?? "monthly").Trim().ToLowerInvariant();
        // An unexpected basis from the server must not throw out of a command handler —
        // fall back to the first option.
        EditBasis = BasisOptions.FirstOrDefault(o => o.Value == basis) ?? BasisOptions[0];
        // Seeded with invariant formatting, for example 12.6 → "12.60", 107.5 → "107.50".
        EditRate = settings?.PayRate is { } rate ? rate.ToString("0.00", CultureInfo.InvariantCulture) : "";
        EditDaily = settings?.DailyRate is { } daily ? daily.ToString("0.00", CultureInfo.InvariantCulture) : "";
        // "0.##" drops trailing zeros: 8 → "8", 7.5 → "7.5".
        EditHours = settings?.HoursPerDay is { } hours ? hours.ToString("0.##", CultureInfo.InvariantCulture) : "";
        // Five working days and SSP on are the defaults when nothing is saved.
        EditDays = (settings?.DaysPerWeek ?? 5).ToString(CultureInfo.InvariantCulture);
        EditSsp = settings?.SspEnabled ?? true;
        EditName = row.Name;
        EditError = null;
        IsEditing = true;
    }

    [RelayCommand]
    private void CancelEdit()
    {
        // Cancel is ignored mid-save, so the form cannot close while a result is still pending.
        if (IsSaving) return;
        IsEditing = false;
        EditError = null;
    }

    [RelayCommand]
    private async Task Save()
    {
        HrPayRow? row = SelectedRow;
        if (row is null || IsSaving) return;

        // Checks run in order and stop at the first failure, so only one error shows at a time.
        if (!HrPayMoney.TryParse(EditRate, out double rate) || rate < 0)
        {
            EditError = Loc.T("hr-pay.edit.bad_rate");
            return;
        }
        if (!HrPayMoney.TryParse(EditDaily, out double daily) || daily < 0)
        {
            EditError = Loc.T("hr-pay.edit.bad_daily");
            return;
        }
        // Hours must fall in 0 to 24 inclusive. Days on the next check must fall in 1 to 7.
        if (!HrPayMoney.TryParse(EditHours, out double hours) || hours < 0 || hours > 24)
        {
            EditError = Loc.T("hr-pay.edit.bad_hours");
            return;
        }
        if (!int.TryParse(EditDays?.Trim(), out int days) || days is < 1 or > 7)
        {
            EditError = Loc.T("hr-pay.edit.bad_days");
            return;
        }

        // Rates are rounded to two places (12.6049 → 12.6). Hours are kept as entered.
        var settings = new HrPaySettings
        {
            PayType = EditBasis?.Value ?? "monthly",
            PayRate = Math.Round(rate, 2),
            DailyRate = Math.Round(daily, 2),
            HoursPerDay = hours,
            DaysPerWeek = days,
            SspEnabled = EditSsp,
        };

        EditError = null;
        // Design mode applies the edit locally and never calls the API.
        if (DesignMode)
        {
            row.Settings = settings;
            IsEditing = false;
            return;
        }

        IsSaving = true;
        try
        {
            // The row was captured before this await, so the result lands on the person being
            // saved even if the selection moves meanwhile.
            ApiResult<OkResponse> result = await HrPayApi.UpdateSalary(row.UserId, settings);
            if (result.ValueOrDefault is { Ok: true })
            {
                // The row is only updated after the server confirms Ok. A failed save leaves the
                // displayed settings untouched.
                row.Settings = settings;
                // A successful save also counts as a successful load, clearing any earlier failure
                // so Edit is allowed again.
                row.LoadFailed = false;
                row.Loaded = true;
                // The not-set-up count can drop once this person has settings.
                UpdateSummary();
                IsEditing = false;
                Toast.Show(Loc.T("hr-pay.edit.saved", row.Name), ToastKind.Success);
            }
            else
            {
                // Message precedence runs from the server's error field, then the transport error,
                // then the generic text.
                EditError = result.ValueOrDefault?.Error ?? result.ErrorMessage ?? Loc.T("hr-pay.edit.failed");
            }
        }
        catch (Exception ex)
        {
            Log.Error("HrPay save failed", ex);
            EditError = Loc.T("hr-pay.edit.failed");
        }
        finally
        {
            IsSaving = false;
        }
    }

    public override void OnActivated()
    {
        // The null check stops a second activation from requesting a second shield while one is
        // still held.
        if (!DesignMode && _captureShield is null)
            _captureShield = CaptureProtection.Request();
    }

    public override void OnDeactivated()
    {
        _captureShield?.Dispose();
        // Nulled so the next activation requests a fresh shield.
        _captureShield = null;
    }

    // ---- Data ----

    protected override async Task LoadAsync()
    {
        // Taken before re-auth is awaited, so a reload started during the prompt also supersedes
        // this call.
        int gen = ++_loadGeneration;
        // Device biometric/PIN re-auth before payroll data.
        if (!await Reauth.RequireAsync("hr-pay", Loc.T("hr-pay.reauth")))
        {
            // A failed re-auth locks the page and drops any rows from an earlier load, so payroll
            // data does not stay visible.
            IsLocked = true;
            Clear();
            return;
        }
        IsLocked = false;

        Task<ApiResult<HrPayStaffResponse>> staffTask = HrPayApi.ListStaff();
        Task<ApiResult<HrPayBrandsResponse>> brandsTask = HrPayApi.Brands();
        await Task.WhenAll(staffTask, brandsTask);

        // A newer Load() has taken over while we were suspended — do not write into
        // rows/collections the new call is about to (or already did) replace.
        if (gen != _loadGeneration) return;

        ApiResult<HrPayStaffResponse> result = staffTask.Result;
        HrPayStaffResponse? data = result.ValueOrDefault;
        if (data is null)
        {
            // Clearing here stops the previous load's rows from showing under the error.
            ErrorMessage = result.ErrorMessage ?? Loc.T("hr-pay.error.list");
            Clear();
            return;
        }
        // The server may answer with an `error` field — show that message rather than
        // an empty list.
        if (!string.IsNullOrWhiteSpace(data.Error))
        {
            ErrorMessage = data.Error;
            Clear();
            return;
        }

        // Brand ids → names, for each row's per-brand line. Best-effort: no names is fine.
        Dictionary<string, string> nameById = (brandsTask.Result.ValueOrDefault?.Brands ?? [])
            .GroupBy(b => b.Id)
            .ToDictionary(g => g.Key, g => g.First().Name);

        // Remember who's selected before the rows are rebuilt.
        string? keepId = SelectedRow?.UserId;

        _all.Clear();
        foreach (HrPayStaff staff in data.Staff ?? [])
        {
            if (string.IsNullOrWhiteSpace(staff.UserId)) continue;
            // nameById keeps the first name when the brand list repeats an id, so duplicates
            // cannot make ToDictionary throw. An unknown or missing brand id gets the "no brand"
            // label.
            string brand = staff.BrandId is { } id && nameById.TryGetValue(id, out string? bn)
                ? bn
                : Loc.T("hr-pay.no_brand");
            // Settings aren't in the list response — start in "loading" and let the
            // salary calls below fill each row in.
            _all.Add(new HrPayRow(staff, brand));
        }

        ApplyFilter();
        // Rows are new objects after a reload, so the selection is matched by UserId. It falls
        // back to the first row, or null when nothing is left. Changing it also cancels editing
        // and reloads adjustments.
        SelectedRow = Rows.FirstOrDefault(r => r.UserId == keepId) ?? Rows.FirstOrDefault();
        // This runs before any salary has arrived so the count shows at once. The pass after the
        // batch brings it up to date.
        UpdateSummary();

        // Salary config is not in the list response — fetch it per staff member, with
        // bounded concurrency (six in flight) so big staff lists don't burst the API.
        using var gate = new SemaphoreSlim(6);
        // The batch works on a copy of the rows taken now, so it never enumerates _all after a
        // later load or Clear has emptied or rebuilt it.
        await Task.WhenAll(_all.ToList().Select(async row =>
        {
            // Waiting happens outside the try, so Release runs only for a slot that was actually
            // taken. At most six salary reads are in flight at once.
            await gate.WaitAsync();
            try
            {
                ApiResult<HrPaySalaryResponse> salary = await HrPayApi.GetSalary(row.UserId);
                // A refresh superseded this batch mid-flight: drop the result (including
                // this row's per-row error state) rather than marking a row the new load
                // already re-seeded.
                if (gen != _loadGeneration) return;
                HrPaySalaryResponse? info = salary.ValueOrDefault;
                // An error field counts as a failure. A null Settings without an error leaves the
                // row with no saved settings.
                if (info is not null && string.IsNullOrWhiteSpace(info.Error))
                    row.Settings = info.Settings;
                else
                    row.LoadFailed = true;
                // A row counts as loaded even when its read failed. CanEdit still refuses it
                // because LoadFailed is set.
                row.Loaded = true;
            }
            finally
            {
                gate.Release();
            }
        }));
        // One final summary pass keeps the count in step with the (now loaded) settings.
        if (gen == _loadGeneration) UpdateSummary();
        // The selected row's settings have arrived, so Edit may now be allowed.
        EditCommand.NotifyCanExecuteChanged();
    }

    private void Clear()
    {
        _all.Clear();
        // Setting SelectedRow to null also clears the adjustments panel and discards any read
        // still pending.
        Rows.Clear();
        Adjustments.Clear();
        SelectedRow = null;
        NotifyShape();
    }

    /// <summary>Re-filter <see cref="_all"/> into <see cref="Rows"/> against <see cref="Query"/>.</summary>
    private void ApplyFilter()
    {
        // An empty query shows every row. Otherwise a case-insensitive match on name or brand
        // keeps the row.
        string q = Query.Trim();
        List<HrPayRow> filtered = _all.Where(r =>
            q.Length == 0 ||
            r.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            r.BrandName.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();

        Rows.Clear();
        foreach (HrPayRow row in filtered) Rows.Add(row);
        NotifyShape();
    }

    /// <summary>Recompute every computed-property binding that depends on row/error/query state.</summary>
    private void NotifyShape()
    {
        OnPropertyChanged(nameof(ShowTable));
        OnPropertyChanged(nameof(ShowNoMatches));
        OnPropertyChanged(nameof(ShowEmpty));
        OnPropertyChanged(nameof(NoSelection));
        // IsEmpty tracks the unfiltered staff list, not the search results.
        IsEmpty = _all.Count == 0;
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // ShowEmpty depends on IsLoading and ErrorMessage.
        if (e.PropertyName is nameof(IsLoading) or nameof(ErrorMessage))
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(ShowEmpty)));
    }

    private void UpdateSummary()
    {
        int notSet = _all.Count(r => r.IsNotSetUp);
        // An empty staff list gives a blank summary, and exactly one person picks the singular
        // text. With the design roster, 11 staff and 2 not set up give "summary_notset" with 11
        // and 2.
        Summary = _all.Count == 0
            ? ""
            : notSet > 0
                ? Loc.T(_all.Count == 1 ? "hr-pay.summary_one_notset" : "hr-pay.summary_notset", _all.Count, notSet)
                : Loc.T(_all.Count == 1 ? "hr-pay.summary_one" : "hr-pay.summary", _all.Count);
    }

    // ---- State flags ----

    /// <summary>Guards the Edit command: disabled with no selection or until the selected
    /// row's settings have loaded successfully.</summary>
    private bool CanEdit() => SelectedRow is { Loaded: true, LoadFailed: false };

    #region Computed bindings

    public bool HasSelection => SelectedRow is not null;

    /// <summary>The row to select on (re)load: the current selection, else the one last
    /// picked, else the first.</summary>
    public HrPayRow? PreferredSelection =>
        SelectedRow ?? _lastSelected ?? Rows.FirstOrDefault();

    /// <summary>Idle state ("Select a staff member…" prompt): rows loaded, nothing picked.</summary>
    public bool NoSelection => SelectedRow is null && Rows.Count > 0;

    public bool HasQuery => Query.Length > 0;
    /// <summary>
    /// Keyed on _all rather than Rows, so the table area stays up (showing "no matches") when the
    /// search hides every row.
    /// </summary>
    public bool ShowTable => !IsLocked && _all.Count > 0;
    public bool ShowNoMatches => ShowTable && Rows.Count == 0;
    /// <summary>
    /// Loading and error states take priority, so a failed fetch shows its error, not the empty
    /// state.
    /// </summary>
    public bool ShowEmpty => !IsLocked && !IsLoading && ErrorMessage is null && _all.Count == 0;
    #endregion

    #region Property changed handlers

    partial void OnIsLockedChanged(bool value) => NotifyShape();

    partial void OnQueryChanged(string value)
    {
        ApplyFilter();
        OnPropertyChanged(nameof(HasQuery));
    }

    /// <summary>Editing state unwinds on a selection change, and the adjustments panel
    /// reloads for the new selection.</summary>
    partial void OnSelectedRowChanged(HrPayRow? value)
    {
        // Remember who was on screen for PreferredSelection.
        if (value is not null) _lastSelected = value;
        // Avoid mixing one staff member's rates with another person's edit box. There is
        // no "view mode" for pay — the fields show saved values until Edit is pressed.
        IsEditing = false;
        // The task is not awaited. Overlapping calls are sorted out by the adjustments generation
        // check.
        _ = LoadAdjustmentsAsync(value);
    }

    [RelayCommand]
    private void ClearSearch() => Query = "";

    #endregion

    #region Adjustments
    /// <summary>Loads the selected staff's pay adjustments (bonuses/deductions). Clears the
    /// panel when there's no selection. A superseded read is discarded — rapid row changes
    /// mustn't leak another staff member's history.</summary>
    private async Task LoadAdjustmentsAsync(HrPayRow? row)
    {
        // Bumped before anything else, so an older read still awaiting sees it is stale and
        // touches neither the list nor the flags.
        int gen = ++_adjGeneration;
        // Cleared straight away, so the previous person's entries never sit under the new
        // selection while the read is pending.
        Adjustments.Clear();
        AdjError = null;
        AdjEmpty = false;

        if (row is null)
        {
            AdjLoading = false;
            return;
        }

        if (DesignMode)
        {
            AdjLoading = false;
            // Ids are handed out in roster order, so "s0" is the first design staff member and the
            // only one with history.
            if (row.UserId == "s0")
                foreach (HrPayAdjustment adjustment in _designAdjustments)
                    Adjustments.Add(new HrPayAdjustmentRow(adjustment));
            AdjEmpty = Adjustments.Count == 0;
            return;
        }

        AdjLoading = true;
        try
        {
            ApiResult<List<HrPayAdjustment>> result = await HrPayApi.Adjustments(row.UserId);
            if (gen != _adjGeneration) return;
            List<HrPayAdjustment>? list = result.ValueOrDefault;
            if (list is not null)
            {
                foreach (HrPayAdjustment adjustment in list)
                    Adjustments.Add(new HrPayAdjustmentRow(adjustment));
                AdjEmpty = Adjustments.Count == 0;
            }
            else
            {
                // Failure → error state, never the "none logged" empty state.
                AdjError = result.ErrorMessage ?? Loc.T("hr-pay.adj.error");
            }
        }
        catch (Exception ex)
        {
            Log.Error("HrPay adjustments failed", ex);
            // Only the current call may set the error or clear the spinner. A superseded call
            // leaves both to the newer one.
            if (gen == _adjGeneration)
                AdjError = Loc.T("hr-pay.adj.error");
        }
        finally
        {
            if (gen == _adjGeneration) AdjLoading = false;
        }
    }

    /// <summary>
    /// Re-run this panel's load for the currently selected staff member.
    /// </summary>
    [RelayCommand]
    private Task RetryAdjustments() => LoadAdjustmentsAsync(SelectedRow);
    #endregion

    #region Design data

    /// <summary>Adjustment history shown for the first design-time staff member.</summary>
    private readonly List<HrPayAdjustment> _designAdjustments = [];

    /// <summary>Design-time roster of eleven staff with monthly, hourly and daily pay bases,
    /// two of them not set up, plus a short example adjustment history for the first.</summary>
    public override void ApplyDesignData()
    {
        (string name, string brand, string? payType, double rate, double daily, double hours, int days, bool ssp)[] roster =
        [
            ("Ava Thompson", "Willow Room Nursery", "monthly", 2150, 107.50, 8, 5, true),
            ("Oliver Khan", "Willow Room Nursery", "hourly", 12.60, 0, 7.5, 4, true),
            ("Maya Patel", "Oak Tree Forest School", "monthly", 2420, 121.00, 8, 5, true),
            ("Leo Bennett", "Oak Tree Forest School", "daily", 118, 118, 8, 3, false),
            ("Isla Morgan", "Willow Room Nursery", null, 0, 0, 0, 5, true),
            ("Noah Clarke", "Harbour Lights SEND Hub", "hourly", 13.15, 0, 6, 5, true),
            ("Freya Walsh", "Harbour Lights SEND Hub", "monthly", 1980, 99, 7.5, 5, true),
            ("Arjun Mehta", "Oak Tree Forest School", "hourly", 12.21, 0, 5, 3, true),
            ("Grace O'Neill", "Willow Room Nursery", "monthly", 2275, 113.75, 8, 5, true),
            ("Theo Richards", "Harbour Lights SEND Hub", null, 0, 0, 0, 5, true),
            ("Poppy Hughes", "Willow Room Nursery", "hourly", 11.95, 0, 8, 2, true),
        ];

        _designAdjustments.Clear();
        _designAdjustments.AddRange(
        [
            new HrPayAdjustment { Id = "a1", Amount = 150, PeriodMonth = "2026-09-01", Reason = "Level 3 qualification bonus" },
            new HrPayAdjustment { Id = "a2", Amount = -42.50, PeriodMonth = "2026-08-01", Reason = "Unpaid half day (12 Aug)" },
            new HrPayAdjustment { Id = "a3", Amount = 60, PeriodMonth = "2026-07-01", Reason = "Summer holiday club cover" },
            new HrPayAdjustment { Id = "a4", Amount = 25, PeriodMonth = "2026-05-01", Reason = null },
        ]);

        _all.Clear();
        int i = 0;
        foreach ((string name, string brand, string? payType, double rate, double daily, double hours, int days, bool ssp) in roster)
        {
            var row = new HrPayRow(new HrPayStaff { UserId = $"s{i++}", Name = name }, brand)
            {
                // A null pay type leaves Settings null, giving the two not-set-up rows.
                Settings = payType is null ? null : new HrPaySettings
                {
                    PayType = payType,
                    PayRate = rate,
                    DailyRate = daily,
                    HoursPerDay = hours,
                    DaysPerWeek = days,
                    SspEnabled = ssp,
                },
                Loaded = true,
            };
            _all.Add(row);
        }

        ApplyFilter();
        // The roster is never empty and the query starts blank, so Rows[0] exists.
        SelectedRow = Rows[0];
        UpdateSummary();
    }
    #endregion
}
