/*
 * Resolves brand colours from the running application's resources and defines the small view-model
 * types that the parent home screens bind to: tiles for today, what's new, attendance, mood,
 * updates, photos, zones, latest, food and what's coming, plus a child picker chip, notification
 * rows and segment list rows. Most tiles are plain init-only data with derived Has/Is/Show flags,
 * so a view can toggle its parts without converters. The notifications page loads a PFeed for the
 * signed-in user and mirrors its notes into row view models. It then keeps each row's unread flag
 * and CanMarkAll in step when a note is opened or all are marked read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Navigation;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.ViewModels;
using ZalvoVo.Desktop.Views.Shell;
using Material.Icons;

namespace ZalvoVo.Desktop.Features.ParentHome;

/// <summary>The app's brand palette, resolved live from its resources.</summary>
internal static class PBrand
{
    /// <summary>
    /// Looks the key up for the active theme variant on every call, so a theme change shows up on
    /// the next read; it falls back to gray when there is no application, the key is missing, or
    /// the resource is not a brush.
    /// </summary>
    public static IBrush Brush(string key) =>
        Avalonia.Application.Current is { } app
        && app.TryGetResource(key, app.ActualThemeVariant, out var r) && r is IBrush b
            ? b : Brushes.Gray;

    /// <summary>
    /// Works the same way as Brush but expects a Color resource, and falls back to Colors.Gray.
    /// </summary>
    public static Color Color(string key) =>
        Avalonia.Application.Current is { } app
        && app.TryGetResource(key, app.ActualThemeVariant, out var r) && r is Color c
            ? c : Colors.Gray;

    /// <summary>
    /// Because this is constant false, Tint always takes its light argument.
    /// </summary>
    public static bool IsDark => false;

    /// <summary>
    /// Matching is exact and case-sensitive, so "Present" or any unknown status yields null (no
    /// colour).
    /// </summary>
    public static Color? Attendance(string status) => status switch
    {
        "present" => Color("PPresentColor"),
        "late" => Color("PLateColor"),
        "absent" => Color("PAbsentColor"),
        _ => null,
    };

    /// <summary>
    /// Trims and lowercases first, so " Green " maps to PZoneGreenColor; a null zone matches none
    /// of the names and falls through to null.
    /// </summary>
    public static Color? Zone(string zone) => zone?.Trim().ToLowerInvariant() switch
    {
        "green" => Color("PZoneGreenColor"),
        "blue" => Color("PZoneBlueColor"),
        "yellow" => Color("PZoneYellowColor"),
        "red" => Color("PZoneRedColor"),
        _ => null,
    };

    public static Color Accent => Color("PAccentColor");

    public static IBrush Solid(Color c) => new SolidColorBrush(c);
    /// <summary>
    /// With IsDark false, the colour and the light value go to Sparkline.WithAlpha, and dark is not
    /// used.
    /// </summary>
    public static IBrush Tint(Color c, double light, double dark)
        => new SolidColorBrush(Sparkline.WithAlpha(c, IsDark ? dark : light));
}

// ---- today ---------------------------------------------------------------

/// <summary>A "Today" tile.</summary>
public abstract class PTile : ObservableObject
{
    public string Id { get; init; } = "";

    public System.Windows.Input.ICommand? OpenCommand { get; init; }

    /// <summary>
    /// True only when an OpenCommand was supplied, letting the view render the tile as a button or
    /// as plain content.
    /// </summary>
    public bool IsButton => OpenCommand is not null;

    /// <summary>How a screen-reader user hears the whole tile.</summary>
    public string Spoken { get; set; } = "";
}

public sealed partial class TodayTile : PTile
{
    public string Name { get; init; } = "";
    public string Initials { get; init; } = "";
    public string? Place { get; init; }
    public bool HasPlace => !string.IsNullOrWhiteSpace(Place);

    /// <summary>
    /// Observable so an avatar can arrive after the tile is built; setting it also raises
    /// HasAvatar.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasAvatar))]
    private Bitmap? _avatar;
    public bool HasAvatar => Avatar is not null;

    public string PillTitle { get; init; } = "";
    public IBrush PillFill { get; init; } = Brushes.Transparent;
    public IBrush? PillDot { get; init; }
    public bool HasPillDot => PillDot is not null;

    public string? Times { get; init; }
    public bool HasTimes => Times is not null;
    public string? Schedule { get; init; }
    public bool HasSchedule => Schedule is not null;
}

// ---- what's new ----------------------------------------------------------

public sealed class NewRow
{
    public MaterialIconKind Icon { get; init; }
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
    public string? Time { get; init; }
    public bool Unread { get; init; }
    public bool Pinned { get; init; }
    public IBrush IconFill { get; init; } = Brushes.Transparent;
    public IBrush IconInk { get; init; } = Brushes.Gray;
    public System.Windows.Input.ICommand? Command { get; init; }
    public bool ShowDivider { get; set; }
}

public sealed class NewTile : PTile
{
    /// <summary>
    /// Rows defaults to an empty array, so HasRows and IsEmpty are always opposites and never
    /// null-dependent.
    /// </summary>
    public IReadOnlyList<NewRow> Rows { get; init; } = Array.Empty<NewRow>();
    public bool HasRows => Rows.Count > 0;
    public bool IsEmpty => Rows.Count == 0;
    public string EmptyText { get; init; } = "All caught up";

    /// <summary>
    /// Set independently of Rows.Count, so the badge can report more items than the rows shown.
    /// </summary>
    public int Count { get; init; }
    /// <summary>
    /// For example, Count 3 gives "3 new"; HasCount hides the badge at zero.
    /// </summary>
    public string CountText => $"{Count} new";
    public bool HasCount => Count > 0;

    public bool CanMarkAll { get; init; }
    public System.Windows.Input.ICommand? SeeAllCommand { get; init; }
    public System.Windows.Input.ICommand? MarkAllCommand { get; init; }
}

// ---- attendance / updates ------------------------------------------------

/// <summary>One day's dot on a pupil's week.</summary>
public sealed class WeekDot
{
    public string Letter { get; init; } = "";
    public bool IsToday { get; init; }

    /// <summary>filled | ring | pip</summary>
    public string Kind { get; init; } = "pip";
    /// <summary>
    /// Each flag compares Kind exactly, so a value other than "filled", "ring" or "pip" leaves all
    /// three false.
    /// </summary>
    public bool IsFilled => Kind == "filled";
    public bool IsRing => Kind == "ring";
    public bool IsPip => Kind == "pip";

    public IBrush Fill { get; init; } = Brushes.Transparent;
    public IBrush Ring { get; init; } = Brushes.Transparent;
}

public sealed class AttendanceTile : PTile
{
    public string Percent { get; init; } = "";
    public IReadOnlyList<ChartSlice> Slices { get; init; } = Array.Empty<ChartSlice>();
    public string Label { get; init; } = "";
    public string Counts { get; init; } = "";
    public IReadOnlyList<WeekDot> Week { get; init; } = Array.Empty<WeekDot>();
}

// ---- mood ----------------------------------------------------------------

/// <summary>What it has been like — spelled in words.</summary>
public sealed class MoodTile : PTile
{
    public IReadOnlyList<(int Day, double Mood)> Points { get; init; } = Array.Empty<(int, double)>();
    public string Word { get; init; } = "—";
    public int Trend { get; init; }
    public bool Enough { get; init; }
    /// <summary>
    /// Arrows show only when Enough is set; a positive Trend shows up, a negative one shows down,
    /// and zero shows neither.
    /// </summary>
    public bool ShowTrendUp => Enough && Trend > 0;
    public bool ShowTrendDown => Enough && Trend < 0;
    public bool NotEnough => !Enough;
    public Color Accent { get; init; }
}

public sealed class UpdatesTile : PTile
{
    public int ThisWeek { get; init; }
    public string ThisWeekText => ThisWeek.ToString();
    public IReadOnlyList<int> Counts { get; init; } = Array.Empty<int>();
    public int PhotosThisWeek { get; init; }
    public bool HasPhotos => PhotosThisWeek > 0;
    /// <summary>
    /// For example, 4 photos gives "+4 photos"; HasPhotos hides the line at zero.
    /// </summary>
    public string PhotosText => $"+{PhotosThisWeek} photos";
    public Color Accent { get; init; }
}

public sealed partial class PhotoTile : PTile
{
    [ObservableProperty] private Bitmap? _image;
    public string When { get; init; } = "";
    public int More { get; init; }
    public bool HasMore => More > 0;
    /// <summary>
    /// For example, More 2 gives "+2"; HasMore hides it at zero.
    /// </summary>
    public string MoreText => $"+{More}";
}

// ---- zones / latest ------------------------------------------------------

public sealed class ZonesTile : PTile
{
    public IReadOnlyList<ChartSlice> Slices { get; init; } = Array.Empty<ChartSlice>();
    public string Headline { get; init; } = "";
}

/// <summary>A small observation, drawn as a quiet pill.</summary>
public sealed class Chip
{
    public string Text { get; init; } = "";
    public IBrush Fill { get; init; } = Brushes.Transparent;
}

public sealed class LatestTile : PTile
{
    public string? Steps { get; init; }
    public IBrush? ZoneDot { get; init; }
    public bool HasZoneDot => ZoneDot is not null;
    public bool HasSteps => Steps is not null;

    public IReadOnlyList<Chip> Chips { get; init; } = Array.Empty<Chip>();
    public string Preview { get; init; } = "";
}

/// <summary>What they ate.</summary>
public sealed class FoodTile : PTile
{
    public string? DayText { get; init; }
    public bool HasDay => DayText is not null;
    public string Foods { get; init; } = "";
    public string Drinks { get; init; } = "";
    /// <summary>
    /// These test Length, so a whitespace-only string still counts as present, unlike HasPlace,
    /// which ignores whitespace.
    /// </summary>
    public bool HasFoods => Foods.Length > 0;
    public bool HasDrinks => Drinks.Length > 0;
}

public sealed class ComingLine
{
    public string Text { get; init; } = "";
    public bool IsFirst { get; init; }
}

public sealed class ComingTile : PTile
{
    public IReadOnlyList<ComingLine> Lines { get; init; } = Array.Empty<ComingLine>();
    public double? Progress { get; init; }
    /// <summary>
    /// Gives 0 when Progress is null, for bindings that need a plain double.
    /// </summary>
    public double ProgressValue => Progress ?? 0;
}

// ---- the child picker ----------------------------------------------------

public sealed partial class ChildChip : ObservableObject
{
    public string Id { get; init; } = "";
    public string FirstName { get; init; } = "";
    public string Initials { get; init; } = "";

    [ObservableProperty] private bool _isSelected;
    public IBrush? StatusDot { get; init; }
    public bool HasStatusDot => StatusDot is not null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasAvatar))]
    private Bitmap? _avatar;
    public bool HasAvatar => Avatar is not null;

    /// <summary>
    /// Defaults to null!, so whoever creates the chip has to assign it.
    /// </summary>
    public IRelayCommand SelectCommand { get; init; } = null!;
}

// ---- notifications -------------------------------------------------------

public sealed partial class NoteRowVm : ObservableObject
{
    public PNote Note { get; init; } = new();
    public MaterialIconKind Icon { get; init; }
    public string Title => Note.Title;
    public string Body => Note.Body;
    /// <summary>
    /// Recomputed from CreatedAt on each read and never announced as changed, so the text only
    /// moves when the binding reads it again.
    /// </summary>
    public string Time => PDates.Relative(Note.CreatedAt);

    [ObservableProperty] private bool _unread;
    public IRelayCommand OpenCommand { get; init; } = null!;
}

/// <summary>Notifications.</summary>
[NavFeature("parent-notifications", TitleKey = "Nav_Parent_Notifications",
    Icon = "BellOutline", Hidden = true)]
public sealed partial class ParentNotificationsPageViewModel : PageViewModel, INarrowPage
{
    public override string Title => "Notifications";
    public override string? Subtitle => null;

    public ObservableCollection<NoteRowVm> Rows { get; } = new();
    /// <summary>
    /// Replaced as a whole by LoadAsync and ApplyDesignData; Open and MarkAll act on whichever feed
    /// is current.
    /// </summary>
    private PFeed _feed = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowEmpty))]
    private bool _loaded;

    [ObservableProperty] private bool _canMarkAll;
    /// <summary>
    /// Stays false until the first Fill, so the empty message doesn't show before loading finishes.
    /// </summary>
    public bool ShowEmpty => Loaded && Rows.Count == 0;

    protected override async Task LoadAsync()
    {
        // Without a user id, the new feed is used as it is, with no load; the empty array is
        // passed as the second argument.
        var feed = new PFeed();
        if (!string.IsNullOrEmpty(Auth.UserId))
            await feed.LoadAsync(Auth.UserId, Array.Empty<string>());
        // Assigned only after loading, so the previous feed stays current during the await.
        _feed = feed;
        Fill();
    }

    private void Fill()
    {
        // Cleared and rebuilt on every fill, so reloading never duplicates rows.
        Rows.Clear();
        foreach (var n in _feed.Notes)
            Rows.Add(new NoteRowVm
            {
                Note = n,
                Icon = IconFor(n.Category),
                Unread = !n.Seen,
                OpenCommand = new RelayCommand(() => Open(n)),
            });
        CanMarkAll = _feed.Unread > 0;
        Loaded = true;
        // Raised by hand because changes to Rows don't notify ShowEmpty, and on a reload Loaded is
        // already true, so setting it again raises nothing.
        OnPropertyChanged(nameof(ShowEmpty));
    }

    private void Open(PNote n)
    {
        // The seen call is not awaited, so the row and CanMarkAll update right away.
        _ = _feed.MarkSeenAsync(n);
        // Rows are matched by note Id; if no row matches, that step is skipped.
        var row = Rows.FirstOrDefault(r => r.Note.Id == n.Id);
        if (row is not null) row.Unread = false;
        CanMarkAll = _feed.Unread > 0;

        // Only support notes navigate, matched case-insensitively; a null Category compares as
        // null rather than true, so it stays put.
        if (n.Category?.Equals("support", StringComparison.OrdinalIgnoreCase) == true)
        {
            _feed.SupportOpened();
            Nav.GoTo("support");
        }
    }

    [RelayCommand]
    private async Task MarkAll()
    {
        // The feed is awaited first, and only then are the rows' unread flags cleared.
        await _feed.MarkAllReadAsync();
        foreach (var r in Rows) r.Unread = false;
        CanMarkAll = false;
    }

    /// <summary>
    /// Lowercased first, so singular and plural forms of observations and photos match; a null or
    /// unknown category gets the plain bell.
    /// </summary>
    internal static MaterialIconKind IconFor(string? category) => category?.ToLowerInvariant() switch
    {
        "attendance" => MaterialIconKind.ClipboardCheckOutline,
        "observations" or "observation" => MaterialIconKind.NoteTextOutline,
        "photos" or "photo" => MaterialIconKind.ImageMultipleOutline,
        "consent" => MaterialIconKind.ShieldCheckOutline,
        "support" => MaterialIconKind.HeartOutline,
        "announcement" => MaterialIconKind.Bullhorn,
        _ => MaterialIconKind.BellOutline,
    };

    public override void ApplyDesignData()
    {
        // Design-time data goes through the same Fill path as a real load.
        _feed = PFeed.Design("c1");
        Fill();
    }
}

// ---- segments list -------------------------------------------------------

public sealed class SegmentRowVm
{
    public string Label { get; init; } = "";
    public string Range { get; init; } = "";
    public MaterialIconKind Icon { get; init; }
    public bool IsTerm { get; init; }
    public bool IsCurrent { get; init; }
    public bool ShowDivider { get; init; }
    public IBrush Tint { get; init; } = Brushes.Gray;
    public IBrush TintFill { get; init; } = Brushes.Transparent;
    /// <summary>
    /// For example, a term row reads "This term" and any other current row reads "Now".
    /// </summary>
    public string CurrentText => IsTerm ? "This term" : "Now";
}

public sealed class SegmentGroupVm
{
    public string? YearText { get; init; }
    /// <summary>
    /// Lets the view hide the year header when YearText is null.
    /// </summary>
    public bool HasYear => YearText is not null;
    public IReadOnlyList<SegmentRowVm> Rows { get; init; } = Array.Empty<SegmentRowVm>();
}
