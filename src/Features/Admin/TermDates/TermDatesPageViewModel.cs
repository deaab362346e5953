using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Admin.TermDates;

/// <summary>When the academic terms are.
///
/// An admin picks an academic year and sees every term for the year on a planner, builds
/// and edits them, and deletes any that isn't needed. The date end-points are kept
/// straight (an end can't come before its start, a half-term mustn't step outside the
/// term, a PD day has to fall inside a term).
///
/// The page is a select-and-detail pattern: the chooser at the top switches the year,
/// the term list names the year's terms, and the detail side shows either a prompt,
/// a summary of the selected term, or the editor.</summary>
[NavFeature("admin-term-dates", TitleKey = "admin-term-dates.title",
    Icon = "CalendarRangeOutline", Section = NavSection.Admin, Order = 60, Hidden = true)]
public sealed partial class TermDatesPageViewModel : PageViewModel
{
    private const string CacheKey = "admin-term-dates.rows";
    private const string Select =
        "term_dates?select=id,academic_year,term_name,start_date,end_date,half_term_start,half_term_end,pd_days&order=start_date.asc";

    /// <summary>Every term in the school for every year. The Years and Terms collections
    /// are derived from this list by AcademicYear — they hold what's shown, not the source.</summary>
    private List<TermItem> _all = new();

    public ObservableCollection<YearOption> Years { get; } = new();
    public ObservableCollection<TermItem> Terms { get; } = new();

    [ObservableProperty] private YearOption? _selectedYear;
    [ObservableProperty] private TermItem? _selectedTerm;
    [ObservableProperty] private IReadOnlyList<TermItem> _plannerTerms = Array.Empty<TermItem>();
    [ObservableProperty] private int _plannerYear = TermMath.AcademicYearOf(TermMath.TodayDate);
    [ObservableProperty] private string? _staleNote;
    [ObservableProperty] private string _teachingDaysText = "0";
    [ObservableProperty] private string _termCountText = "0";
    [ObservableProperty] private string _pdCountText = "0";
    [ObservableProperty] private string _nextChangeText = "";
    [ObservableProperty] private string _nextChangeCaption = "";

    protected override string TitleKey => "admin-term-dates.title";

    /// <summary>
    /// No auth service means read-only.
    /// </summary>
    public bool CanEdit => Svc.Auth?.IsAdmin == true;
    public bool IsReadOnly => !CanEdit;

    // ---- The editor ----

    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private bool _isNew;
    [ObservableProperty] private bool _isSaving;

    [ObservableProperty] private string _editName = "";
    [ObservableProperty] private DateTime? _editStart;
    [ObservableProperty] private DateTime? _editEnd;
    [ObservableProperty] private DateTime? _editHalfStart;
    [ObservableProperty] private DateTime? _editHalfEnd;
    [ObservableProperty] private DateTime? _newPdDay;
    [ObservableProperty] private string? _editError;

    public ObservableCollection<PdDayChip> EditPdDays { get; } = new();

    /// <summary>Remembered across a year switch: when a reload lands on the year holding the
    /// term the user just saved, that term is what's shown — not the default one.</summary>
    private string? _pendingSelectId;

    /// <summary>The open term's id, or null in Add mode.</summary>
    private string? _editingId;

    public bool HasSelection => SelectedTerm != null;
    public bool ShowDetail => SelectedTerm != null && !IsEditing;
    public bool ShowPickPrompt => SelectedTerm == null && !IsEditing;

    public bool HasTerms => Terms.Count > 0;
    /// <summary>
    /// False while loading, so the empty message doesn't flash before data arrives.
    /// </summary>
    public bool YearIsEmpty => !IsLoading && Terms.Count == 0;

    public string EditorTitle => IsNew ? Loc.T("admin-term-dates.editor.add_title")
                                       : Loc.T("admin-term-dates.editor.edit_title");

    public string YearEmptyText
        => SelectedYear == null
            ? Loc.T("admin-term-dates.empty")
            : Loc.T("admin-term-dates.year_empty", TermMath.YearLabel(SelectedYear.Year));

