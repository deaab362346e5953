/*
 * Runs the admin attendance page as two halves loaded in parallel, each with its own error. Ratios
 * come from the staff-ratios function and are cached on success. When the device is offline, a
 * cached copy is shown with a staleness warning. Ratios are laid out Monday to Friday of the
 * current week, with brands sorted by name. Window times come from the attendance_windows settings
 * row, accepting an older two-session shape and filling defaults. They appear as editable rows
 * whose edits re-run validation and dirty tracking. Saving PATCHes the row, POSTs a new one when
 * none existed, and makes the saved times the new baseline for Reset.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Admin.Attendance;

/// <summary>How one staff:children cell reads (see <see cref="RatioCell"/>).</summary>
public enum RatioState { None, NoStaff, NoChildren, Normal }

/// <summary>
/// Admin attendance: this week's staff:children ratios per brand, morning and afternoon (from the
/// <c>staff-ratios</c> function), and the editor of the <c>attendance_windows</c> row of
/// <c>system_settings</c>, saved with a PATCH of that row.
/// </summary>
[NavFeature("admin-attendance", TitleKey = "admin-attendance.nav", Icon = "ChartLine",
    Section = NavSection.Admin, Order = 55, Roles = new[] { "admin", "support" }, Hidden = true)]
public sealed partial class AdminAttendanceViewModel : PageViewModel
{
    // Cache key for the last successful ratios response, used as the offline fallback.
    private const string RatiosCacheKey = "admin-attendance.ratios";
    // Filter used by the PATCH; the read uses its own query with a select.
    private const string WindowsPath = "system_settings?key=eq.attendance_windows";

    /// <summary>The four windows in the editor's order, with the times used when none are saved.</summary>
    private static readonly (string Key, string Start, string End, bool Arrival)[] Windows =
    [
        ("morning_arrival", "08:30", "09:30", true),
        ("morning_departure", "11:30", "12:00", false),
        ("afternoon_arrival", "12:45", "13:30", true),
        ("afternoon_departure", "15:30", "16:00", false),
    ];

    /// <summary>The times last read or saved, by window key; Reset goes back to these.</summary>
    private Dictionary<string, (string Start, string End)> _saved = new();
    // True once a read returned the row or a save succeeded. Save uses it to tell whether an empty
    // PATCH result means the row must be created.
    private bool _rowExists;

    protected override string TitleKey => "admin-attendance.title";
    public override string Subtitle => Loc.T("admin-attendance.subtitle");

    public ObservableCollection<DayHeader> DayHeaders { get; } = new();
    public ObservableCollection<BrandRatioRow> BrandRows { get; } = new();
    public ObservableCollection<WindowRow> WindowRows { get; } = new();

    // ---- ratios ------------------------------------------------------------------------------
    [ObservableProperty] private bool _ratiosLoaded;
    [ObservableProperty] private string? _ratiosError;
    [ObservableProperty] private string? _ratiosWarning;

    // These read BrandRows directly and raise no change events of their own. NotifyRatios
    // announces them after each ratios load.
    public bool HasRatios => BrandRows.Count > 0;
    public bool ShowRatiosEmpty => RatiosLoaded && RatiosError is null && BrandRows.Count == 0;
    public bool HasRatiosError => RatiosError is not null;
    public bool HasRatiosWarning => RatiosWarning is not null;
    public bool HasBreaches => BrandRows.Any(b => b.HasBreach);
    public string RatioSummary
    {
        get
        {
            // For example, brands with 1 and 2 breaches give 3, which uses the plural key. A total
            // of exactly 1 uses the singular key.
            var breaches = BrandRows.Sum(b => b.BreachCount);
            return breaches == 0 ? Loc.T("admin-attendance.ratios.summary_clear")
                : Loc.T(breaches == 1 ? "admin-attendance.ratios.summary_breach_one" : "admin-attendance.ratios.summary_breach", breaches);
        }
    }

    // ---- windows -----------------------------------------------------------------------------
    [ObservableProperty] private bool _isWindowsLoading;
    [ObservableProperty] private string? _windowsError;
    [ObservableProperty] private bool _usingDefaults;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(ResetCommand))] private bool _isSaving;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private string? _validationError;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(ResetCommand))] private bool _isDirty;

    public bool CanEditWindows => Auth.IsAdmin;
    public bool IsReadOnly => !CanEditWindows;
    public bool HasWindowsError => WindowsError is not null;
    public bool HasWindows => !IsWindowsLoading && WindowRows.Count > 0;
    public bool ShowWindowActions => CanEditWindows && HasWindows;
    public bool HasValidationError => ValidationError is not null;
    public bool CanReset => IsDirty && !IsSaving;

    /// <summary>A page-wide failure (a load that threw); each card shows its own.</summary>
    public string? Error => ErrorMessage;
    public bool IsBusy => IsLoading || IsSaving;

    protected override async Task LoadAsync()
    {
        ErrorMessage = null;
        // The two loads run together. Each records its own error, so the ratios card and the
        // windows card can fail separately.
        await Task.WhenAll(LoadRatiosAsync(), LoadWindowsAsync());
    }

    private async Task LoadRatiosAsync()
    {
        var r = await Api.InvokeAsync<StaffRatiosResponse>("staff-ratios", new { });
        var data = r.ValueOrDefault;
        // With no data, the request's error or a generic one is used. With data that has Ok false
        // or an Error, that text or a generic one is used. Ok left null counts as success.
        var error = data is null ? r.ErrorMessage ?? Loc.T("common.load_failed")
            : data.Ok == false || data.Error is not null ? data.Error ?? Loc.T("common.load_failed") : null;
        if (error is null)
        {
            // Only a fresh, error-free response replaces the cache.
            Cache.Save(RatiosCacheKey, data);
            RatiosError = null;
            RatiosWarning = null;
            ShowRatios(data!.Brands);
        }
        else if (r.IsOffline && Cache.TryLoad<StaffRatiosResponse>(RatiosCacheKey) is { } cached)
        {
            RatiosError = null;
            // The stale warning gives the cache time when one was recorded and uses a generic
            // wording otherwise. The offline branch is taken only when the request was offline and
            // a cached copy exists.
            RatiosWarning = Cache.SavedAt(RatiosCacheKey) is { } at
                ? Loc.T("admin-attendance.ratios.stale", Formats.DateAndTime(at))
                : Loc.T("admin-attendance.ratios.stale_unknown");
            ShowRatios(cached.Brands);
        }
        else
        {
            RatiosError = error;
            RatiosWarning = null;
            // Clears the previous rows so old numbers do not stay beside an error.
            ShowRatios([]);
        }
        // Set on every outcome, so ShowRatiosEmpty can tell a load that returned nothing from one
        // that has not finished.
        RatiosLoaded = true;
        NotifyRatios();
    }

    private void ShowRatios(List<BrandRatiosWire> brands)
    {
        // Takes today's date from Formats.Today.
        var today = DateOnly.FromDateTime(Formats.Today);
        // Days back to Monday: (DayOfWeek + 6) % 7. Monday (1) gives 0, Wednesday (3) gives 2,
        // Sunday (0) gives 6.
        var monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        // Saturday and Sunday have no column, so no day is "today" at the weekend.
        var todayKey = today.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday ? "" : BrandRatioRow.DayKeys[today.DayNumber - monday.DayNumber];
        DayHeaders.Clear();
        // Five columns, Monday to Friday. Only a weekday can match today.
        for (var i = 0; i < 5; i++)
        {
            var d = monday.AddDays(i);
            DayHeaders.Add(new DayHeader(Formats.Weekday(d), Formats.DayMonth(d), d == today));
        }
        BrandRows.Clear();
        // Brands are ordered by name, ignoring case, in the current culture.
        foreach (var b in brands.OrderBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase))
            BrandRows.Add(new BrandRatioRow(b, todayKey));
    }

    private void NotifyRatios()
    {
        OnPropertyChanged(nameof(HasRatios));
        OnPropertyChanged(nameof(ShowRatiosEmpty));
        OnPropertyChanged(nameof(HasRatiosError));
        OnPropertyChanged(nameof(HasRatiosWarning));
        OnPropertyChanged(nameof(HasBreaches));
        OnPropertyChanged(nameof(RatioSummary));
    }

    private async Task LoadWindowsAsync()
    {
        IsWindowsLoading = true;
        try
        {
            // A failed read sets only WindowsError. The previous baseline and rows are left as
            // they were.
            var r = await Api.GetAsync<List<AttendanceSettingRow>>("system_settings?select=key,value&key=eq.attendance_windows");
            if (r is not ApiResult<List<AttendanceSettingRow>>.Ok ok)
            {
                WindowsError = r.ErrorMessage ?? Loc.T("common.load_failed");
                return;
            }
            WindowsError = null;
            // Whether the row exists is tracked apart from whether it held any window values.
            _rowExists = ok.Value.Count > 0;
            // With no row, null goes in and every window takes its default. Found stays false, so
            // UsingDefaults is set.
            _saved = ReadWindows(ok.Value.FirstOrDefault()?.Value, out var found);
            UsingDefaults = !found;
            ShowWindows(_saved);
        }
        finally
        {
            IsWindowsLoading = false;
            NotifyWindows();
        }
    }

    /// <summary>
    /// The saved times by window: <c>{morning_arrival:{start,end}, ...}</c>, else the older
    /// <c>{morning:{start,end}, afternoon:{start,end}}</c> (a session's start opens its arrival
    /// window and its end closes its departure window), else the defaults.
    /// </summary>
    internal static Dictionary<string, (string Start, string End)> ReadWindows(JsonElement? value, out bool found)
    {
        found = false;
        // A value stored as a JSON string is parsed a second time as JSON text. A null string
        // reads as an empty object.
        var obj = value is { ValueKind: JsonValueKind.String } s ? JsonDocument.Parse(s.GetString() ?? "{}").RootElement : value;
        var result = new Dictionary<string, (string, string)>();
        foreach (var (key, start, end, arrival) in Windows)
        {
            // Older data keys windows by session, chosen by the key's prefix.
            var legacy = key.StartsWith("morning", StringComparison.Ordinal) ? "morning" : "afternoon";
            // An arrival window takes the legacy start, and a departure window takes the legacy
            // end. For example, {morning:{start:"08:00",end:"12:00"}} gives a morning arrival of
            // 08:00–09:30 and a morning departure of 11:30–12:00.
            var st = Part(obj, key, "start") ?? (arrival ? Part(obj, legacy, "start") : null);
            var en = Part(obj, key, "end") ?? (!arrival ? Part(obj, legacy, "end") : null);
            // One time read from the data is enough to mark the times as found, even if the rest
            // are defaults.
            found |= st is not null || en is not null;
            result[key] = (st ?? start, en ?? end);
        }
        return result;
    }

    // Returns null unless the value is an object, the key holds an object, and the part is a
    // string.
    private static string? Part(JsonElement? obj, string key, string part)
        => obj is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(key, out var w) && w.ValueKind == JsonValueKind.Object
           && w.TryGetProperty(part, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private void ShowWindows(Dictionary<string, (string Start, string End)> times)
    {
        // Discarded rows are unhooked first, so they stop triggering revalidation.
        foreach (var row in WindowRows) row.PropertyChanged -= OnWindowEdited;
        WindowRows.Clear();
        foreach (var (key, _, _, arrival) in Windows)
        {
            var row = new WindowRow(key, $"admin-attendance.windows.{key}", $"admin-attendance.windows.{key}_hint",
                times[key].Start, times[key].End, arrival);
            row.PropertyChanged += OnWindowEdited;
            WindowRows.Add(row);
        }
        // After a load or Reset the rows equal the baseline, so IsDirty becomes false here.
        Revalidate();
    }

    private void OnWindowEdited(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(WindowRow.Start) or nameof(WindowRow.End)) Revalidate();
    }

    private void Revalidate()
    {
        ValidationError = Validate(WindowRows);
        // Edits are trimmed before being compared with the baseline. A key missing from the
        // baseline counts as a change.
        IsDirty = WindowRows.Any(r => !_saved.TryGetValue(r.Key, out var t) || t.Start != r.Start.Trim() || t.End != r.End.Trim());
        OnPropertyChanged(nameof(HasValidationError));
        OnPropertyChanged(nameof(CanReset));
    }

    /// <summary>
    /// Null when the windows can be saved: every time is "HH:mm", each window opens before it
    /// closes, and the windows open in the day's order (morning arrival, morning departure,
    /// afternoon arrival, afternoon departure).
    /// </summary>
    public static string? Validate(IReadOnlyList<WindowRow> rows)
    {
        // Three passes in a fixed order: format, then start before end, then rising starts. The
        // first failure is returned.
        foreach (var r in rows)
            if (r.StartInvalid || r.EndInvalid) return Loc.T("admin-attendance.windows.err_format", r.Title);
        // Equal start and end also fails this check.
        foreach (var r in rows)
            if (WindowRow.Minutes(r.Start) >= WindowRow.Minutes(r.End)) return Loc.T("admin-attendance.windows.err_order", r.Title);
        // Only start times are compared, and equal starts fail. An afternoon arrival starting at
        // 11:00 after a morning departure starting at 11:30 is rejected.
        for (var i = 1; i < rows.Count; i++)
            if (WindowRow.Minutes(rows[i].Start) <= WindowRow.Minutes(rows[i - 1].Start))
                return Loc.T("admin-attendance.windows.err_sequence", rows[i].Title, rows[i - 1].Title);
        return null;
    }

    private void NotifyWindows()
    {
        OnPropertyChanged(nameof(HasWindowsError));
        OnPropertyChanged(nameof(HasWindows));
        OnPropertyChanged(nameof(ShowWindowActions));
    }

    // The flags raise CanExecute changes for SaveCommand. CanEditWindows raises none.
    private bool CanSave() => CanEditWindows && IsDirty && !IsSaving && ValidationError is null;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task Save()
    {
        // Validation is checked again just before sending.
        if (Validate(WindowRows) is { } problem) { ValidationError = problem; return; }
        // Sent in the per-window shape that ReadWindows reads first, with trimmed times.
        var value = WindowRows.ToDictionary(r => r.Key, r => new { start = r.Start.Trim(), end = r.End.Trim() });
        IsSaving = true;
        try
        {
            // The representation preference asks for the changed rows back. An empty list then
            // shows that the filter matched no row.
            var r = await Api.WriteAsync<List<AttendanceSettingRow>>(HttpMethod.Patch, WindowsPath, new { value }, "return=representation");
            // No row yet (the defaults were showing): the first save adds it.
            if (r is ApiResult<List<AttendanceSettingRow>>.Ok { Value.Count: 0 } && !_rowExists)
                r = await Api.WriteAsync<List<AttendanceSettingRow>>(HttpMethod.Post, "system_settings",
                    new { key = "attendance_windows", value }, "return=representation");
            // Success needs at least one row back. On any other outcome a toast is shown and the
            // edits stay dirty.
            if (r is not ApiResult<List<AttendanceSettingRow>>.Ok { Value.Count: > 0 })
            {
                Toast.Show(r.ErrorMessage ?? Loc.T("admin-attendance.windows.save_failed"), ToastKind.Error);
                return;
            }
            _rowExists = true;
            // The new baseline is built from the rows just sent.
            _saved = WindowRows.ToDictionary(w => w.Key, w => (w.Start.Trim(), w.End.Trim()));
            UsingDefaults = false;
            // Revalidate now clears IsDirty, which disables Save and Reset.
            Revalidate();
            Toast.Show(Loc.T("admin-attendance.windows.saved"), ToastKind.Success);
        }
        finally { IsSaving = false; }
    }

    // Bridges CanReset to the command's CanExecute.
    private bool CanResetWindows() => CanReset;

    [RelayCommand(CanExecute = nameof(CanResetWindows))]
    private void Reset() => ShowWindows(_saved);

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Derived properties are raised here because their sources are generated observable
        // properties with no other hook.
        if (e.PropertyName is nameof(ErrorMessage)) OnPropertyChanged(nameof(Error));
        if (e.PropertyName is nameof(IsLoading) or nameof(IsSaving)) OnPropertyChanged(nameof(IsBusy));
        // CanReset depends on IsSaving as well as IsDirty.
        if (e.PropertyName is nameof(IsSaving)) OnPropertyChanged(nameof(CanReset));
        // The HasWindows flags depend on IsWindowsLoading, so they are raised on every change to
        // it.
        if (e.PropertyName is nameof(IsWindowsLoading)) NotifyWindows();
    }
}
