using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Safeguarding;

/// <summary>Base for the safeguarding tiles on a child's record: one fetch each, with loading, empty, error and stale states.</summary>
public abstract partial class SafeguardingSection : ViewModelBase, IChildRecordSection, ISelfFramedSection
{
    // Resource keys start with this prefix. `common.*` is used for the words that really are common (`common.load_failed`)
    // so they are not copied into six places.
    protected const string KeyPrefix = "child-sec-safeguarding.";

    // For the offline/design run only.
    internal static readonly Dictionary<string, string> DesignStaff = new()
    {
        [Priya] = "Priya Shah", [Oliver] = "Oliver Khan", [Leah] = "Leah Morgan", [Sam] = "Sam Patel"
    };
    protected const string Priya = "d0000000-0000-0000-0000-000000000001", Oliver = "d0000000-0000-0000-0000-000000000002", Leah = "d0000000-0000-0000-0000-000000000003", Sam = "d0000000-0000-0000-0000-000000000004";
    protected const string Me = "00000000-0000-0000-0000-000000000001";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsShown), nameof(ShowLoading), nameof(ShowEmpty), nameof(ShowQuietError), nameof(ShowBody))]
    private bool _isLoading;

    // Set when a load fails; what the section already had stays.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsShown), nameof(ShowEmpty), nameof(ShowQuietError), nameof(ShowBody), nameof(ShowLoading))]
    private string? _errorMessage;

    // `HasLoaded` is the only thing that separates "checking" from "nothing here yet": a section starts empty, and before
    // its first fetch the view would show the empty note and move once the rows arrived.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmpty), nameof(ShowLoading))]
    private bool _hasLoaded;

    [ObservableProperty] private bool _isStale;

    /// <summary>Resource key of the tile's title.</summary>
    public abstract string TitleKey { get; }

    public abstract bool HasItems { get; }

    /// <summary>One fetch per section. Returns an error message, or null when the load succeeded.</summary>
    protected abstract Task<string?> FetchAsync();

    protected abstract void FillDesign();

    protected string? ChildId { get; private set; }

    // Whether the tile puts anything on the screen: an empty tile is hidden from parent and external viewers.
    public bool IsShown => HasItems || ErrorMessage != null || !SafeguardingViewer.HidesEmpty;

    /// <summary>
    /// Reads as ErrorMessage == null, so the loading note shows only before the first fetch
    /// finishes, while there are no rows and no error; a reload over existing rows keeps the body
    /// on screen.
    /// </summary>
    public bool ShowLoading => !HasLoaded && !HasItems && ErrorMessage == null;

    public bool ShowEmpty => HasLoaded && !IsLoading && !HasItems && ErrorMessage == null;

    public bool ShowQuietError => ErrorMessage != null && !HasItems;

    public bool ShowBody => HasItems;

    public bool IsParentView => SafeguardingViewer.IsParentView;

    public bool ShowsStaffNames => SafeguardingViewer.ShowsStaffNames;

    /// <summary>Whether the section applies to this child; every child by default.</summary>
    public virtual bool ShouldShow(HubChild child) => true;

    public async Task LoadAsync(HubChild child)
    {
        ChildId = child.Id;
        // The design run never reaches the network; the state comes from SAFEGUARDING_DESIGN_STATE
        // instead.
        if (PageViewModel.DesignMode) { ApplyDesignData(); return; }
        await ReloadAsync();
    }

    [RelayCommand]
    private Task Retry() => ReloadAsync();

    /// <summary>Fetches again; does nothing before a child is set or while a load is running.</summary>
    public async Task ReloadAsync()
    {
        // Both guards make Retry and repeated loads harmless: a press while a fetch runs is
        // dropped rather than starting a second fetch that would race the first.
        if (ChildId is null || IsLoading) return;
        IsLoading = true;
        try
        {
            var problem = await FetchAsync();
            ErrorMessage = problem;
            // Stale means the fetch reported a problem but rows from an earlier load are still
            // shown; a failure with nothing to show is a plain error instead.
            IsStale = problem != null && HasItems;
        }
        catch (Exception ex)
        {
            // A thrown fault is handled like a reported problem: the shared wording is shown and
            // any rows already there stay, marked stale.
            Log.Error(GetType().Name + " load failed", ex);
            ErrorMessage = Loc.T("common.load_failed");
            IsStale = HasItems;
        }
        finally { HasLoaded = true; IsLoading = false; ItemsChanged(); }
    }

    /// <summary>
    /// HasItems and the Show* flags are computed, so nothing raises change notice for them by
    /// itself; a subclass that changes its rows outside a reload must call this or the view keeps
    /// the old state.
    /// </summary>
    protected virtual void ItemsChanged()
    {
        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(IsShown));
        OnPropertyChanged(nameof(ShowLoading));
        OnPropertyChanged(nameof(ShowEmpty));
        OnPropertyChanged(nameof(ShowQuietError));
        OnPropertyChanged(nameof(ShowBody));
    }

    public virtual void Attached() { }
    public virtual void Detached() { }

    /// <summary>Which state the design run shows, read from the environment: `loading`, `empty`, `error`, `stale` (the data with a Try-again note), or otherwise the filled tile.</summary>
    protected static string? DesignState => Environment.GetEnvironmentVariable("SAFEGUARDING_DESIGN_STATE");

    public void ApplyDesignData()
    {
        switch (DesignState)
        {
            // HasLoaded stays false here, which is what keeps ShowLoading true.
            case "loading": IsLoading = true; break;
            case "error": HasLoaded = true; ErrorMessage = Loc.T(KeyPrefix + "design.offline"); break;
            case "empty": HasLoaded = true; break;
            default:
                // Only fills the names when nothing has set them, so a real name source is not
                // replaced.
                SafeguardingNames.DesignNames ??= DesignStaff; // offline run only
                FillDesign();
                HasLoaded = true;
                // Stale is the filled tile plus an error, the same pair ReloadAsync leaves after a
                // failed refresh.
                if (DesignState == "stale") { ErrorMessage = Loc.T(KeyPrefix + "design.offline"); IsStale = true; }
                break;
        }
        ItemsChanged();
    }

    /// <summary>Design data, dated relative to today so a screenshot always reads as recent rather than as some fixed past.</summary>
    protected static DateTimeOffset DesignAt(int daysAgo, int hour, int minute)
    {
        // Example: daysAgo 1, hour 9, minute 14 gives yesterday at 09:14 in Formats.Zone.
        DateTime local = Formats.Today.AddDays(-daysAgo);
        // Unspecified kind makes the zone read this as its own wall-clock time; the offset is
        // taken for that date, so a day across a clock change gets its own offset.
        DateTime at = new(local.Year, local.Month, local.Day, hour, minute, 0, DateTimeKind.Unspecified);
        return new DateTimeOffset(at, Formats.Zone.GetUtcOffset(at));
    }
}