    public bool HasNoPdDays => EditPdDays.Count == 0;

    public override string Subtitle => Loc.T("admin-term-dates.subtitle");

    private void ClearEditor()
    {
        _editingId = null;
        IsNew = false;
        EditName = "";
        EditStart = EditEnd = EditHalfStart = EditHalfEnd = NewPdDay = null;
        EditPdDays.Clear();
        // Clearing the collection doesn't notify this computed property.
        OnPropertyChanged(nameof(HasNoPdDays));
        EditError = null;
    }

    // ---- Loading ----------------------------------------------------------

    protected override async Task LoadAsync()
    {
        // Cleared up front so a successful load removes an earlier offline notice.
        StaleNote = null;

        var result = await Svc.Api.GetAsync<List<TermDateRow>>(Select);

        if (result is ApiResult<List<TermDateRow>>.Ok ok)
        {
            // A null body is treated as no terms and cached as an empty list.
            var rows = ok.Value ?? new List<TermDateRow>();
            Svc.Cache.Save(CacheKey, rows);
            Apply(rows, null);
            return;
        }

        // Offline? Serve what we know and say so — a stale view is a mistake only if it's silent.
        var cached = Svc.Cache.TryLoad<List<TermDateRow>>(CacheKey);
        // An empty cache counts as none, so an error is shown instead of a blank stale page.
        if (cached is { Count: > 0 })
        {
            Apply(cached, null);
            StaleNote = Svc.Cache.SavedAt(CacheKey) is { } w
                ? Loc.T("admin-term-dates.stale", Formats.DateAndTime(w))
                : Loc.T("admin-term-dates.stale_unknown");
            return;
        }

        ErrorMessage = result.ErrorMessage ?? Loc.T("common.load_failed");
    }

    /// <param name="selectId">Pin this term when its year loads — set across a save, so the
    /// view lands on the term just written (or created). Null keeps the page's position.</param>
    private void Apply(List<TermDateRow> rows, string? selectId = null)
    {
        var keepId = selectId ?? SelectedTerm?.Id;

        // Terms without a start date sort last.
        _all = rows.Select(x => new TermItem(x)).OrderBy(t => t.Start ?? DateOnly.MaxValue).ToList();
        IsEmpty = _all.Count == 0;

        var current = TermMath.AcademicYearOf(TermMath.TodayDate);
        // Every year with terms, plus the current year. Admins also get the next year so terms can
        // be added before any exist for it. Non-positive years are dropped.
        var years = _all.Select(t => t.AcademicYear).Where(y => y > 0)
            .Append(current)
            .Concat(CanEdit ? new[] { current + 1 } : Array.Empty<int>())
            .Distinct().OrderBy(y => y).ToList();

        var wanted = SelectedYear?.Year ?? current;
        if (keepId is { } id)
        {
            var t = _all.FirstOrDefault(x => x.Id == keepId);
            // A pinned term overrides the chosen year, so after a save the page lands on that
            // term's year.
            if (t is { AcademicYear: > 0 }) wanted = t.AcademicYear;
        }

        Years.Clear();
        foreach (var y in years) Years.Add(new YearOption(y));

        // Set before SelectedYear so the ShowYear run by the year-changed handler can pick this
        // term, and cleared straight after so later year switches fall back to the default choice.
        _pendingSelectId = keepId;
        // Years always holds the current year, so this is never null. LastOrDefault is used only
        // when the previously chosen year is no longer listed.
        SelectedYear = Years.FirstOrDefault(y => y.Year == wanted) ?? Years.LastOrDefault();
        // The generated setter raises no change when the new value equals the old one, so an
        // unchanged year would leave Terms stale; this call rebuilds it. ShowYear may then run
        // twice, which only rebuilds the same lists from _all.
        if (SelectedYear?.Year == wanted) ShowYear();
        _pendingSelectId = null;
        PrevYearCommand.NotifyCanExecuteChanged();
        NextYearCommand.NotifyCanExecuteChanged();
    }

