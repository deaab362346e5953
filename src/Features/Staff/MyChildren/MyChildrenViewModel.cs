/*
 * Drives a staff page listing the active children of the signed-in staff member's brand as cards,
 * each with its location, today's register state, alerts and photo. LoadAsync requests children,
 * locations and today's marks together, builds the sorted card list into _all, and caches a
 * snapshot. When the children request fails while offline, the cached snapshot is shown with a
 * stale note instead. ApplyFilter copies the cards in _all that match the search text and the
 * filter into the bound Cards collection and raises change notifications for the derived counts
 * and visibility flags. While the page is active, realtime and app events queue a reload on the UI
 * thread, and a capture-protection handle is held until deactivation.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Platform.Desktop;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Staff.MyChildren;

[NavFeature("my-children", TitleKey = "staff-my-children.nav", Icon = "HumanChild",
    Section = NavSection.Children, Order = 5, Roles = ["staff"])]
public sealed partial class MyChildrenViewModel : PageViewModel
{
    /// <summary>
    /// Today's register marks from the last successful load or from the design data; null after a
    /// no-brand load or when the marks call returned no value.
    /// </summary>
    private IReadOnlyList<MyChildMark>? _marks;
    /// <summary>
    /// A non-null handle means the page is already subscribed, so OnActivated does not subscribe
    /// twice.
    /// </summary>
    private IDisposable? _liveChildren;
    private IDisposable? _liveAttendance;
    private IDisposable? _captureShield;

    protected override string TitleKey => "staff-my-children.title";
    public override string Subtitle => Loc.T("staff-my-children.subtitle");
    public string EmptyTitle => Loc.T(NoBrand ? "staff-my-children.empty.no_brand_title" : "staff-my-children.empty.title");
    public string EmptyBody => Loc.T(NoBrand ? "staff-my-children.empty.no_brand" : "staff-my-children.empty.body");
    public bool HasChildren => _all.Count > 0;
    public bool ShowNoMatches => HasChildren && Cards.Count == 0;
    public bool ShowEmpty => !IsLoading && ErrorMessage is null && !HasChildren;
    /// <summary>
    /// The spinner shows only while loading with no cards, so a refresh over existing cards does
    /// not blank the page.
    /// </summary>
    public bool ShowSpinner => IsLoading && !HasChildren;

    public int AllCount => _all.Count;
    /// <summary>
    /// Recounted over _all on every read; ApplyFilter raises their change notifications.
    /// </summary>
    public int InCount => _all.Count(c => c.IsIn);
    public int AlertCount => _all.Count(c => c.HasAlerts);
    public bool IsAll => Filter == MyChildrenFilter.All;
    public bool IsInToday => Filter == MyChildrenFilter.InToday;
    public bool IsAlerts => Filter == MyChildrenFilter.Alerts;

    /// <summary>
    /// The full sorted, unfiltered list, replaced as a whole by each Build call. Cards holds the
    /// filtered subset the view binds to.
    /// </summary>
    private List<MyChildCard> _all = [];
    public ObservableCollection<MyChildCard> Cards { get; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(EmptyTitle), nameof(EmptyBody))] private bool _noBrand;
    [ObservableProperty] private MyChildrenFilter _filter;
    [ObservableProperty] private string? _staleNote;
    [ObservableProperty] private string? _registerNote;
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private string _countText = "";

    /// <summary>Opens a card's child record.</summary>
    public IRelayCommand<MyChildCard?> OpenChild { get; }

    public MyChildrenViewModel()
    {
        OpenChild = new RelayCommand<MyChildCard?>(c =>
        {
            if (c is not null) Nav.Open("child-record", c.Id);
        });
        // ShowEmpty and ShowSpinner depend on the base class's IsLoading and ErrorMessage, so
        // changes to those two are forwarded.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(IsLoading) or nameof(ErrorMessage))
            {
                OnPropertyChanged(nameof(ShowEmpty));
                OnPropertyChanged(nameof(ShowSpinner));
            }
        };
    }

    [RelayCommand]
    private void SetFilter(MyChildrenFilter f) => Filter = f;

    [RelayCommand]
    private void ClearSearch() => Search = "";

    /// <summary>Enter in search with a single match opens it.</summary>
    [RelayCommand]
    private void OpenOnlyMatch()
    {
        // Acts only when exactly one card is visible; with zero or several matches nothing
        // happens.
        if (Cards.Count == 1) OpenChild.Execute(Cards[0]);
    }

    /// <summary>
    /// Every change to the search text re-filters at once.
    /// </summary>
    partial void OnSearchChanged(string value) => ApplyFilter();

    partial void OnFilterChanged(MyChildrenFilter value)
    {
        OnPropertyChanged(nameof(IsAll));
        OnPropertyChanged(nameof(IsInToday));
        OnPropertyChanged(nameof(IsAlerts));
        ApplyFilter();
    }

    protected override async Task LoadAsync()
    {
        // The staff profile's brand id, else the session's brand. Neither → no children page.
        var brand = Auth.Profile?.BrandId ?? Auth.Brand?.Id;
        // With no brand, the cached snapshot is overwritten with null and an empty list is built,
        // so the page shows the no-brand empty texts.
        NoBrand = string.IsNullOrWhiteSpace(brand);
        if (NoBrand)
        {
            StaleNote = null;
            _marks = null;
            Cache.Save(MyChildrenApi.CacheKey, (MyChildrenSnapshot?)null);
            Build([], [], null, Formats.Today);
            return;
        }

        // All three requests start before the await, so they run concurrently. Today is read once
        // so the marks request and SetToday use the same day.
        var childrenTask = MyChildrenApi.Children(brand);
        var locationsTask = MyChildrenApi.Locations();
        var today = Formats.Today;
        var marksTask = MyChildrenApi.Marks(today);
        await Task.WhenAll(childrenTask, locationsTask, marksTask);

        // Only the children result decides success; a failed locations call falls back to an empty
        // list and a failed marks call to null.
        var children = childrenTask.Result.ValueOrDefault;
        if (children is null)
        {
            // The cache is consulted only when offline; any other failure goes to the error
            // branch.
            var stale = childrenTask.Result.IsOffline
                ? Cache.TryLoad<MyChildrenSnapshot>(MyChildrenApi.CacheKey)
                : null;
            // A snapshot holding any child of another brand is not shown.
            if (stale is not null && stale.Children.Any(c => c.BrandId != brand)) stale = null;
            // The snapshot is used only when no cards are on screen. An offline reload after an
            // earlier success keeps the current cards and shows the plain stale note, without a
            // time.
            if (stale is not null && _all.Count == 0)
            {
                // Null marks make Build set the register-unavailable note whenever at least one
                // card exists.
                Build(stale.Children, stale.Locations, null, today); // no register lines offline
                var at = Cache.SavedAt(MyChildrenApi.CacheKey);
                StaleNote = at is { } a ? Loc.T("staff-my-children.stale.at", Formats.DateAndTime(a)) : Loc.T("staff-my-children.stale");
            }
            else if (_all.Count > 0 && childrenTask.Result.IsOffline)
            {
                StaleNote = Loc.T("staff-my-children.stale");
            }
            else
            {
                // If the failure carries no message of its own, a generic load-failed text is
                // used. Cards from an earlier load stay in _all.
                ErrorMessage = childrenTask.Result.ErrorMessage ?? Loc.T("common.load_failed");
            }
            return;
        }

        // A successful load clears any stale note from an earlier offline load.
        StaleNote = null;
        var locations = locationsTask.Result.ValueOrDefault ?? [];
        _marks = marksTask.Result.ValueOrDefault;
        Build(children, locations, _marks, today);
        // Photo kept only for photo-consented children.
        Cache.Save(MyChildrenApi.CacheKey, new MyChildrenSnapshot
        {
            Children = children.Select(c => new HubChild
            {
                Id = c.Id, BrandId = c.BrandId, LocationId = c.LocationId, DisplayName = c.DisplayName,
                Status = c.Status, Schedule = c.Schedule, ConsentPhotos = c.ConsentPhotos,
                PhotoUrl = c.ConsentPhotos == true ? c.PhotoUrl : null, Allergies = c.Allergies, Medication = c.Medication
            }).ToList(),
            Locations = locations
        });
    }

    private void Build(IEnumerable<HubChild> children, IEnumerable<HubLocation> locations,
        IReadOnlyList<MyChildMark>? marks, DateTime today)
    {
        // Locations with blank ids are dropped. A duplicated id keeps its first name: two entries
        // with id "l1", named A and then B, map to A.
        var names = locations.Where(l => !string.IsNullOrWhiteSpace(l.Id)).GroupBy(l => l.Id!)
            .ToDictionary(g => g.Key, g => g.First().Name);
        // Inactive children get no card, and a missing or unknown location gives a null name.
        // Cards are sorted by name, ignoring case under the current culture.
        _all = children.Where(c => c.IsActive)
            .Select(c => new MyChildCard(c, c.LocationId is not null && names.TryGetValue(c.LocationId, out var n) ? n : null, OpenChild))
            .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        foreach (var c in _all)
        {
            c.SetToday(marks, today);
            // Photos are not fetched in design mode; ApplyDesignData assigns portraits itself.
            if (!DesignMode) c.LoadPhoto();
        }
        RegisterNote = marks is null && _all.Count > 0 ? Loc.T("staff-my-children.register_unavailable") : null;
        IsEmpty = _all.Count == 0;
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        var q = Search?.Trim() ?? "";
        var shown = _all.Where(c => c.Matches(q) && Filter switch
        {
            MyChildrenFilter.InToday => c.IsIn,
            MyChildrenFilter.Alerts => c.HasAlerts,
            _ => true
        }).ToList();
        // Cards is a get-only bound collection, so it is cleared and refilled rather than
        // replaced.
        Cards.Clear();
        foreach (var c in shown) Cards.Add(c);
        // When nothing is filtered out, the total is shown, in the singular form for exactly one
        // child. Otherwise both numbers are shown: 3 matches out of 12 children passes 3 and 12 to
        // the filtered text.
        CountText = shown.Count == _all.Count
            ? Loc.T(_all.Count == 1 ? "staff-my-children.count_one" : "staff-my-children.count", _all.Count)
            : Loc.T("staff-my-children.count_filtered", shown.Count, _all.Count);
        // These values derive from _all and Cards, which raise no notifications for them, so every
        // filter pass announces them.
        OnPropertyChanged(nameof(HasChildren));
        OnPropertyChanged(nameof(ShowNoMatches));
        OnPropertyChanged(nameof(ShowEmpty));
        OnPropertyChanged(nameof(ShowSpinner));
        OnPropertyChanged(nameof(AllCount));
        OnPropertyChanged(nameof(InCount));
        OnPropertyChanged(nameof(AlertCount));
    }

    public override void OnActivated()
    {
        // Capture protection is requested once per activation and never in design mode.
        if (!DesignMode && _captureShield is null) _captureShield = CaptureProtection.Request();
        _liveChildren ??= Realtime.Subscribe("children", Reload);
        _liveAttendance ??= Realtime.Subscribe("attendance", Reload);
        // Paired with Events.Off in OnDeactivated, so the handler is registered only while the
        // page is active.
        Events.On(AppEvents.ChildrenChanged, Reload);
    }

    public override void OnDeactivated()
    {
        // Each handle is disposed and nulled, so the next activation subscribes again.
        _captureShield?.Dispose(); _captureShield = null;
        _liveChildren?.Dispose(); _liveChildren = null;
        _liveAttendance?.Dispose(); _liveAttendance = null;
        Events.Off(AppEvents.ChildrenChanged, Reload);
    }

    private void Reload()
    {
        if (DesignMode) return;
        // The refresh runs on the UI thread, whichever thread raised the event. The IsLoading
        // check skips the refresh when a load is already running.
        Dispatcher.UIThread.Post(() => { if (!IsLoading) RefreshCommand.Execute(null); });
    }

    /// <summary>Design-time XAML preview: a realistic mixed-alert cohort with today's register.</summary>
    public override void ApplyDesignData()
    {
        // A fixed day, so the "wed" schedule key and the marks below describe the same day.
        var today = new DateTime(2026, 9, 30);
        var locs = new[] { "Willow Room", "Oak Room", "Acorn Room" }
            .Select((r, i) => new HubLocation { Id = $"l{i}", Name = r }).ToList();
        // Loc is an index into locs. In sets the morning schedule flag.
        var roster = new (string Name, int Loc, string? Allergies, string? Meds, bool In)[]
        {
            ("Ava Thompson", 0, "Peanuts and tree nuts", "Adrenaline auto-injector (in the red bag)", true),
            ("Oliver Khan", 0, null, null, true), ("Isla Morgan", 1, "Dairy", null, true),
            ("Noah Bennett", 1, null, "Inhaler (salbutamol) before outdoor play", true),
            ("Amelia Clarke", 2, null, null, true), ("Leo Hughes", 0, null, null, false),
            ("Freya Patel", 2, "Egg", null, true), ("Harry Wilson", 1, null, null, true),
            ("Mia Robinson", 0, null, null, true), ("Theo Adeyemi", 2, "Sesame", "Antihistamine as needed", true),
            ("Poppy Evans", 1, null, null, false), ("Jacob Murphy", 2, null, null, true)
        };
        // Each child at an index with remainder 1 when divided by 3 has no photo and no photo
        // consent: index 1 has none, index 4 has both. The afternoon flag is set only when the
        // child attends and the index is even.
        var kids = roster.Select((k, i) => new HubChild
        {
            Id = $"c{i}", DisplayName = k.Name, LocationId = $"l{k.Loc}", Status = "active",
            PhotoUrl = i % 3 == 1 ? null : "design", ConsentPhotos = i % 3 != 1,
            Allergies = k.Allergies, Medication = k.Meds,
            Schedule = JsonSerializer.SerializeToElement(new Dictionary<string, object>
                { ["wed"] = new { am = k.In, pm = k.In && i % 2 == 0 } })
        }).ToList();
        // Arrival times are minute offsets from a fixed morning start, written as round-trip "O"
        // strings.
        var start = new DateTimeOffset(2026, 9, 30, 7, 0, 0, TimeSpan.Zero);
        _marks =
        [
            new MyChildMark { ChildId = "c0", Status = "present", TimeSlot = "am", ArrivedAt = start.AddMinutes(12).ToString("O") },
            new MyChildMark { ChildId = "c1", Status = "present", TimeSlot = "am", ArrivedAt = start.AddMinutes(20).ToString("O") },
            new MyChildMark { ChildId = "c2", Status = "late", TimeSlot = "am", ArrivedAt = start.AddMinutes(95).ToString("O") },
            new MyChildMark { ChildId = "c3", Status = "present", TimeSlot = "am", ArrivedAt = start.AddMinutes(34).ToString("O") },
            new MyChildMark { ChildId = "c4", Status = "absent", TimeSlot = "am" },
            new MyChildMark { ChildId = "c6", Status = "present", TimeSlot = "am", ArrivedAt = start.AddMinutes(41).ToString("O") },
            new MyChildMark { ChildId = "c7", Status = "present", TimeSlot = "am", ArrivedAt = start.AddMinutes(8).ToString("O") },
            new MyChildMark { ChildId = "c9", Status = "present", TimeSlot = "am", ArrivedAt = start.AddMinutes(27).ToString("O") }
        ];
        // Build runs first because it replaces _all; portraits are then assigned to the new cards.
        Build(kids, locs, _marks, today);
        int n = 0;
        // Portraits are numbered in the sorted card order, counting only cards whose PhotoUrl is
        // "design".
        foreach (var c in _all.Where(c => c.PhotoUrl == "design")) c.Photo = MyChildrenPhotos.DesignPortrait(n++);
    }
}