/// <summary>Who is looking at this screen, in the vocabulary the tiles share. Staff can also hold a parent login, so staff wins.</summary>
internal static class SafeguardingViewer
{
    /// <summary>A parent or carer who is not also staff.</summary>
    public static bool IsParentView => Svc.Auth.IsParent && !Svc.Auth.IsStaffish;

    /// <summary>Only a parent view can acknowledge.</summary>
    public static bool CanAcknowledge => IsParentView;

    /// <summary>Parent and external viewers who are not staff do not see tiles that hold nothing.</summary>
    public static bool HidesEmpty => (Svc.Auth.IsParent || Svc.Auth.IsExternal) && !Svc.Auth.IsStaffish;

    /// <summary>
    /// Staff who also hold a parent or external login count as staff here.
    /// </summary>
    public static bool IsStaffView => !HidesEmpty;

    /// <summary>Staff names are shown to staff, and only where they can be resolved.</summary>
    public static bool ShowsStaffNames => IsStaffView && SafeguardingNames.CanResolve;
}

/// <summary>The few words every one of these tiles needs and should not each spell out: recorded words looked up as keys, and when something happened.</summary>
internal static class SafeguardingText
{
    private const string KeyPrefix = "child-sec-safeguarding.";

    // Recorded words, each looked up under its own group; a word without a key stays as stored, trimmed.
    public static string Injury(string? raw) => Known("injury", raw);
    public static string FirstAid(string? raw) => Known("first_aid", raw);
    public static string Informed(string? raw) => Known("informed", raw);
    public static string Route(string? raw) => Known("route", raw);