    private void ShowYear()
    {
        var year = SelectedYear?.Year ?? TermMath.AcademicYearOf(TermMath.TodayDate);

        var inYear = _all.Where(t => t.AcademicYear == year).ToList();
        Terms.Clear();
        foreach (var t in inYear) Terms.Add(t);
        PlannerYear = year;
        PlannerTerms = inYear;

        var today = TermMath.TodayDate;
        // Preference: the pinned term, then the one running now, then the next upcoming one, then
        // the first.
        SelectedTerm = inYear.FirstOrDefault(t => t.Id == _pendingSelectId)
                    ?? inYear.FirstOrDefault(t => t.IsNow)
                    ?? inYear.FirstOrDefault(t => t.IsUpcoming)
                    ?? inYear.FirstOrDefault();

        TermCountText = inYear.Count.ToString(Formats.Culture);
        TeachingDaysText = inYear.Sum(t => t.TeachingDays).ToString(Formats.Culture);
        PdCountText = inYear.Sum(t => t.PdDays.Count).ToString(Formats.Culture);

        var (text, caption) = NextChange(today);
        NextChangeText = text;
        NextChangeCaption = caption;

        // These depend on Terms and the chosen year, so they are raised by hand.
        OnPropertyChanged(nameof(HasTerms));
        OnPropertyChanged(nameof(YearIsEmpty));
        OnPropertyChanged(nameof(YearEmptyText));
        PrevYearCommand.NotifyCanExecuteChanged();
        NextYearCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedYearChanged(YearOption? value) => ShowYear();

    partial void OnSelectedTermChanged(TermItem? oldValue, TermItem? newValue)
    {
        if (oldValue != null) oldValue.IsSelected = false;
        if (newValue != null) newValue.IsSelected = true;

        // Switching term while editing an existing one asks nothing — the page closes the
        // editor, like picking another row in a list does everywhere else.
        if (IsEditing && !IsNew && newValue?.Id != _editingId) IsEditing = false;

        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(ShowDetail));
        OnPropertyChanged(nameof(ShowPickPrompt));
    }

