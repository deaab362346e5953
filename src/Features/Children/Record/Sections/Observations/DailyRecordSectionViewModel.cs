using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;

/// <summary>The child's day in time order: mood check-ins, observations and photo bursts, together with the day's attendance sessions.</summary>
[ChildRecordSection("daily-record", Order = 31, SideColumn = true)]
public sealed partial class DailyRecordSectionViewModel : ObservationSectionBase
{
    /// <summary>Concurrency token for <see cref="LoadAttendanceAsync"/>: only the latest request writes the chips.</summary>
    private int _attendanceRequest;

    /// <summary>The days the prev/next controls move along: every day up to today on which this child has anything captured.</summary>
    private List<DateOnly> _days = [];

    private ChildObservationData _data = new();
    private IReadOnlyDictionary<string, string> _authors = new Dictionary<string, string>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsToday), nameof(Eyebrow), nameof(DayTitle))]
    [NotifyCanExecuteChangedFor(nameof(PreviousDayCommand), nameof(NextDayCommand), nameof(GoToTodayCommand))]
    private DateOnly _day = ObsDates.Today;

    public override string TitleKey => "child-sec-observations.daily.title";
    public bool IsToday => Day == ObsDates.Today;
    public string Eyebrow => IsToday ? Loc.T("child-sec-observations.daily.today")
        : Day == ObsDates.Today.AddDays(-1) ? Loc.T("child-sec-observations.daily.yesterday")
        : Loc.T("child-sec-observations.daily.earlier");
    public string DayTitle => ObsDates.LongDate(Day);
    public string PrivacyNote => Loc.T("child-sec-observations.daily.privacy", ChildName);

    /// <summary>The day's events, in time order.</summary>
    public ObservableCollection<TimelineEntry> Timeline { get; } = [];
    public ObservableCollection<SessionChip> Sessions { get; } = [];
    public bool HasSessions => Sessions.Count > 0;

    /// <summary>Set when the selected day has nothing on its timeline.</summary>
    [ObservableProperty]
    private bool _isDayEmpty;
    /// <summary>Points to the nearest earlier captured day when the selected day is empty.</summary>
    [ObservableProperty]
    private string? _jumpText;
    [ObservableProperty]
    private bool _attendanceLoading;
    [ObservableProperty]
    private string? _attendanceNote;

    /// <summary>Attendance fetched per day. A day already shown comes back without a request.</summary>
    private readonly Dictionary<DateOnly, List<AttendanceRow>> _attendance = [];

    protected override async Task ApplyDataAsync(ChildObservationData data)
    {
        _data = data;
        // Authors must be loaded before the timeline is built, since observation entries resolve
        // staff names from them.
        _authors = await AuthorDirectory.GetAsync();
        // New data can change attendance, so cached days are dropped and fetched again.
        _attendance.Clear();
        Index();
        // Stays on the day already selected instead of returning to today.
        await ShowDayAsync(Day);
    }

    public override void ApplyDesignData()
    {
        EnsureDesignChild();
        _data = ObservationsDesign.Data();
        _authors = ObservationsDesign.Authors;
        Index();
        _ = ShowDayAsync(ObsDates.Today);
    }

    private void Index()
    {
        // Captured days only, and none after today.
        _days = _data.Observations.Select(o => o.Day)
            .Concat(_data.Photos.Select(p => p.Day))
            .Concat(_data.Checkins.Select(c => c.Day))
            .OfType<DateOnly>()
            .Where(d => d <= ObsDates.Today).Distinct().OrderBy(d => d).ToList();
        IsEmpty = false;   // the base's "no observations" state doesn't apply — this section's empty state is a blank day
        OnPropertyChanged(nameof(PrivacyNote));
    }

    /// <summary>The nearest captured day before / after the current one. Previous is null when nothing earlier was captured; next falls back to today and is null from today on.</summary>
    private DateOnly? PreviousActive => _days.LastOrDefault(d => d < Day) is var p && p != default ? p : null;
    /// <summary>
    /// FirstOrDefault yields default(DateOnly) when no later day exists, which is read as "none"
    /// and falls back to today. With captured days 3 and 5 March and today 10 March, Day 3 March
    /// gives 5 March and Day 5 March gives 10 March.
    /// </summary>
    private DateOnly? NextActive => Day < ObsDates.Today ? _days.FirstOrDefault(d => d > Day) is var n && n != default ? n : ObsDates.Today : null;

    /// <summary>Disabled while today is already shown.</summary>
    private bool CanToday() => !IsToday;

    private bool CanPrevious() => PreviousActive is not null;
    private bool CanNext() => NextActive is not null;

    [RelayCommand(CanExecute = nameof(CanPrevious))]
    private Task PreviousDay() => PreviousActive is { } d ? ShowDayAsync(d) : Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanNext))]
    private Task NextDay() => NextActive is { } d ? ShowDayAsync(d) : Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanToday))]
    private Task GoToToday() => ShowDayAsync(ObsDates.Today);

    private async Task ShowDayAsync(DateOnly day)
    {
        Day = day;
        // Must run before JumpText, which reads the IsDayEmpty this sets.
        BuildTimeline();
        // An empty day points to the nearest earlier captured day, when there is one.
        var prev = PreviousActive;
        JumpText = IsDayEmpty && prev is { } p ? Loc.T("child-sec-observations.daily.jump", ObsDates.LongDate(p)) : null;
        // The generated Day setter raises these only when the value changes, so a reload on the
        // same day would otherwise leave the buttons reflecting the old day list.
        PreviousDayCommand.NotifyCanExecuteChanged();
        NextDayCommand.NotifyCanExecuteChanged();
        await LoadAttendanceAsync(day);
    }

    private void BuildTimeline()
    {
        Timeline.Clear();
        var entries = new List<TimelineEntry>();

        foreach (var c in _data.Checkins.Where(c => c.Day == Day))
            entries.Add(TimelineEntry.Checkin(c));

        foreach (var o in _data.Observations.Where(o => o.Day == Day))
            entries.Add(TimelineEntry.ForObservation(new ObservationItem(o, AuthorDirectory.NameFor(o.StaffId, _authors), 0, item => Open(item.Row))));

        // A burst — photos no more than twenty minutes apart — is one entry rather than one entry per picture.
        var photos = _data.PhotosOn(Day);
        var burst = new List<ChildPhotoRow>();
        foreach (var p in photos)
        {
            // The gap is measured from the burst's latest photo, so 10:00, 10:15 and 10:30 form
            // one burst while 10:00 and 10:25 form two. A null CreatedAt makes the lifted
            // subtraction null and the comparison false, so that photo joins the current burst.
            if (burst.Count > 0 && p.CreatedAt - burst[^1].CreatedAt > TimeSpan.FromMinutes(20))
            {
                entries.Add(PhotoEntry(burst));
                burst = [];
            }
            burst.Add(p);
        }
        if (burst.Count > 0)
            entries.Add(PhotoEntry(burst));

        var ordered = entries.OrderBy(e => e.SortKey).ToList();
        for (var i = 0; i < ordered.Count; i++)
        {
            ordered[i].IsLast = i == ordered.Count - 1;
            Timeline.Add(ordered[i]);
        }
        IsDayEmpty = Timeline.Count == 0;
    }

    private TimelineEntry PhotoEntry(List<ChildPhotoRow> rows)
    {
        // Outside design mode the seed is -1 and real thumbnails are loaded.
        var thumbs = rows.Select(r => new PhotoThumb(r, PageViewModel.DesignMode ? ObservationsDesign.SeedFor(r) : -1)).ToList();
        if (!PageViewModel.DesignMode)
            foreach (var t in thumbs)
                t.EnsureLoaded(200);
        // A photo line is actionable only when it has companion notes, tagged to the same day.
        var actionable = _data.Observations.Any(o => o.Day == Day);
        return TimelineEntry.ForPhotos(thumbs, actionable, t => OpenPhoto(t));
    }

    /// <summary>
    /// Newest day first, undated rows last, then newest capture. The detail page receives this list
    /// and the row's index in it, so both must come from this one ordering.
    /// </summary>
    private List<ObservationRow> OrderedObservations() =>
        _data.Observations.OrderByDescending(o => o.Day ?? DateOnly.MinValue).ThenByDescending(o => o.CreatedAt).ToList();

    private void OpenPhoto(PhotoThumb thumb)
    {
        // Opens the day's observation captured closest in time to the tapped photo.
        var sameDay = _data.Observations.Where(o => o.Day == Day).ToList();
        if (sameDay.Count == 0) return;
        // The smallest absolute gap wins: a photo at 10:20 opens the 10:35 observation (15
        // minutes) over the 10:00 one (20). Rows without a timestamp sort last, and if none have
        // one, the first row is taken.
        var opened = sameDay.OrderBy(o => o.CreatedAt is { } a && thumb.Row.CreatedAt is { } b ? Math.Abs((a - b).TotalMinutes) : double.MaxValue).First();
        Open(opened, thumb.Row.Id);
    }

    /// <summary>
    /// This is async void because it runs from item callbacks that cannot await it, so every
    /// exception is caught here instead of escaping.
    /// </summary>
    private async void Open(ObservationRow row, string? photoId = null)
    {
        try
        {
            // Design mode skips re-authentication. A declined prompt opens nothing.
            if (!PageViewModel.DesignMode && !await Reauth.RequireAsync("observation", Loc.T("child-sec-observations.reauth"), true))
                return;
            var ordered = OrderedObservations();
            var page = new ObservationDetailPageViewModel(Child ?? ObservationsDesign.Child, ordered, ordered.IndexOf(row), _data, _authors);
            Nav.Push(page);
            // Arrived through a tapped photo, so open the viewer on that same photo.
            if (photoId != null)
                page.OpenPhotoById(photoId);
        }
        catch (Exception ex) { Log.Error("child-sec-observations: could not open from the daily record", ex); }
    }

    /// <summary>The day's attendance sessions as chips, fetched once per day and cached.
    /// <para>A newer request supersedes one still in flight.</para></summary>
    private async Task LoadAttendanceAsync(DateOnly day)
    {
        // The token is taken before anything else. Sessions are cleared at once so the previous
        // day's chips never sit under the new day's title.
        var request = ++_attendanceRequest;
        Sessions.Clear();
        AttendanceNote = null;
        OnPropertyChanged(nameof(HasSessions));
        List<AttendanceRow>? rows;
        if (PageViewModel.DesignMode)
            rows = ObservationsDesign.AttendanceOn(day);
        else if (_attendance.TryGetValue(day, out var cached))
            rows = cached;
        else if (Child == null)
            rows = null;
        else
        {
            AttendanceLoading = true;
            try
            {
                var result = await ObservationsApi.AttendanceOnAsync(Child.Id, day);
                // Only successful results are cached, so returning to a failed day tries again.
                rows = result is ApiResult<List<AttendanceRow>>.Ok ok ? ok.Value : null;
                if (rows != null)
                    _attendance[day] = rows;
                else
                    Log.Warn($"child-sec-observations: attendance unavailable ({result.ErrorMessage})");
            }
            finally { AttendanceLoading = false; }
        }
        // Dropped if the user has moved to another day while this read was in flight.
        if (request != _attendanceRequest) return;
        // Null covers both a failed fetch and having no child. An empty list is a successful read
        // and shows the "none" note below instead.
        if (rows == null)
        {
            AttendanceNote = Loc.T("child-sec-observations.daily.attendance_failed");
            return;
        }
        // Morning, afternoon, then any other slot.
        foreach (var r in rows.OrderBy(r => r.TimeSlot switch { "am" => 0, "pm" => 1, _ => 2 }))
            Sessions.Add(new SessionChip(r));
        if (Sessions.Count == 0)
            AttendanceNote = Loc.T("child-sec-observations.daily.attendance_none");
        OnPropertyChanged(nameof(HasSessions));
    }
}