    /// <summary>A word with a key is shown as that key's text; one without falls back to the word as stored, trimmed, so a tile does not go blank.</summary>
    private static string Known(string group, string? raw)
    {
        // A blank word gives an empty string, which Join then drops.
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var key = KeyPrefix + group + "." + Slug(raw);
        var word = Loc.T(key);
        // The lookup is taken to have failed when the key itself comes back.
        return word != key ? word : raw.Trim();
    }

    /// <summary>Reduced to letters and digits with single underscores between them, so "Severe swelling!" or "severe  swelling" both land on severe_swelling.</summary>
    private static string Slug(string s)
    {
        var sb = new StringBuilder();
        foreach (var ch in s.Trim().ToLowerInvariant())
        {
            // Any run of other characters becomes one underscore, and none is added before the
            // first letter or digit.
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            else if (sb.Length > 0 && sb[^1] != '_') sb.Append('_');
        }
        // Example: "  Severe swelling!" builds "severe_swelling_", and the trailing underscore is
        // removed here.
        return sb.ToString().TrimEnd('_');
    }

    /// <summary>"Today, 09:14" / "Yesterday, 14:20" / a date further back, always with the time.</summary>
    public static string When(DateTimeOffset? at)
    {
        if (at is not { } t) return Loc.T(KeyPrefix + "when.unknown");
        var local = Formats.ToLocal(t);
        var today = Formats.Today;
        // Compared on the local date, so a record from 23:50 yesterday reads as Yesterday, not
        // Today.
        if (local.Date == today) return Loc.T(KeyPrefix + "when.today", Formats.Time(local));
        if (local.Date == today.AddDays(-1)) return Loc.T(KeyPrefix + "when.yesterday", Formats.Time(local));
        return Formats.DateAndTime(local);
    }

    /// <summary>The long date with the time, for a single record read on its own, where there is no list around it to say the day.</summary>
    public static string WhenLong(DateTimeOffset? at)
    {
        if (at is not { } t) return Loc.T(KeyPrefix + "when.unknown");
        var local = Formats.ToLocal(t);
        return Loc.T(KeyPrefix + "when.long", Formats.LongDate(local), Formats.Time(local));
    }

    /// <summary>The heading of each day's group: Today / Yesterday / the long date.</summary>
    public static string Day(DateTime localDate)
    {
        var today = Formats.Today;
        if (localDate == today) return Loc.T(KeyPrefix + "day.today", Formats.LongDate(localDate));
        if (localDate == today.AddDays(-1)) return Loc.T(KeyPrefix + "day.yesterday", Formats.LongDate(localDate));
        return Formats.LongDate(localDate);
    }

    /// <summary>The singular or plural form of a count key: `one` for exactly one, `many` otherwise.</summary>
    public static string Count(int n, string key) => Loc.T(KeyPrefix + key + (n == 1 ? ".one" : ".many"), n);

    /// <summary>Non-empty parts joined with the section's separator.</summary>
    public static string Join(IEnumerable<string> parts)
        => string.Join(Loc.T(KeyPrefix + "sep"), parts.Where(s => !string.IsNullOrWhiteSpace(s)));
}

/// <summary>Tells a section when its view comes on screen and when it leaves, following the view's data context.</summary>
internal sealed class SectionLifetime
{
    private readonly Control _view;
    private SafeguardingSection? _current;

    public SectionLifetime(Control view)
    {
        _view = view;
        view.AttachedToVisualTree += (_, _) => Hook(view.DataContext as SafeguardingSection);
        view.DetachedFromVisualTree += (_, _) => Hook(null);
        // Only re-hooks while the view is on screen; otherwise a context change on a detached view
        // would call Attached on a section that is not visible.
        view.DataContextChanged += (_, _) => { if (_view.GetVisualRoot() != null) Hook(view.DataContext as SafeguardingSection); };
    }

    private void Hook(SafeguardingSection? section)
    {
        // The same section arriving twice (attach, then context change) must not get a second
        // Attached.
        if (section == _current) return;
        // The old section is always detached before the new one is attached, so at most one is
        // live per view.
        _current?.Detached();
        _current = section;
        _current?.Attached();
    }
}