    partial void OnIsEditingChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowDetail));
        OnPropertyChanged(nameof(ShowPickPrompt));
        // Closing the editor by any path clears its fields and _editingId.
        if (!value) ClearEditor();
    }

    partial void OnIsNewChanged(bool value) => OnPropertyChanged(nameof(EditorTitle));

    /// <summary>The nearest change after today across every term — a term starting or
    /// ending, a half-term starting or ending, a PD day — with a caption saying when.</summary>
    private (string Text, string Caption) NextChange(DateOnly today)
    {
        var changes = new List<(DateOnly Day, string What)>();
        foreach (var t in _all)
        {
            if (t.Start is { } s) changes.Add((s, Loc.T("admin-term-dates.next.term_starts", t.Name)));
            // A term's change is dated the day after its last day: a term ending Dec 18 shows as a
            // change on Dec 19, so on Dec 18 it reads "tomorrow".
            if (t.End is { } e) changes.Add((e.AddDays(1), Loc.T("admin-term-dates.next.term_ends", t.Name)));
            if (t.HasHalfTerm)
            {
                changes.Add((t.HalfStart!.Value, Loc.T("admin-term-dates.next.half_term_starts")));
                changes.Add((t.HalfEnd!.Value.AddDays(1), Loc.T("admin-term-dates.next.half_term_ends")));
            }
            foreach (var day in t.PdDays) changes.Add((day, Loc.T("admin-term-dates.next.pd_day")));
        }

        // Only days strictly after today count, so a term starting today is not shown. With no
        // match, the default tuple has a null What, which the next line checks.
        var next = changes.Where(x => x.Day > today).OrderBy(x => x.Day).FirstOrDefault();
        if (next.What == null)
            return (Loc.T("admin-term-dates.next.none"), Loc.T("admin-term-dates.next.none_caption"));

        // Always at least 1, because of the strict filter above.
        var days = next.Day.DayNumber - today.DayNumber;
        var when = days == 1
            ? Loc.T("admin-term-dates.next.tomorrow")
            : Loc.T("admin-term-dates.next.in_days", days);
        return (next.What, $"{when} · {Formats.Weekday(next.Day, true)} {Formats.Date(next.Day)}");
    }

    /// <summary>
    /// If the chosen year isn't in Years, IndexOf is -1: Prev is disabled and Next goes to the
    /// first year.
    /// </summary>
    private bool CanPrevYear() => SelectedYear is { } y && Years.IndexOf(y) > 0;
    private bool CanNextYear() => SelectedYear is { } y && Years.IndexOf(y) < Years.Count - 1;

    [RelayCommand(CanExecute = nameof(CanPrevYear))]
    private void PrevYear() { if (SelectedYear is { } y) SelectedYear = Years[Years.IndexOf(y) - 1]; }

    [RelayCommand(CanExecute = nameof(CanNextYear))]
    private void NextYear() { if (SelectedYear is { } y) SelectedYear = Years[Years.IndexOf(y) + 1]; }

    [RelayCommand]
    private void SelectTerm(TermItem? term) { if (term != null) SelectedTerm = term; }

    // ---- Adding a term ----

    [RelayCommand]
    private void AddTerm()
    {
        if (!CanEdit) return;

        IsNew = true;
        _editingId = null;
        EditName = "";

        // Start the editor on September 1 when nothing of this year exists yet; otherwise
        // the start is left for the admin to pick.
        var year = SelectedYear?.Year ?? TermMath.AcademicYearOf(TermMath.TodayDate);
        // With no terms in the year, DefaultIfEmpty yields default(DateOnly), which is what the
        // next line tests for.
        var lastEnd = _all.Where(t => t.AcademicYear == year).Select(t => t.End ?? DateOnly.MaxValue).DefaultIfEmpty().Max();
        // September 1 of the year the academic year is named by, matching the autumn terms in the
        // design data.
        EditStart = lastEnd == default ? new DateTime(year, 9, 1) : null;
        EditEnd = EditHalfStart = EditHalfEnd = NewPdDay = null;
        EditPdDays.Clear();
        OnPropertyChanged(nameof(HasNoPdDays));
        EditError = null;
        IsEditing = true;
    }

    // ---- Editing a term ----

    [RelayCommand]
    private void EditTerm()
    {
        if (!CanEdit || SelectedTerm is not { } t) return;
        IsNew = false;
        _editingId = t.Id;
        EditName = t.Name;
        EditStart = t.Start?.ToDateTime(TimeOnly.MinValue);
        EditEnd = t.End?.ToDateTime(TimeOnly.MinValue);
        EditHalfStart = t.HalfStart?.ToDateTime(TimeOnly.MinValue);
        EditHalfEnd = t.HalfEnd?.ToDateTime(TimeOnly.MinValue);
        NewPdDay = null;
        EditPdDays.Clear();
        foreach (var d in t.PdDays) EditPdDays.Add(new PdDayChip(d));
        OnPropertyChanged(nameof(HasNoPdDays));
        EditError = null;
        IsEditing = true;
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        ClearEditor();
    }

    [RelayCommand]
    private void AddPdDay()
    {
        if (NewPdDay is not { } d) return;
        var day = DateOnly.FromDateTime(d);
        // A duplicate day is dropped, but the picker is still cleared.
        if (EditPdDays.Any(c => c.Date == day)) { NewPdDay = null; return; }

        // Re-store sorted so the chips are in order as they're added.
        var days = EditPdDays.Select(c => c.Date).Append(day).OrderBy(x => x).ToList();
        EditPdDays.Clear();
        foreach (var x in days) EditPdDays.Add(new PdDayChip(x));
        NewPdDay = null;
        OnPropertyChanged(nameof(HasNoPdDays));
    }

    [RelayCommand]
    private void RemovePdDay(PdDayChip? chip)
    {
        if (chip == null) return;
        EditPdDays.Remove(chip);
        OnPropertyChanged(nameof(HasNoPdDays));
    }

    /// <summary>Checks the editor's dates in order and returns the first that doesn't hold,
    /// or null when they all do. Pure date arithmetic — the server still gets the last word.</summary>
    private string? Validate(out DateOnly start, out DateOnly end,
        out DateOnly? hs, out DateOnly? he)
    {
        start = end = default;
        hs = he = null;

        if (string.IsNullOrWhiteSpace(EditName))
            return Loc.T("admin-term-dates.err.name");
        if (EditStart is not { } s0 || EditEnd is not { } e0)
            return Loc.T("admin-term-dates.err.dates");

        start = DateOnly.FromDateTime(s0);
        end = DateOnly.FromDateTime(e0);
        if (end < start) return Loc.T("admin-term-dates.err.order");

        // A half-term needs both ends or neither.
        if ((EditHalfStart is null) != (EditHalfEnd is null))
            return Loc.T("admin-term-dates.err.half_both");

        if (EditHalfStart is { } hs0 && EditHalfEnd is { } he0)
        {
            hs = DateOnly.FromDateTime(hs0);
            he = DateOnly.FromDateTime(he0);
            if (he < hs) return Loc.T("admin-term-dates.err.half_order");
            // Strict comparison: a half-term may not touch the term's first or last day. Term Sep
            // 1–Dec 18 with half-term Oct 26–30 passes; a half-term starting Sep 1 fails.
            if (hs <= start || he >= end) return Loc.T("admin-term-dates.err.half_inside");
        }

        // PD days may fall on the term's first or last day.
        foreach (var c in EditPdDays)
            if (c.Date < start || c.Date > end)
                return Loc.T("admin-term-dates.err.pd_inside", c.Text);

        // Against every other term in the school, not just this year's: they'd overlap for the
        // whole school, not just for the year's planner.
        var (st, en) = (start, end);
        // Inclusive on both ends, so terms may not share a day: one ending Dec 18 clashes with one
        // starting Dec 18, but not with one starting Dec 19. In Add mode _editingId is null, so
        // every term is compared. This checks only the list loaded last.
        if (_all.FirstOrDefault(t => t.Id != _editingId && t.Start is { } ts && t.End is { } te && ts <= en && te >= st) is { } other)
            return Loc.T("admin-term-dates.err.overlap", other.Name);

        return null;
    }

    [RelayCommand]
    private async Task Save()
    {
        // IsSaving blocks a second save while one is in flight.
        if (!CanEdit || IsSaving || !IsEditing) return;

        EditError = Validate(out var start, out var end, out var hs, out var he);
        if (EditError != null) return;

        var body = new Dictionary<string, object?>
        {
            ["term_name"] = EditName.Trim(),
            ["academic_year"] = TermMath.AcademicYearOf(start),
            ["start_date"] = TermMath.Wire(start),
            ["end_date"] = TermMath.Wire(end),
            ["half_term_start"] = hs is { } hsd ? TermMath.Wire(hsd) : null,
            ["half_term_end"] = he is { } hed ? TermMath.Wire(hed) : null,
            ["pd_days"] = EditPdDays.Select(c => TermMath.Wire(c.Date)).ToList(),
        };

        IsSaving = true;
        try
        {
            var result = IsNew
                ? await Svc.Api.WriteAsync<List<TermDateRow>>(HttpMethod.Post, "term_dates", body, "return=representation")
                : await Svc.Api.WriteAsync<List<TermDateRow>>(HttpMethod.Patch, $"term_dates?id=eq.{Uri.EscapeDataString(_editingId ?? "")}", body, "return=representation");

            if (result is not ApiResult<List<TermDateRow>>.Ok ok)
            {
                EditError = result.ErrorMessage ?? Loc.T("admin-term-dates.err.save");
                return;
            }

            var saved = ok.Value;
            // With return=representation the response lists the rows written; an empty list means
            // no row was changed.
            if (saved is not { Count: > 0 })
            {
                // The row wasn't there to change — nothing saved. The editor stays open so
                // the admin sees something didn't go where they think.
                EditError = Loc.T("admin-term-dates.err.not_allowed");
                return;
            }

            // Closing the editor clears _editingId, so the saved id is taken from the response
            // instead.
            IsEditing = false;
            Svc.Toast?.Show(Loc.T("common.saved"), ToastKind.Success);
            await ReloadSelecting(saved[0].Id);
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private async Task DeleteTerm()
    {
        if (!CanEdit || SelectedTerm is not { } t || IsSaving) return;

        var ok = await Svc.Dialogs.ConfirmAsync(
            Loc.T("admin-term-dates.delete.title", t.Name),
            Loc.T("admin-term-dates.delete.body"),
            Loc.T("common.delete"), null, true);
        if (!ok) return;

        IsSaving = true;
        try
        {
            var result = await Svc.Api.WriteAsync<List<TermDateRow>>(
                HttpMethod.Delete, $"term_dates?id=eq.{Uri.EscapeDataString(t.Id)}", null, "return=representation");

            if (result is not ApiResult<List<TermDateRow>>.Ok okResult)
            {
                Svc.Toast?.Show(result.ErrorMessage ?? Loc.T("admin-term-dates.err.delete"), ToastKind.Error);
                return;
            }

            var removed = okResult.Value;
            if (removed is not { Count: > 0 })
            {
                Svc.Toast?.Show(Loc.T("admin-term-dates.err.not_allowed"), ToastKind.Error);
                return;
            }

            IsEditing = false;
            // Cleared first so that Apply's keepId falls through to null instead of the deleted
            // id, and the default term is chosen.
            SelectedTerm = null;
            Svc.Toast?.Show(Loc.T("admin-term-dates.deleted"), ToastKind.Success);
            await ReloadSelecting(null);
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>Refetch so the page shows exactly what the server holds now, and lands on
    /// <paramref name="id"/>'s term.</summary>
    private async Task ReloadSelecting(string? id)
    {
        var reloaded = await Svc.Api.GetAsync<List<TermDateRow>>(Select);
        if (reloaded is ApiResult<List<TermDateRow>>.Ok read)
        {
            Svc.Cache.Save(CacheKey, read.Value ?? new List<TermDateRow>());
            StaleNote = null;
            Apply(read.Value ?? new List<TermDateRow>(), id);
            return;
        }

        // We already wrote; the read-back didn't land — fall back to a full refresh.
        RefreshCommand.Execute(null);
    }

    // ---- Design data ------------------------------------------------------

    public override void ApplyDesignData()
    {
        string D(int year, int m, int d) => TermMath.Wire(new DateOnly(year, m, d));

        var y = TermMath.AcademicYearOf(TermMath.TodayDate);
        var rows = new List<TermDateRow>
        {
            new() { Id = "d1", AcademicYear = y - 1, TermName = "Summer term",
                StartDate = D(y, 4, 20), EndDate = D(y, 7, 22),
                HalfTermStart = D(y, 5, 25), HalfTermEnd = D(y, 5, 29),
                PdDays = new List<string> { D(y, 6, 29) } },
            new() { Id = "a1", AcademicYear = y, TermName = "Autumn term",
                StartDate = D(y, 9, 3), EndDate = D(y, 12, 18),
                HalfTermStart = D(y, 10, 26), HalfTermEnd = D(y, 10, 30),
                PdDays = new List<string> { D(y, 9, 1), D(y, 9, 2), D(y, 11, 16) } },
            new() { Id = "s1", AcademicYear = y, TermName = "Spring term",
                StartDate = D(y + 1, 1, 5), EndDate = D(y + 1, 3, 26),
                HalfTermStart = D(y + 1, 2, 15), HalfTermEnd = D(y + 1, 2, 19),
                PdDays = new List<string> { D(y + 1, 1, 4) } },
            new() { Id = "u1", AcademicYear = y, TermName = "Summer term",
                StartDate = D(y + 1, 4, 12), EndDate = D(y + 1, 7, 21),
                HalfTermStart = D(y + 1, 5, 31), HalfTermEnd = D(y + 1, 6, 4),
                PdDays = new List<string> { D(y + 1, 7, 19) } },
        };

        // Start this year's autumn term on the first of September, so its PD days fall inside it.
        rows[1].StartDate = D(y, 9, 1);

        Apply(rows);
    }
}
