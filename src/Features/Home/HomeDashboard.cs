/*
 * Base and generic classes for role-specific home dashboards: the base holds the tile and panic
 * collections and the flags the view binds to, and picks the dashboard for an account. The generic
 * subclass runs the load path: fetch a snapshot, stamp its time and day, render it and cache it.
 * On an offline failure it shows the cached snapshot with a note on how old it is. Design data
 * goes through the same render path.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Auth;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Home;

public abstract partial class HomeDashboard : ViewModelBase
{
    public ObservableCollection<StatTile> Tiles { get; } = [];
    public ObservableCollection<PanicRow> Panics { get; } = [];
    public bool HasPanics => Panics.Count > 0;
    public bool HasTiles => Tiles.Count > 0;

    protected HomeDashboard()
    {
        // HasPanics and HasTiles are computed, so these handlers raise their change events
        // whenever the collections change; without them the view would never refresh the flags.
        Panics.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasPanics));
        Tiles.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasTiles));
    }

    [ObservableProperty] private bool _hasData;
    [ObservableProperty] private string? _staleNote;
    [ObservableProperty] private string? _sessionNote;
    [ObservableProperty] private DateTimeOffset? _updatedAt;

    public abstract string Subtitle { get; }
    public abstract Task<string?> LoadAsync();
    public abstract void ApplyDesignData(string state);

    /// <summary>True when the view should swap to its empty state.</summary>
    public virtual bool HasContent => HasData;

    /// <summary>
    /// Replaces the contents in place, so views bound to the same collection instance keep their
    /// binding.
    /// </summary>
    protected static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items) target.Add(item);
    }

    /// <summary>The tables whose change events this dashboard reacts to. Empty = no live refresh.</summary>
    public virtual IReadOnlyList<string> LiveTables => Array.Empty<string>();

    /// <summary>
    /// The first match wins, so order matters: an admin holding both "hr" and "support" gets the
    /// admin dashboard, and a staff member who is also a parent gets the staff one.
    /// </summary>
    public static HomeDashboard For(AuthService auth)
    {
        if (auth.IsAdmin && auth.HasAny("admin", "support")) return new AdminDashboardViewModel();
        if (auth.IsAdmin && auth.Has("hr")) return new HrDashboardViewModel();
        if (auth.Has("staff")) return new StaffDashboardViewModel();
        if (auth.Has("parent")) return new FamilyDashboardViewModel(external: false);
        if (auth.Has("external")) return new FamilyDashboardViewModel(external: true);
        return new BasicDashboardViewModel();
    }
}

public abstract class HomeDashboard<TSnapshot> : HomeDashboard where TSnapshot : HomeSnapshot
{
    protected abstract string CacheKey { get; }
    protected abstract Task<(TSnapshot? Snapshot, FetchError? Error)> FetchAsync();
    protected abstract void Render(TSnapshot snapshot);
    protected abstract TSnapshot DesignSnapshot(string state);

    protected readonly record struct FetchError(string Message, bool Offline)
    {
        /// <summary>
        /// Offline is true only for the Error variant with its Offline flag set.
        /// </summary>
        public static FetchError From<T>(ApiResult<T> r) =>
            new(r.ErrorMessage, r is ApiResult<T>.Error { Offline: true });
    }

    /// <summary>
    /// Returns null on success, otherwise a message for the caller to show.
    /// </summary>
    public override async Task<string?> LoadAsync()
    {
        var (snapshot, error) = await FetchAsync();

        if (snapshot is not null)
        {
            snapshot.FetchedAt = DateTimeOffset.UtcNow;
            snapshot.Day = HomeToday.Iso;
            Show(snapshot, stale: false);
            Svc.Cache.Save(CacheKey, snapshot);
            return null;
        }

        // Offline: show the last cached numbers rather than an empty dashboard; the stale
        // note says how old they are.
        if (error is { Offline: true } && Svc.Cache.TryLoad<TSnapshot>(CacheKey) is { } cached)
            Show(cached, stale: true);
        else if (error is not { Offline: true })
        {
            // A non-offline error empties the tiles and notes so the view swaps to its empty
            // state; offline with no cache falls through and leaves whatever was already shown.
            Tiles.Clear();
            SessionNote = StaleNote = null;
            UpdatedAt = null;
            HasData = false;
            OnPropertyChanged(nameof(HasContent));
        }

        // The generic message covers a fetch that returned neither a snapshot nor an error.
        return error?.Message ?? Loc.T("common.load_failed");
    }

    public override void ApplyDesignData(string state)
    {
        var snapshot = DesignSnapshot(state);
        // Design data reads as fetched two minutes ago, relative to HomeToday.FixedNow when that
        // is set.
        snapshot.FetchedAt = (HomeToday.FixedNow ?? DateTimeOffset.UtcNow).AddMinutes(-2);
        snapshot.Day = HomeToday.Iso;
        // The "error" design state previews the stale, cached-data look.
        Show(snapshot, stale: state == "error");
    }

    private void Show(TSnapshot s, bool stale)
    {
        Render(s);
        UpdatedAt = s.FetchedAt;

        // A snapshot from an earlier day names that day and the time; one from today gives only
        // the time. An unparseable Day falls back to today's date.
        StaleNote = !stale ? null
            : s.Day != HomeToday.Iso ? Loc.T("home.stale.earlier", HomeToday.ShortDate(HomeToday.ParseDate(s.Day) ?? HomeToday.Date), HomeToday.Clock(s.FetchedAt))
            : Loc.T("home.stale.today", HomeToday.Clock(s.FetchedAt));

        HasData = true;
        // HasContent is computed, so its change is raised by hand.
        OnPropertyChanged(nameof(HasContent));
    }
}

/// <summary>
/// LoadAsync sets Day and FetchedAt before caching, so a cached copy still says when it was
/// fetched.
/// </summary>
public abstract class HomeSnapshot
{
    /// <summary>ISO date the snapshot was fetched on.</summary>
    public string Day { get; set; } = "";
    public DateTimeOffset FetchedAt { get; set; }
}
