/*
 * View model for a parent's home page. LoadAsync fetches the active children, makes one store per
 * child and loads the account-wide feed. Rebuild then turns the selected child's store and the
 * feed into a switcher, a today card, a what's new card and tiles split into two columns. Select
 * changes the child and reloads a stale store. Live table subscriptions, opened on activation and
 * closed on deactivation, trigger a debounced refresh. The selected id is static, so a new
 * instance opens on the same child, and design data replaces every loader with fixed children,
 * stores and a feed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Platform;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;
using ZalvoVo.Desktop.Features.Children.Record.Sections.Photos;
using ZalvoVo.Desktop.ViewModels;
using ZalvoVo.Desktop.Views.Shell;

namespace ZalvoVo.Desktop.Features.ParentHome;

[NavFeature("home", TitleKey = "home.nav", Icon = "HomeOutline", Section = NavSection.Overview, Order = 0, Roles = ["parent"])]
public sealed partial class ParentHomePageViewModel : PageViewModel, IDrawsOwnHeader
{
    public override string Title => "Home";
    /// <summary>
    /// Uses the first word of the display name, so "Ann Lee" gives "Hello, Ann"; a missing, empty
    /// or all-space name falls back to "Home".
    /// </summary>
    public string Greeting => FirstName is { Length: > 0 } first ? "Hello, " + first : "Home";
    public string DateLine => PDates.LongDay(PDates.Today);

    /// <summary>
    /// RemoveEmptyEntries skips leading or doubled spaces, so " Ann" still yields "Ann"; a null
    /// profile or name becomes an empty string rather than null.
    /// </summary>
    private static string FirstName =>
        (Core.Svc.Auth.Profile?.DisplayName ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";

    /// <summary>
    /// The switcher appears only with two or more children; RebuildChips raises this after
    /// refilling Chips, since nothing else notifies it.
    /// </summary>
    public bool ShowSwitcher => Chips.Count > 1;

    /// <summary>
    /// Each table gets one realtime subscription while the page is active; a change to any of them
    /// schedules the same debounced full refresh.
    /// </summary>
    private static readonly string[] LiveTables =
        { "children", "attendance", "observations", "child_photos", "notifications", "child_incidents" };
    /// <summary>
    /// Keyed by child id and rebuilt from scratch on every load, so a store never outlives the
    /// children list it came from.
    /// </summary>
    private readonly Dictionary<string, PChildStore> _stores = new();
    private List<PChild> _children = [];
    private PFeed _feed = new();
    /// <summary>
    /// Non-empty exactly while the page is subscribed; OnActivated uses that to avoid subscribing
    /// twice.
    /// </summary>
    private readonly List<IDisposable> _live = [];
    /// <summary>
    /// Created lazily on the first live change and reused for every later one.
    /// </summary>
    private DispatcherTimer? _liveDebounce;
    /// <summary>Held statically so a selection survives a fresh page build.</summary>
    private static string? _rememberedChildId;

    public ObservableCollection<ChildChip> Chips { get; } = [];
    /// <summary>Two columns, tiles alternating left then right.</summary>
    public ObservableCollection<PTile> LeftTiles { get; } = [];
    public ObservableCollection<PTile> RightTiles { get; } = [];

    [ObservableProperty] private TodayTile? _today;
    [ObservableProperty] private NewTile? _whatsNew;
    /// <summary>
    /// Loaded and HasChildren together choose exactly one of spinner, empty state or bento.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowEmpty), nameof(ShowBento), nameof(ShowSpinner))] private bool _loaded;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowEmpty), nameof(ShowBento))] private bool _hasChildren;

    /// <summary>
    /// True when the children list itself failed to load, as opposed to the
    /// account genuinely having none. The empty state only changes its sentence.
    /// </summary>
    [ObservableProperty] private bool _loadFailed;

    /// <summary>
    /// Set only in Rebuild; BellText is not tied to it and is raised by hand there.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasBellBadge))] private int _bellCount;
    public bool HasBellBadge => BellCount > 0;
    /// <summary>
    /// Caps the badge text, so 7 shows "7" and 120 shows "99+".
    /// </summary>
    public string BellText => BellCount <= 99 ? BellCount.ToString(CultureInfo.InvariantCulture) : "99+";

    public bool ShowSpinner => !Loaded;
    public bool ShowEmpty => Loaded && !HasChildren;
    public bool ShowBento => Loaded && HasChildren;
    /// <summary>
    /// LoadFailed has no change notification for this pair, so LoadAsync raises EmptyTitle and
    /// EmptyBody itself.
    /// </summary>
    public string EmptyTitle => LoadFailed ? "We couldn't load your children just now" : "No children linked to your account yet";
    public string EmptyBody => LoadFailed
        ? "Press refresh to try again."
        : "If that's not right, message us and we'll sort it.";

    /// <summary>
    /// Runs the whole load: children, then stores, then the selected child and the feed in
    /// parallel, then a first Rebuild, then the remaining children in the background.
    /// </summary>
    protected override async Task LoadAsync()
    {
        var me = Core.Svc.Auth.UserId;
        // A null result is treated as a failed query; the select list names the columns the stores
        // and tiles read.
        var kids = (await Api.GetAsync<List<PChild>>(
            "children?select=id,brand_id,location_id,room_id,display_name,first_name,schedule,status,photo_url" +
            "&status=eq.active&order=display_name.asc")).ValueOrDefault;
        if (kids is not null)
        {
            _children = kids;
            LoadFailed = false;
        }
        else
        {
            // A refresh that fails keeps what is already on screen; only a first
            // load with nothing to show counts as the children query failing.
            LoadFailed = _children.Count == 0;
        }
        // Raised manually because both texts derive from LoadFailed without a
        // NotifyPropertyChangedFor link.
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyBody));
        HasChildren = _children.Count > 0;

        // Every store is replaced, so a refresh reloads all children rather than reusing earlier
        // data.
        _stores.Clear();
        foreach (var c in _children) _stores[c.Id] = new PChildStore(c);
        // Read after _children is replaced, so a remembered id that is no longer active falls back
        // to the first child.
        var selected = Selected;

        // The feed is account wide, so it loads once and is shared. It is loaded
        // together with the selected child alone so the first render carries a
        // child and the bell total at once. The other children are loaded in the
        // background and drop into the switcher.
        var parts = new List<Task>();
        // Only the selected child is awaited; the others start after the first render.
        if (selected is not null) parts.Add(_stores[selected.Id].LoadAsync());
        var feed = new PFeed();
        // Without a user id the feed is skipped and stays an empty PFeed, giving a bell of zero;
        // with one, it receives every child id, not just the selected one.
        if (!string.IsNullOrEmpty(me)) parts.Add(feed.LoadAsync(me!, _children.Select(c => c.Id).ToList()));
        await Task.WhenAll(parts);
        // The new feed is swapped in only once loaded, so nothing renders from a half-filled feed.
        _feed = feed;

        // Set before Rebuild so the bento is visible when the tiles land.
        Loaded = true;
        Rebuild();
        foreach (var c in _children.Where(c => c.Id != selected?.Id))
        {
            // Each background load, whether it succeeds or not, posts a chip rebuild to the UI
            // thread so that child's status dot appears; the tiles are not rebuilt, since they
            // show only the selected child.
            _ = _stores[c.Id].LoadAsync().ContinueWith(
                _ => Dispatcher.UIThread.Post(RebuildChips));
        }
    }

    // ---- Live updates ----

    public override void OnActivated()
    {
        // Design mode never subscribes, and a second activation without a deactivation is ignored.
        if (DesignMode || _live.Count > 0) return;
        foreach (var table in LiveTables)
            _live.Add(Realtime.Subscribe(table, OnLiveChange));
        // A page coming back refreshes once to catch changes made while it was unsubscribed, but
        // not before the first load has finished or while a load is running.
        if (Loaded && !IsLoading) RefreshCommand.Execute(null);
    }

    public override void OnDeactivated()
    {
        foreach (var sub in _live) sub.Dispose();
        _live.Clear();
        // Stopping the timer drops a pending refresh so none fires after leaving the page.
        _liveDebounce?.Stop();
    }

    /// <summary>
    /// Trailing debounce on the UI thread: every change restarts a 600 ms timer, so a burst of ten
    /// changes 100 ms apart yields one refresh 600 ms after the last.
    /// </summary>
    private void OnLiveChange() => Dispatcher.UIThread.Post(() =>
    {
        if (_liveDebounce is null)
        {
            _liveDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            _liveDebounce.Tick += (_, _) =>
            {
                _liveDebounce.Stop();
                // A tick during a running load is dropped instead of starting a second load.
                if (!IsLoading) RefreshCommand.Execute(null);
            };
        }
        _liveDebounce.Stop();
        _liveDebounce.Start();
    });

    // ---- Selection ----

    private PChild? Selected =>
        _children.FirstOrDefault(c => c.Id == _rememberedChildId) ?? _children.FirstOrDefault();

    /// <summary>
    /// Called from a chip command. It rebuilds at once with whatever the store holds, then reloads
    /// the store if it was never loaded or is over 45 seconds old.
    /// </summary>
    private async void Select(string childId)
    {
        // Reselecting the current child does nothing once a build has happened; before the first
        // build the same id still builds.
        if (_rememberedChildId == childId && _built) return;
        _rememberedChildId = childId;

        Rebuild();
        if (_stores.TryGetValue(childId, out var store) &&
            (!store.Loaded || DateTime.UtcNow - store.LoadedAt > TimeSpan.FromSeconds(45)) &&
            !DesignMode)
        {
            await store.LoadAsync();
            // After the await, the tiles are rebuilt only if this child is still the selection, so
            // a slow load cannot overwrite a later click.
            if (_rememberedChildId == childId) Rebuild();
        }
    }

    /// <summary>
    /// Recreates every chip rather than updating them, marking the selected one and giving each its
    /// own select command and avatar load.
    /// </summary>
    private void RebuildChips()
    {
        var sel = Selected;
        Chips.Clear();
        foreach (var c in _children)
        {
            // A store that has not loaded yet gives a null status; StatusDot is set only when
            // PBrand.Attendance returns a colour.
            var status = _stores.TryGetValue(c.Id, out var s) && s.Loaded ? s.Day(PDates.Today).Status : null;
            var chip = new ChildChip
            {
                Id = c.Id, FirstName = c.FirstNameOnly, Initials = c.Initials,
                IsSelected = c.Id == sel?.Id,
                StatusDot = PBrand.Attendance(status) is { } sc ? PBrand.Solid(sc) : null,
                SelectCommand = new RelayCommand(() => Select(c.Id)),
            };
            Chips.Add(chip);
            // The chip keeps its initials when no avatar resolves.
            _ = LoadAvatarAsync(c.PhotoUrl, 68, b => chip.Avatar = b);
        }
        OnPropertyChanged(nameof(ShowSwitcher));
    }

    // ---- Assembly ----

    private void Rebuild()
    {
        // Marks that a build has happened, which Select's early return depends on.
        _built = true;
        RebuildChips();
        LeftTiles.Clear();
        RightTiles.Clear();

        // The bell counts every unread thing across every linked child.
        BellCount = _feed.Unread + _feed.SupportUnread + _feed.Incidents.Count;
        OnPropertyChanged(nameof(BellText));

        var child = Selected;
        // With no child or no store, the today and what's new cards are cleared and the columns
        // stay empty from the clears above.
        if (child is null || !_stores.TryGetValue(child.Id, out var store))
        {
            Today = null;
            WhatsNew = null;
            return;
        }

        Today = BuildToday(child, store);
        WhatsNew = BuildNew(child);

        // Builders that return null drop out through OfType. The list order sets tile positions.
        var tiles = new List<PTile>
        {
            BuildAttendance(child, store),
            BuildMood(child, store),
            BuildUpdates(child, store),
            BuildPhoto(child, store),
            BuildZones(child, store),
            BuildLatest(child, store),
            BuildFood(child, store),
            BuildComing(store),
        }.OfType<PTile>().ToList();

        // Even indices go left and odd ones right, so five tiles give three on the left and two on
        // the right, and a dropped tile shifts every later one across.
        for (var i = 0; i < tiles.Count; i++)
            (i % 2 == 0 ? LeftTiles : RightTiles).Add(tiles[i]);
    }

    // ---- Navigation ----

    private IRelayCommand OpenRecord(PChild child) =>
        new RelayCommand(() => Nav.Open("child-record", child.Id));

    // ---- Today ----

    private TodayTile BuildToday(PChild child, PChildStore store)
    {
        var day = store.Day(PDates.Today);
        // A null colour leaves no pill dot and tints the pill with the accent colour instead.
        var colour = PBrand.Attendance(day.Status);
        TodayTile tile = new()
        {
            Id = "today",
            Name = child.Name,
            Place = store.Place,
            Initials = child.Initials,
            PillTitle = day.Title,
            PillDot = colour is { } c ? PBrand.Solid(c) : null,
            PillFill = PBrand.Tint(colour ?? PBrand.Accent, 0.16, 0.26),
            Times = day.Times,
            Schedule = day.WasExpected ? day.ScheduledLabel : null,
            OpenCommand = OpenRecord(child),
            Spoken = string.Join(", ", new[] { child.Name, day.Title, day.ScheduledLabel, store.Place }.OfType<string>()),
        };
        // The same source as the child record avatar: children.photo_url.
        _ = LoadAvatarAsync(child.PhotoUrl, 112, b => tile.Avatar = b);
        // Returned before the avatar arrives; the callback sets it on this tile later.
        return tile;
    }

    // ---- What's new ----

    private NewTile BuildNew(PChild child)
    {
        // At most three rows in priority order: up to two incidents, then a support reply, then
        // notes filling what is left. Two incidents plus support leaves no note; one incident
        // without support leaves two.
        var rows = new List<NewRow>();
        var primary = PBrand.Color("PPrimaryColor");
        var accent = PBrand.Accent;

        foreach (var inc in _feed.Incidents.Take(2))
        {
            // An incident whose child is not among the active children is shown against the
            // selected child.
            var incChild = _children.FirstOrDefault(c => c.Id == inc.ChildId) ?? child;
            rows.Add(new NewRow
            {
                Icon = MaterialIconKind.Bandage,
                Title = inc.Kind.Equals("accident", StringComparison.OrdinalIgnoreCase) ? "Accident report" : "Incident report",
                Body = incChild.Name + " · please confirm you've seen it",
                Time = PDates.Relative(inc.HappenedAt),
                Unread = true, Pinned = true,
                Command = OpenRecord(incChild),
            });
        }
        if (_feed.SupportUnread > 0)
        {
            rows.Add(new NewRow
            {
                Icon = MaterialIconKind.Lifebuoy,
                Title = "Support replied",
                Body = _feed.SupportUnread == 1 ? "1 new message" : $"{_feed.SupportUnread} new messages",
                Time = PDates.Relative(_feed.SupportLatestAt),
                Unread = true, Pinned = true,
                Command = new RelayCommand(OpenSupport),
            });
        }
        // Max guards the count at zero once three rows are taken.
        foreach (var note in _feed.Notes.Take(Math.Max(0, 3 - rows.Count)))
        {
            rows.Add(new NewRow
            {
                Icon = NoteIcon(note.Category),
                Title = note.Title,
                Body = note.Body,
                Time = PDates.Relative(note.CreatedAt),
                Unread = !note.Seen,
                Pinned = false,
                Command = new RelayCommand(() => OpenNote(note, child)),
            });
        }

        rows = rows.Take(3).ToList();
        // Copies each row with styling: pinned rows get a solid primary fill with white ink,
        // others an accent tint, and every row but the last gets a divider.
        var activeRows = rows.Select((r, i) => new NewRow
        {
            Icon = r.Icon, Title = r.Title, Body = r.Body, Time = r.Time,
            Unread = r.Unread, Pinned = r.Pinned, Command = r.Command,
            IconFill = r.Pinned ? PBrand.Solid(primary) : PBrand.Tint(accent, 0.15, 0.15),
            IconInk = r.Pinned ? PBrand.Solid(Colors.White) : PBrand.Solid(accent),
            ShowDivider = i < rows.Count - 1,
        }).ToList();

        return new NewTile
        {
            Id = "new",
            Rows = activeRows,
            EmptyText = _feed.Loaded ? "All caught up" : "Checking for news…",
            Count = _feed.Unread + _feed.SupportUnread + _feed.Incidents.Count,
            CanMarkAll = _feed.Unread > 0,
            SeeAllCommand = new RelayCommand(OpenNotifications),
            MarkAllCommand = new AsyncRelayCommand(async () => { await _feed.MarkAllReadAsync(); Rebuild(); }),
            OpenCommand = rows.Count == 0 ? new RelayCommand(OpenNotifications) : null,
            Spoken = rows.Count == 0 ? "What's new: all caught up" : "What's new",
        };
    }

    /// <summary>
    /// Case-insensitive on the category; null and unknown categories both get the bell icon.
    /// </summary>
    private static MaterialIconKind NoteIcon(string? category) => category?.ToLowerInvariant() switch
    {
        "attendance" => MaterialIconKind.CalendarCheckOutline,
        "observations" or "observation" => MaterialIconKind.ClipboardTextOutline,
        "photos" or "photo" => MaterialIconKind.ImageOutline,
        "consent" => MaterialIconKind.ShieldAccountOutline,
        "support" => MaterialIconKind.Lifebuoy,
        "announcement" => MaterialIconKind.BullhornOutline,
        _ => MaterialIconKind.BellOutline,
    };

    private void OpenNote(PNote note, PChild child)
    {
        // Marking seen runs in the background and the page rebuilds when it finishes, whatever the
        // outcome; navigation below does not wait for it.
        _ = _feed.MarkSeenAsync(note).ContinueWith(
            _ => Dispatcher.UIThread.Post(Rebuild));

        if (note.Category?.Equals("support", StringComparison.OrdinalIgnoreCase) == true)
        {
            OpenSupport();
            return;
        }
        // A note about a child opens that child's record when only one child is
        // linked; otherwise it goes to the full feed.
        if (note.IsAboutAChild && _children.Count == 1)
        {
            // With one linked child the selected child is that child, so the note opens its
            // record.
            Nav.Open("child-record", child.Id);
            return;
        }
        OpenNotifications();
    }

    /// <summary>Clears the support "new" cue and opens support.</summary>
    private void OpenSupport()
    {
        // The cue is cleared before navigating to support.
        _feed.SupportOpened();
        Nav.GoTo("support");
    }

    [RelayCommand]
    private void OpenNotifications() => Nav.Open("parent-notifications", null);

    [RelayCommand]
    private void ContactSupport() => OpenSupport();

    /// <summary>Opens the cards of every linked child.</summary>
    [RelayCommand]
    private void OpenChildren() => Nav.Open("parent-children");

    // ---- Attendance ----

    private AttendanceTile? BuildAttendance(PChild child, PChildStore store)
    {
        // No tile when the tally has no rate; a rate of 0.876 rounds to 88 and shows "88%".
        var tally = store.TermTally();
        if (tally.Rate is not { } rate) return null;
        var percent = Math.Round(rate * 100).ToString("0", CultureInfo.InvariantCulture) + "%";

        var slices = new List<ChartSlice>();
        // Zero counts make no slice, and each of the three statuses is expected to map to a
        // colour.
        void Add(int n, string status) { if (n > 0) slices.Add(new ChartSlice(n, PBrand.Solid(PBrand.Attendance(status)!.Value))); }
        Add(tally.Present, "present");
        Add(tally.Late, "late");
        Add(tally.Absent, "absent");

        // Mon to Fri.
        var week = PDates.Weekdays(PDates.DefaultDay()).Select(d =>
        {
            var day = store.Day(d);
            var status = PBrand.Attendance(day.Status);
            // A recorded status is filled, an expected day with no status is a ring, and any other
            // weekday is a small pip.
            var kind = status is not null ? "filled" : day.WasExpected ? "ring" : "pip";
            return new WeekDot
            {
                Letter = PDates.WeekdayShort(d)[..1],
                IsToday = d == PDates.Today,
                Kind = kind,
                Fill = status is { } c ? PBrand.Solid(c) : PBrand.Tint(PBrand.Color("BrightColor"), 0.08, 0.1),
                Ring = PBrand.Tint(PBrand.Color("EdgeColor"), d > PDates.Today ? 0.4 : 0.95, d > PDates.Today ? 0.5 : 1),
            };
        }).ToList();

        return new AttendanceTile
        {
            Id = "attendance", Percent = percent, Slices = slices, Label = tally.Label,
            Counts = $"In {tally.Present} · Late {tally.Late} · Off {tally.Absent}",
            Week = week, OpenCommand = OpenRecord(child),
            Spoken = $"Attendance this term {percent}: {tally.Present} present, {tally.Late} late, {tally.Absent} absent days",
        };
    }

    // ---- Mood ----

    private static string? MoodText(string? label, int? score)
    {
        // A label wins over a score: "very_happy" becomes "Very happy". Without one, scores 1 to 5
        // map to words and any other score gives null.
        var raw = label?.Trim();
        if (!string.IsNullOrEmpty(raw))
        {
            var spaced = raw.Replace('_', ' ');
            return char.ToUpperInvariant(spaced[0]) + spaced[1..];
        }
        return score switch { 1 => "Very low", 2 => "Low", 3 => "Steady", 4 => "Good", 5 => "Great", _ => null };
    }

    private MoodTile? BuildMood(PChild child, PChildStore store)
    {
        // Only observations carrying a score count; none means no tile.
        var marked = store.Observations.Where(o => o.Score is not null).ToList();
        if (marked.Count == 0) return null;

        // One point per school day: the mean of that day's scores.
        var mean = marked.GroupBy(PChildStore.DayKeyOf)
            .ToDictionary(g => g.Key, g => g.Average(o => (double)o.Score!.Value));

        // Index 0 is the oldest of the 14 school days; days with no scored note leave a gap rather
        // than a zero.
        var schoolDays = store.SchoolDaysEndingAt(PDates.DefaultDay(), 14);
        var points = new List<(int Index, double Score)>();
        for (var i = 0; i < schoolDays.Count; i++)
            if (mean.TryGetValue(PDates.Key(schoolDays[i]), out var v)) points.Add((i, v));

        // The trend compares the last seven school days with the seven before.
        double? Avg(int from, int to) { var v = points.Where(p => p.Index >= from && p.Index < to).Select(p => p.Score).ToList(); return v.Count > 0 ? v.Average() : null; }
        var recent = Avg(7, 14); var earlier = Avg(0, 7);
        // A gap over 0.2 sets the trend, so a recent 3.6 against an earlier 3.2 gives 1, while 3.3
        // against 3.2 gives 0; an empty half gives 0.
        var trend = recent is { } r && earlier is { } e ? (r - e > 0.2 ? 1 : e - r > 0.2 ? -1 : 0) : 0;

        // The first scored observation is taken as the latest, so the store's order decides which
        // one this is.
        var latest = marked[0];
        var word = MoodText(latest.MoodLabel, latest.MoodScore) ?? "—";
        // Fewer than three points marks the chart as not enough, and the spoken average is left
        // out.
        var enough = points.Count >= 3;

        var tile = new MoodTile
        {
            Id = "mood", Word = word, Trend = trend, Enough = enough,
            Points = points, Accent = PBrand.Accent, OpenCommand = OpenRecord(child),
        };
        var average = enough ? Avg(0, 14) : null;
        tile.Spoken = average is { } avg
            ? $"Mood over the last 14 school days: about {Math.Round(avg)} out of 5. Latest: {word}"
            : "Mood: not enough mood notes yet";
        return tile;
    }

    // ---- Updates ----

    private UpdatesTile? BuildUpdates(PChild child, PChildStore store)
    {
        // Six weeks ending with this one: index 0 starts five Mondays back and index 5 is the
        // current week.
        var monday = PDates.Monday(PDates.Today);
        var weekStarts = Enumerable.Range(0, 6).Select(i => monday.AddDays(-7 * (5 - i))).ToList();
        var earliestKey = PDates.Key(weekStarts[0]);

        var counts = new int[6];
        foreach (var o in store.Observations)
        {
            var key = PChildStore.DayKeyOf(o);
            // Day keys are compared ordinally to skip anything before the earliest week, as the
            // other tiles filter by key.
            if (string.CompareOrdinal(key, earliestKey) < 0) continue;
            if (PDates.Date(key) is not { } d) continue;
            // An observation is placed by the Monday of its week; a week outside the six, such as
            // a future one, gives -1 and is not counted.
            var idx = weekStarts.IndexOf(PDates.Monday(d));
            if (idx >= 0) counts[idx]++;
        }
        var thisWeekKey = PDates.Key(monday);
        // Photos from this Monday on; a photo with no day key becomes "", which sorts before any
        // key, so it is left out.
        var photos = store.Photos.Count(p => string.CompareOrdinal(PDates.DayKey(p.CreatedAt) ?? "", thisWeekKey) >= 0);

        // No tile when six weeks hold no observations and this week holds no photos.
        if (counts.Sum() == 0 && photos == 0) return null;
        return new UpdatesTile
        {
            Id = "updates", ThisWeek = counts[5], PhotosThisWeek = photos, Counts = counts, Accent = PBrand.Accent,
            OpenCommand = OpenRecord(child),
            Spoken = $"{counts[5]} observations and {photos} photos this week",
        };
    }

    // ---- Latest photo ----

    private PhotoTile? BuildPhoto(PChild child, PChildStore store)
    {
        // The first photo is treated as the latest, so the store's order sets which one shows.
        var row = store.Photos.FirstOrDefault();
        if (row is null) return null;
        var day = PDates.DayKey(row.CreatedAt);
        // Counts photos from the same day, so four that day show "More" as 3.
        var same = store.Photos.Count(p => PDates.DayKey(p.CreatedAt) == day);
        // The friendly date and the clock time, with any empty part dropped so no stray space
        // remains.
        var when = string.Join(" ", new[] { PDates.Date(day!) is { } d ? PDates.Friendly(d) : "", PDates.Clock(row.CreatedAt) }.Where(s => !string.IsNullOrEmpty(s)));
        var tile = new PhotoTile
        {
            Id = "photo", When = when, More = Math.Max(0, same - 1), OpenCommand = OpenRecord(child),
            Spoken = "Latest photo, " + when,
        };
        // The tile is returned at once; its image is set when the load completes.
        _ = LoadPhotoAsync(row, tile);
        return tile;
    }

    // ---- Zones ----

    private ZonesTile? BuildZones(PChild child, PChildStore store)
    {
        // Considers notes from the last 30 days that have a zone, and needs at least three of them
        // for a tile.
        var fromKey = PDates.Key(PDates.Today.AddDays(-30));
        var zoned = store.Observations.Where(o => string.CompareOrdinal(PChildStore.DayKeyOf(o), fromKey) >= 0
                                                  && !string.IsNullOrWhiteSpace(o.Zone)).ToList();
        if (zoned.Count < 3) return null;

        // Normalised so a capitalised zone and a lower cased one land in one
        // slice instead of two.
        var counts = zoned.GroupBy(o => o.Zone!.Trim().ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.Count());
        var zones = new[] { "green", "yellow", "blue", "red" };
        // Only the four known zones become slices, in a fixed order. Other zones still count in
        // the total, so three green and one purple give "green 75 percent".
        var present = zones.Where(z => counts.GetValueOrDefault(z) > 0)
            .Select(z => (Zone: z, Count: counts[z])).ToList();
        if (present.Count == 0) return null;

        // OrderByDescending is stable, so a tie goes to the zone earlier in the fixed order.
        var top = present.OrderByDescending(s => s.Count).First().Zone;
        return new ZonesTile
        {
            Id = "zones",
            Slices = present.Select(s => new ChartSlice(s.Count, PBrand.Solid(PBrand.Zone(s.Zone) ?? PBrand.Accent))).ToList(),
            Headline = "Mostly " + top + " zone", OpenCommand = OpenRecord(child),
            Spoken = "Zones in the last 30 days: " + string.Join(", ", present.Select(s => $"{s.Zone} {Math.Round(100d * s.Count / zoned.Count)} percent")),
        };
    }

    // ---- Latest observation ----

    private LatestTile? BuildLatest(PChild child, PChildStore store)
    {
        // The first observation is treated as the latest; none means no tile.
        var o = store.Observations.FirstOrDefault();
        if (o is null) return null;
        var day = PChildStore.DayKeyOf(o);
        // A key that does not parse as a date is shown as the raw key.
        var when = PDates.Date(day) is { } d ? PDates.Friendly(d) : day;
        var mood = MoodText(o.MoodLabel, o.MoodScore);
        var accent = PBrand.Accent;

        // The first chip is the day it was observed.
        var chips = new List<Chip> { new() { Text = when, Fill = PBrand.Tint(accent, 0.16, 0.16) } };
        if (PDates.Clock(o.CreatedAt) is { } clock)
            chips.Add(new Chip { Text = clock, Fill = PBrand.Tint(PBrand.Color("BrightColor"), 0.06, 0.08) });
        if (mood is not null)
            chips.Add(new Chip { Text = mood, Fill = PBrand.Tint(accent, 0.16, 0.16) });

        var steps = ObservationSteps(o);
        return new LatestTile
        {
            Id = "latest", Chips = chips, ZoneDot = PBrand.Zone(o.Zone) is { } z ? PBrand.Solid(z) : null,
            Preview = Preview(o),
            Steps = steps.Count > 1 ? $"{steps.Count} steps · {steps[0]}" : null,
            OpenCommand = OpenRecord(child),
            Spoken = "Latest observation, " + when,
        };
    }

    // ---- Food and drink ----

    private FoodTile? BuildFood(PChild child, PChildStore store)
    {
        // Prefers today's food and drink; otherwise falls back to the day of the latest
        // observation that names either.
        var today = PDates.TodayKey;
        var (foods, drinks) = store.FoodAndDrink(today);
        var day = today;
        if (foods.Count == 0 && drinks.Count == 0)
        {
            var latest = store.Observations.FirstOrDefault(o =>
                !string.IsNullOrWhiteSpace(o.Food) || !string.IsNullOrWhiteSpace(o.Drink));
            if (latest is null) return null;
            day = PChildStore.DayKeyOf(latest);
            var fd = store.FoodAndDrink(day);
            foods = fd.Food; drinks = fd.Drink;
        }
        return new FoodTile
        {
            Id = "food", DayText = day == today ? null : (PDates.Date(day) is { } d ? PDates.Friendly(d) : day),
            Foods = string.Join(", ", foods), Drinks = string.Join(", ", drinks),
            OpenCommand = OpenRecord(child),
            Spoken = "Food and drink",
        };
    }

    // ---- Coming up ----

    private ComingTile? BuildComing(PChildStore store)
    {
        // Calendar data comes first; the term record is used only when the calendar adds no line.
        string L(DateOnly d) => PDates.WeekdayShort(d) + " " + PDates.ShortDay(d);
        var lines = new List<string>();
        double? progress = null;
        var today = PDates.Today;

        if (store.Calendar is { } cal)
        {
            if (cal.NextEvent is { } ev && PDates.Date(ev.Start) is { } es)
            {
                // Clamped at zero, so an event already past still reads "today".
                var days = Math.Max(0, es.DayNumber - today.DayNumber);
                var phrase = days switch { 0 => "today", 1 => "tomorrow", _ => $"in {days} days" };
                lines.Add($"{ev.Label} · {PDates.WeekdayShort(es)} {PDates.ShortDay(es)} · {phrase}");
            }
            if (cal.Current is { Kind: "term" } t && PDates.Date(t.End) is { } te)
            {
                lines.Add(t.Label + " ends " + PDates.ShortDay(te));
                if (PDates.Date(t.Start) is { } ts && ts <= today && te > ts)
                    progress = Math.Clamp((double)(today.DayNumber - ts.DayNumber) / (te.DayNumber - ts.DayNumber), 0, 1);
            }
        }
        if (lines.Count == 0)
        {
            var term = store.CurrentOrNextTerm();
            if (term is { } && PDates.Date(term.StartDate) is { } start && PDates.Date(term.EndDate) is { } end)
            {
                // Before the term starts only the start line and the end line appear; half term,
                // PD days and progress are skipped.
                if (start > today) lines.Add("Term starts " + L(start));
                else
                {
                    if (PDates.Date(term.HalfTermStart) is { } hs && PDates.Date(term.HalfTermEnd) is { } he)
                    {
                        // Before half term it counts school days down; during it, it shows the end
                        // date; after it, nothing.
                        if (hs > today)
                        {
                            // A count of school days until half term.
                            var left = store.SchoolDaysBetween(today, hs);
                            lines.Add(left == 1
                                ? "Half term in 1 school day (" + L(hs) + ")"
                                : $"Half term in {left} school days ({L(hs)})");
                        }
                        else if (he >= today) lines.Add("Half term until " + L(he));
                    }
                    // The earliest PD day after today, if any; dates that do not parse are
                    // dropped.
                    if ((term.PdDays ?? new()).Select(PDates.Date).OfType<DateOnly>().Where(d => d > today).OrderBy(d => d)
                        .Cast<DateOnly?>().FirstOrDefault() is { } nextPd)
                        lines.Add("PD day " + L(nextPd));
                }
                lines.Add("Term ends " + L(end));
                if (start <= today)
                {
                    // Progress in school days up to today, or to the end once past it: 20 of 65
                    // gives about 0.31.
                    var totalDays = store.SchoolDaysFromThrough(start, end);
                    var doneDays = store.SchoolDaysFromThrough(start, today < end ? today : end);
                    if (totalDays > 0) progress = (double)doneDays / totalDays;
                }
            }
        }
        // No tile when neither source produced a line.
        if (lines.Count == 0) return null;
        return new ComingTile
        {
            Id = "coming",
            Lines = lines.Select((l, i) => new ComingLine { Text = l, IsFirst = i == 0 }).ToList(),
            Progress = progress,
            OpenCommand = new RelayCommand(() => Nav.Open("term-dates", store)),
            Spoken = "Coming up: " + string.Join(". ", lines),
        };
    }

    // ---- Observation preview ----

    private static readonly string[] FieldPrefixes = ["curriculum:", "learning objective:", "food:", "drink:"];

    /// <summary>
    /// Removes bold and italic asterisks and trims the ends.
    /// </summary>
    private static string Plain(string raw) => raw.Replace("**", "").Replace("*", "").Trim();

    /// <summary>
    /// The feeling line as the create dialog composes it: the mood label and the
    /// zone, joined by " · ", e.g. "Great · Blue zone".
    /// </summary>
    private static string? ComposedMoodLine(ZalvoVo.Desktop.Features.Children.Record.Sections.Observations.ObservationRow o)
    {
        // The label is kept as written; the zone is capitalised, so "BLUE" becomes "Blue zone".
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(o.MoodLabel)) parts.Add(o.MoodLabel!.Trim());
        if (!string.IsNullOrWhiteSpace(o.Zone)) parts.Add(o.Zone!.Trim() is { } z
            ? char.ToUpperInvariant(z[0]) + z[1..].ToLowerInvariant() + " zone" : "");
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>
    /// What the educator wrote, without a leading composed feeling line and
    /// without the field lines. Paragraphs are kept, separated by a blank line.
    /// </summary>
    internal static string? Activity(ObservationRow o)
    {
        // Lowercased so the first line matches the composed line case-insensitively.
        var composed = ComposedMoodLine(o)?.ToLowerInvariant();

        var kept = new List<string>();
        var paragraph = new List<string>();
        var lines = (o.Content ?? "").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            var lower = line.ToLowerInvariant();
            // A blank line closes the current paragraph; several blank lines in a row collapse
            // into one break.
            if (line.Length == 0)
            {
                if (paragraph.Count > 0) { kept.Add(string.Join("\n", paragraph)); paragraph.Clear(); }
                continue;
            }
            // The composed feeling line is dropped only as the very first raw line; after a
            // leading blank line it stays.
            if (i == 0 && composed is not null && lower == composed) continue;
            // Field lines are dropped wherever they appear, in any case, such as "Food: pasta".
            if (FieldPrefixes.Any(lower.StartsWith)) continue;
            paragraph.Add(line);
        }
        if (paragraph.Count > 0) kept.Add(string.Join("\n", paragraph));
        var text = string.Join("\n\n", kept).Trim();
        return text.Length == 0 ? null : text;
    }

    /// <summary>
    /// The content on one line, without markup or field lines. A lead line that
    /// is a zone or a short " · " caption is joined to the next line with a dash.
    /// </summary>
    internal static string PreviewOf(string? content)
    {
        // Markup is stripped first, then blank lines and field lines are removed.
        var lines = Plain(content ?? "").Split('\n').Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .Where(l => !FieldPrefixes.Any(p => l.ToLowerInvariant().StartsWith(p))).ToList();
        if (lines.Count == 0) return "";
        var lead = lines[0];
        // A lead such as "Blue zone" or "Great · Blue" joins the next line with a dash, and later
        // lines are dropped; otherwise every line is joined with spaces.
        if (lines.Count > 1
            && (lead.ToLowerInvariant().EndsWith("zone") || (lead.Length <= 24 && lead.Contains('·'))))
            return lead + " — " + lines[1];
        return string.Join(" ", lines);
    }

    private static string Preview(ZalvoVo.Desktop.Features.Children.Record.Sections.Observations.ObservationRow o)
    {
        // Prefers the activity text with its feeling and field lines removed; the whole content is
        // used only when no activity is left.
        var activity = Activity(o);
        return activity is null ? PreviewOf(o.Content) : Plain(activity);
    }

    /// <summary>Whether the note carries any structured field.</summary>
    private static bool IsStructured(ObservationRow o) =>
        new[] { o.Zone, o.Curriculum, o.LearningObjective, o.Food, o.Drink }
            .Any(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>The steps the preview announces, in the order the cards appear.</summary>
    internal static List<string> ObservationSteps(ObservationRow o)
    {
        // An unstructured note has at most two steps. A structured one is listed in card order, so
        // a note with a zone, food and activity text gives "How they felt", "What they did",
        // "Food".
        var steps = new List<string>();
        var mood = MoodText(o.MoodLabel, o.MoodScore);

        if (!IsStructured(o))
        {
            if (mood is not null) steps.Add("How they felt");
            if (!string.IsNullOrWhiteSpace(o.Content)) steps.Add("What happened");
            return steps;
        }

        // In structured notes a zone alone is enough for the feeling step.
        if (mood is not null || !string.IsNullOrWhiteSpace(o.Zone)) steps.Add("How they felt");
        if (!string.IsNullOrWhiteSpace(o.Curriculum)) steps.Add("Curriculum");
        if (!string.IsNullOrWhiteSpace(o.LearningObjective)) steps.Add("Learning objective");
        if (Activity(o) is not null) steps.Add("What they did");
        if (!string.IsNullOrWhiteSpace(o.Food)) steps.Add("Food");
        if (!string.IsNullOrWhiteSpace(o.Drink)) steps.Add("Drink");
        return steps;
    }

    // ---- Imagery ----

    /// <summary>
    /// A child's avatar, decoded at <paramref name="width"/> pixels and handed to
    /// <paramref name="apply"/> on the UI thread. Nothing is applied when the
    /// address is not allowed or nothing loads.
    /// </summary>
    private static async Task LoadAvatarAsync(string? url, int width, Action<Bitmap> apply)
    {
        // Returns without applying anything in design mode or for an address RemoteImages does not
        // allow; failures are logged by exception type only.
        if (DesignMode || !RemoteImages.IsAllowed(url)) return;
        try
        {
            if (await RemoteImages.LoadAsync(url!, width) is { } bmp)
                Dispatcher.UIThread.Post(() => apply(bmp));
        }
        catch (Exception ex) { Log.Warn("parent-home: avatar " + ex.GetType().Name); }
    }

    private static async Task LoadPhotoAsync(ZalvoVo.Desktop.Features.Children.Record.Sections.Photos.ChildPhotoRow row, PhotoTile tile)
    {
        if (DesignMode) return;
        try
        {
            // The address is resolved per photo row before the allow check, since the row itself
            // carries none.
            var url = await ChildPhotoUrls.Current.UrlForAsync(row, CancellationToken.None);
            if (!RemoteImages.IsAllowed(url)) return;

            // Decoded at the size of the tile, never the original.
            if (await RemoteImages.LoadAsync(url, 640) is { } bmp)
                Dispatcher.UIThread.Post(() => tile.Image = bmp);
        }
        catch (Exception ex) { Log.Warn("parent-home: photo " + ex.GetType().Name); }
    }

    // ---- Dataset ----

    private bool _built;

    /// <summary>
    /// Replaces loading with two fixed children; only the first gets design records, and the feed
    /// is built around it.
    /// </summary>
    public override void ApplyDesignData()
    {
        // Same fixed clock as the child pages.
        PDates.FixedNow = new DateTime(2026, 10, 14, 11, 40, 0);

        _children =
        [
            new PChild { Id = "c1", DisplayName = "Alfie Demo" },
            new PChild { Id = "c2", DisplayName = "Bella Demo" },
        ];
        HasChildren = true;

        foreach (var c in _children)
        {
            var s = new PChildStore(c);
            s.ApplyDesign(c.Id == "c1");
            _stores[c.Id] = s;
        }
        // Loaded is set by hand because LoadAsync is not run.
        _feed = PFeedDesign.Make(_children[0].Id);
        Loaded = true;
        Rebuild();

        // Design images for the avatar and the photo tile.
        if (Today is { } t) t.Avatar = PhotoImages.DesignImage(3, 112, 112);
        foreach (var p in LeftTiles.Concat(RightTiles).OfType<PhotoTile>())
            p.Image = PhotoImages.DesignImage(7, 640, 640);
    }
}
