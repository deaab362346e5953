/*
 * Builds the staff home screen from one fetched snapshot. FetchAsync loads the setting's children
 * first, then today's marks, the term dates and the forms in parallel, and packs them into a
 * StaffSnapshot. Render turns that snapshot into four stat tiles, the chip labels and the forms
 * attention list, and puts every register row into _all. ApplyFilter copies the rows that pass the
 * current chip key into Rows, and it runs again on every Render and every chip click. HomeForms
 * ranks the forms by deadline, and DesignSnapshot supplies sample data for the "empty", "closed"
 * and default states.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;
using Material.Icons;
using ZalvoVo.Desktop.Features.Staff.MyChildren;
using ZalvoVo.Desktop.Features.Consent.Mine;

namespace ZalvoVo.Desktop.Features.Home;

/// <summary>What the staff home reads: the setting's children, today's marks, the term dates and the forms.</summary>
public sealed class StaffSnapshot : HomeSnapshot
{
    /// <summary>
    /// Null when the location has no name and there is no brand name; Render then uses the plain
    /// register heading.
    /// </summary>
    public string? SettingName { get; set; }
    /// <summary>
    /// True whenever no brand id was found, even if the broker supplied children; Render then shows
    /// no tiles.
    /// </summary>
    public bool NoBrand { get; set; }

    public List<HubChild> Children { get; set; } = [];
    /// <summary>
    /// Null means the marks call failed, which Render shows as unavailable; an empty list means
    /// nothing is marked.
    /// </summary>
    public List<MyChildMark>? Marks { get; set; }
    public List<HomeTermDate>? Terms { get; set; }
    public List<MyConsentForm>? Forms { get; set; }
}

/// <summary>
/// The staff home: today's register for the setting, the figures that summarise it, and the forms that still need an
/// answer.
/// </summary>
public sealed partial class StaffDashboardViewModel : HomeDashboard<StaffSnapshot>
{
    public override IReadOnlyList<string> LiveTables { get; } = ["attendance", "children", "consent_form_recipients"];
    protected override string CacheKey => "home.staff";
    public override string Subtitle => Loc.T("home.subtitle.staff");

    /// <summary>Today's register, one row per child. Reset when the data is re-read.</summary>
    public ObservableCollection<RegisterRow> Rows { get; } = [];

    /// <summary>The register's own filters.</summary>
    public ObservableCollection<FilterChip> Filters { get; } = [];

    public bool HasRows => Rows.Count > 0;
    [ObservableProperty] private bool _noBrand;
    [ObservableProperty] private bool _marksUnavailable;

    /// <summary>
    /// These three are computed, not stored, so Render and ApplyFilter raise their change notices
    /// by hand.
    /// </summary>
    public bool ShowNoChildren => HasData && !NoBrand && _all.Count == 0;
    public bool ShowNoMatches => _all.Count > 0 && Rows.Count == 0;
    public bool ShowRegister => _all.Count > 0;

    /// <summary>"Needs your attention": the forms that still need an answer.</summary>
    public AttentionCardViewModel Forms { get; } = new(Loc.T("home.forms.title"), string.Empty);
    [ObservableProperty] private bool _hasForms;

    [ObservableProperty]
    private string _registerTitle = string.Empty;

    /// <summary>
    /// Holds every row from the last Render, while Rows holds only the ones that pass _filter.
    /// </summary>
    private List<RegisterRow> _all = [];
    /// <summary>
    /// Holds one of the chip keys; any key the switch in ApplyFilter does not know shows every row.
    /// </summary>
    private string _filter = "all";

    public StaffDashboardViewModel()
    {
        // Render labels the chips by index 0 to 3, so any reordering or new chip must be matched
        // there.
        Filters.Add(new FilterChip("all", string.Empty, SelectFilter) { IsActive = true });
        Filters.Add(new FilterChip("in", string.Empty, SelectFilter));
        Filters.Add(new FilterChip("waiting", string.Empty, SelectFilter));
        Filters.Add(new FilterChip("absent", string.Empty, SelectFilter));
    }

    protected override async Task<(StaffSnapshot? Snapshot, FetchError? Error)> FetchAsync()
    {
        var auth = Svc.Auth;
        // A non-empty location name wins; otherwise the brand name is used, which may be null.
        var snap = new StaffSnapshot { SettingName = auth.Location?.DisplayName is { Length: > 0 } settingName ? settingName : auth.Brand?.Name };
        var brandId = auth.Profile?.BrandId ?? auth.Brand?.Id;

        // A role that manages children reads them through the broker; anyone else reads the brand's children, and
        // without a brand there are none.
        var children = auth.Can("canManageChildren") || auth.Can("canManageAboutMe")
            ? await HomeApi.ChildrenViaBroker()
            : string.IsNullOrWhiteSpace(brandId)
                ? new ApiResult<List<HubChild>>.Ok([])
                : await HomeApi.ChildrenForStaff(brandId);
        // Only a failed children call fails the whole fetch; failures of the other three calls
        // become null fields instead.
        if (children is not ApiResult<List<HubChild>>.Ok ok) return (null, FetchError.From(children));
        snap.NoBrand = string.IsNullOrWhiteSpace(brandId);

        // Only active children are kept, and this sequence is lazy until ToList runs below.
        var active = ok.Value.Where(c => c.IsActive);
        var loc = auth.Profile?.LocationId;
        // Narrows to the profile's location only if at least one active child is there, so a
        // location with no children still shows the whole list.
        if (!string.IsNullOrEmpty(loc) && active.Any(c => c.LocationId == loc)) active = active.Where(c => c.LocationId == loc);
        snap.Children = active.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

        // All three tasks start before the single await, so they run at the same time; marks are
        // asked for the filtered children only.
        var marks = HomeApi.Marks(HomeToday.Iso, snap.Children.Select(c => c.Id));
        var terms = HomeApi.TermDates();
        var forms = HomeApi.MyForms();
        await Task.WhenAll(marks, terms, forms);

        // With no children the marks are forced to an empty list, so MarksUnavailable stays false
        // even if that call failed.
        snap.Marks = snap.Children.Count == 0 ? [] : marks.Result.ValueOrDefault;
        snap.Terms = terms.Result.ValueOrDefault;
        snap.Forms = forms.Result.ValueOrDefault?.Forms;
        return (snap, null);
    }

    protected override void Render(StaffSnapshot s)
    {
        // Falls back to the current date when the snapshot's day is missing or does not parse.
        var today = HomeToday.ParseDate(s.Day) ?? HomeToday.Date;
        // A non-null key means the setting is closed today; it becomes the session note and also
        // changes how ChildDay judges each child.
        var closedKey = HomeToday.ClosedReasonKey(today, s.Terms);
        SessionNote = closedKey is null ? null : Loc.T(closedKey);

        NoBrand = s.NoBrand;
        MarksUnavailable = s.Marks is null;
        // The heading is upper-cased with the current culture's rules.
        RegisterTitle = (s.SettingName is { } name ? Loc.T("home.register.title_at", name) : Loc.T("home.register.title")).ToUpper(System.Globalization.CultureInfo.CurrentCulture);

        var marks = s.Marks ?? [];
        // Rows keep the alphabetical order that FetchAsync gave the children.
        _all = s.Children.Select(c => new RegisterRow(c, ChildDay.Of(c, marks, today, closedKey is not null))).ToList();
        var closed = closedKey is not null;
        // In and Late always count as expected. Other scheduled children count only on an
        // open day. For example, on a closed day with 3 present and 5 scheduled, expected is 3.
        // This figure is also the progress bar's divisor: 6 here of 8 expected gives 0.75, and an
        // expected of 0 gives no bar.
        var expected = _all.Count(r => r.Day.State is DayState.In or DayState.Late || !closed && r.Day.IsExpected);
        var here = _all.Count(r => r.Day.IsHere);
        var late = _all.Count(r => r.Day.State == DayState.Late);
        var absent = _all.Count(r => r.Day.State == DayState.Absent);
        // "Waiting" counts only children still in the Expected state, not those who are late or
        // absent.
        var waiting = _all.Count(r => r.Day.State == DayState.Expected);

        // Without a brand or without children there are no figures to show.
        HomeDashboard.Fill(Tiles, NoBrand || _all.Count == 0 ? [] :
        [
            new StatTile(Loc.T("home.tile.expected"), expected.ToString(), MaterialIconKind.CalendarCheck, Tone.Teal, HomeRoutes.Register)
            {
                // On an open day the caption quotes the full roll, for example 12, beside the
                // expected figure.
                Caption = closed ? Loc.T("home.tile.expected.closed") : Loc.T("home.tile.expected.caption", _all.Count),
                Tooltip = Loc.T("home.tile.expected.tip"),
            },
            new StatTile(Loc.T("home.tile.here"), MarksUnavailable ? Loc.T("home.value.none") : here.ToString(), MaterialIconKind.CheckCircle, Tone.Ok, HomeRoutes.Register)
            {
                Caption = MarksUnavailable ? Loc.T("home.unavailable.short") : late > 0 ? Loc.T("home.tile.here.late", late) : Loc.T("home.tile.here.caption"),
                Progress = MarksUnavailable || expected <= 0 ? null : (double)here / expected,
            },
            new StatTile(Loc.T("home.tile.waiting"), MarksUnavailable ? Loc.T("home.value.none") : waiting.ToString(), MaterialIconKind.ClockOutline, waiting > 0 ? Tone.Warn : Tone.Neutral, HomeRoutes.Register)
            {
                Caption = MarksUnavailable ? Loc.T("home.unavailable.short") : Loc.T("home.tile.waiting.caption"),
            },
            new StatTile(Loc.T("home.tile.absent"), MarksUnavailable ? Loc.T("home.value.none") : absent.ToString(), MaterialIconKind.AccountOff, absent > 0 ? Tone.Err : Tone.Neutral, HomeRoutes.Register)
            {
                Caption = MarksUnavailable ? Loc.T("home.unavailable.short") : Loc.T("home.tile.absent.caption"),
            },
        ]);

        // Chip counts are taken from all rows, so they stay the same whichever chip is active.
        Filters[0].Label = Loc.T("home.filter.all", _all.Count);
        Filters[1].Label = Loc.T("home.filter.in", here);
        Filters[2].Label = Loc.T("home.filter.waiting", waiting);
        Filters[3].Label = Loc.T("home.filter.absent", absent);
        // Reapplies the chip that was last chosen, so a reload keeps the user's filter.
        ApplyFilter();

        // Null when the forms call failed; only forms that need action are passed on.
        var forms = s.Forms?.Where(f => f.NeedsAction).ToList();
        Forms.Set(forms is null ? [] : HomeForms.Items(forms, today));
        HasForms = forms is { Count: > 0 };
        // ShowNoChildren and ShowRegister read _all, which raises no change events of its own.
        OnPropertyChanged(nameof(ShowNoChildren));
        OnPropertyChanged(nameof(ShowRegister));
    }

    /// <summary>
    /// Each chip calls this with its own key when it is clicked.
    /// </summary>
    private void SelectFilter(string key)
    {
        _filter = key;
        // Keys are unique, so only the clicked chip ends up active.
        foreach (var chip in Filters) chip.IsActive = chip.Key == key;
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // The switch mirrors the tile counts: "in" uses IsHere, as the here tile does.
        HomeDashboard.Fill(Rows, _all.Where(r => _filter switch
        {
            "in" => r.Day.IsHere,
            "waiting" => r.Day.State == DayState.Expected,
            "absent" => r.Day.State == DayState.Absent,
            _ => true,
        }));
        // Rows has changed, so the two properties computed from it must be raised by hand.
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(ShowNoMatches));
    }

    protected override StaffSnapshot DesignSnapshot(string state)
    {
        // Marks and Forms start as empty lists, so even the "empty" state shows marks as
        // available.
        var snap = new StaffSnapshot { SettingName = "Willow Room", Marks = [], Forms = [] };
        if (state == "empty") return snap;

        var names = new[] { "Ava Thompson", "Oliver Khan", "Isla Morgan", "Leo Adeyemi", "Maya Patel", "Noah Williams", "Freya Clarke", "Arlo Hughes", "Zara Ahmed", "Theo Robinson", "Poppy Evans", "Jude Mensah" };
        // Falls back to "mon" so each sample schedule always has a day entry keyed to today.
        var dayKey = HomeToday.WeekdayKey(HomeToday.Date) ?? "mon";
        // Entries line up with names by index as (am, pm) pairs, so both arrays must stay the same
        // length.
        var rota = new[] { (true, true), (true, false), (true, true), (false, true), (true, false), (true, true), (true, true), (true, true), (false, false), (true, true), (true, false), (true, true) };
        snap.Children = names.Select((name, i) =>
        {
            var (am, pm) = rota[i];
            var schedule = JsonSerializer.SerializeToElement(new Dictionary<string, object> { [dayKey] = new { am, pm } });
            return new HubChild { Id = $"design-child-{i}", DisplayName = name, Status = "active", Schedule = schedule };
        }).ToList();

        // Builds a morning mark, with the arrival time given a one-hour offset and written in
        // round-trip format.
        MyChildMark Mark(int i, string status, DateTime? arrived) => new()
        {
            ChildId = $"design-child-{i}",
            Status = status,
            TimeSlot = "am",
            ArrivedAt = arrived is { } at ? new DateTimeOffset(at, TimeSpan.FromHours(1)).ToString("O") : null,
        };

        // Arrival times below are counted in minutes from 08:40 today, so the late mark lands at
        // 09:21.
        var then = HomeToday.Date.ToDateTime(new TimeOnly(8, 40));
        // Children 3, 8 and 10 get no mark and child 5 is marked absent; all the others are
        // present or late.
        snap.Marks =
        [
            Mark(0, "present", then.AddMinutes(4)),
            Mark(1, "present", then.AddMinutes(9)),
            Mark(2, "late", then.AddMinutes(41)),
            Mark(4, "present", then.AddMinutes(2)),
            Mark(5, "absent", null),
            Mark(6, "present", then.AddMinutes(12)),
            Mark(7, "present", then.AddMinutes(15)),
            Mark(9, "present", then.AddMinutes(7)),
            Mark(11, "present", then.AddMinutes(19)),
        ];
        // The deadline is two days ahead, which falls in HomeForms' due-soon window, so the form
        // shows the warning pill.
        snap.Forms =
        [
            new MyConsentForm { FormId = "f1", Title = "Autumn outing to Ferndale Farm", ChildName = null, Deadline = HomeToday.Date.AddDays(2).ToString("yyyy-MM-dd"), Status = "open" },
        ];

        // The "closed" state adds a fixed term-date entry and clears all marks.
        if (state == "closed")
        {
            snap.Terms = [new HomeTermDate { StartDate = "2026-01-05", EndDate = "2026-01-06" }];
            snap.Marks = [];
        }
        return snap;
    }
}

/// <summary>
/// One child on the day's register: avatar, name, the state pill, the sessions and the arrival time. The whole row
/// opens the child's record.
/// </summary>
public sealed class RegisterRow
{
    public RegisterRow(HubChild child, ChildDay day)
    {
        ChildId = child.Id;
        Name = child.Name;
        Day = day;
        Avatar = new Avatar(child.Name);
        var target = HomeRoutes.ChildRecord(child.Id);
        // The command can run only while the child's record route reports that it is available.
        Open = new RelayCommand(target.Go, () => target.IsAvailable);
    }

    public string ChildId { get; }
    public string Name { get; }
    public Avatar Avatar { get; }
    public ChildDay Day { get; }
    /// <summary>
    /// Pill, Sessions and Arrived pass straight through to the child's ChildDay.
    /// </summary>
    public Pill Pill => Day.Pill;
    public string Sessions => Day.SessionsLabel;
    public string Arrived => Day.ArrivedText;

    public IRelayCommand Open { get; }
}

/// <summary>
/// Turns consent forms into attention items, with the colour, pill and rank set by how near the
/// deadline is.
/// </summary>
public static class HomeForms
{
    /// <summary>The "needs your attention" list of forms — a named child changes the detail line; overdue and
    /// soon-due forms get a louder colour and a pill.</summary>
    public static IEnumerable<AttentionItem> Items(IEnumerable<MyConsentForm> forms, DateOnly today) => forms.Select(f =>
    {
        // Null when the deadline is missing or does not parse; such a form is neither overdue nor
        // due soon, so it gets Teal and rank 2.
        var due = HomeToday.ParseDate(f.Deadline);
        var overdue = due is { } d && d < today;
        // The window runs from today through three days ahead, both ends included. With today the
        // 10th, a deadline on the 13th is due soon, the 14th is not, and the 9th is overdue.
        var dueSoon = due is { } d2 && d2 >= today && d2 <= today.AddDays(3);
        var childNamed = !string.IsNullOrEmpty(f.ChildName);
        // There are four detail lines: with or without a child name, each with or without a due
        // date.
        var detail = childNamed ? due is { } d3 ? Loc.T("home.forms.detail_child_due", f.ChildName!, HomeToday.ShortDate(d3)) : Loc.T("home.forms.detail_child", f.ChildName!)
            : due is { } d4 ? Loc.T("home.forms.detail_due", HomeToday.ShortDate(d4)) : Loc.T("home.forms.detail_none");
        return new AttentionItem(
            overdue ? Tone.Err : dueSoon ? Tone.Warn : Tone.Teal,
            MaterialIconKind.FileDocumentOutline,
            string.IsNullOrWhiteSpace(f.Title) ? Loc.T("home.forms.untitled") : f.Title,
            HomeRoutes.MyForms)
        {
            Detail = detail,
            Pill = overdue ? new Pill(Loc.T("home.pill.overdue"), Tone.Err) : dueSoon ? new Pill(Loc.T("home.pill.due_soon"), Tone.Warn) : null,
            Rank = overdue ? 0 : dueSoon ? 1 : 2,
        };
    });
}