/// <summary>One attendance session on the daily record — "Morning · Present" and the notes, when any were entered.</summary>
public sealed class SessionChip : Toned
{
    private readonly ObsTone _tone;

    public SessionChip(AttendanceRow row)
    {
        var slot = row.TimeSlot switch
        {
            "am" => Loc.T("child-sec-observations.daily.slot.am"),
            "pm" => Loc.T("child-sec-observations.daily.slot.pm"),
            _ => Loc.T("child-sec-observations.daily.slot.day"),
        };
        // Status matching ignores case, and a null status shows the "none" text. TimeSlot matching
        // above is case-sensitive.
        var status = row.Status?.ToLowerInvariant() switch
        {
            "present" => Loc.T("child-sec-observations.daily.status.present"),
            "absent" => Loc.T("child-sec-observations.daily.status.absent"),
            "late" => Loc.T("child-sec-observations.daily.status.late"),
            "expected" => Loc.T("child-sec-observations.daily.status.expected"),
            _ => Loc.T("child-sec-observations.daily.status.none"),
        };
        Text = Loc.T("child-sec-observations.daily.session", slot, status);
        Tooltip = string.IsNullOrWhiteSpace(row.Notes) ? null : row.Notes.Trim();
        _tone = row.Status?.ToLowerInvariant() switch { "present" => ObsTone.Ok, "late" => ObsTone.Warn, "absent" => ObsTone.Err, _ => ObsTone.Neutral };
    }

    protected override ObsTone ToneValue => _tone;
    public string Text { get; }
    public string? Tooltip { get; }
}
