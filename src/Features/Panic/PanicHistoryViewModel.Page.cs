/*
 * Loads the panic alert archive from PanicApi, sorts it newest first, and works out the summary
 * counts: total, open, raised this month and the average time to resolve. It then filters the list
 * into the bound Rows collection by the active chip and a trimmed search query. Every filter pass
 * reads from the private full list, so SetRows must fill that list before anything can be shown.
 * While the page is active, a realtime subscription refreshes the page whenever panic alerts
 * change. Resolving an alert asks the user to confirm, calls the API, prompts the watcher and
 * reloads. Design mode builds sample rows and, for some environment states, a sample overlay.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Platform;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Panic;

/// <summary>
/// Panic archive — every alert ever raised, newest first, filterable and searchable. Unlike the
/// overlay (operational, action-first) this is an archive: nothing raised disappears, resolution
/// time is a first-class datum, and the row content states exactly where the alert came from.
/// </summary>
[NavFeature("panic-history", TitleKey = "panic.history.nav", Icon = "AlarmLight",
    Section = NavSection.Operations, Hidden = true,
    Roles = ["admin", "support"])]
public sealed partial class PanicHistoryViewModel : PageViewModel
{
    /// <summary>
    /// Subscription handle, non-null only between OnActivated and OnDeactivated.
    /// </summary>
    private IDisposable? _live;
    /// <summary>
    /// Full sorted list; Rows is only a filtered view rebuilt from this.
    /// </summary>
    private List<PanicHistoryItem> _all = [];

    public ObservableCollection<PanicHistoryItem> Rows { get; } = [];

    [ObservableProperty] private string _query = "";

    [ObservableProperty] private string _totalText = "0";
    [ObservableProperty] private string _openText = "0";
    [ObservableProperty] private string _monthText = "0";
    /// <summary>
    /// Stays a dash until at least one resolved alert has a known open duration.
    /// </summary>
    [ObservableProperty] private string _averageText = "—";

    [ObservableProperty] private bool _hasOpen;
    [ObservableProperty] private bool _noMatches;
    [ObservableProperty] private bool _isResolving;

    public PanicHistoryViewModel()
    {
        // Chip order matters, because SetRows writes counts by index as all, open, resolved. The
        // first chip starts active so that everything is shown at first.
        Filters =
        [
            new PanicFilterChip("all", Loc.T("panic.filter.all"), SelectFilter) { IsActive = true },
            new PanicFilterChip("open", Loc.T("panic.filter.open"), SelectFilter),
            new PanicFilterChip("resolved", Loc.T("panic.filter.resolved"), SelectFilter),
        ];
    }

    protected override string TitleKey => "panic.history.title";

    public override string Subtitle => Loc.T("panic.history.subtitle");

    public ObservableCollection<PanicFilterChip> Filters { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    [NotifyCanExecuteChangedFor(nameof(ResolveSelectedCommand))]
    private PanicHistoryItem? _selected;

    public bool HasSelection => Selected is not null;

    public PanicOverlayViewModel? DesignOverlay { get; private set; }

    public bool DesignOverLock { get; private set; }

    protected override async Task LoadAsync()
    {
        var res = await PanicApi.HistoryAsync();
        // Rows are replaced only on a successful call with a value; on failure the previous list
        // stays in place and the error is shown.
        if (res.ValueOrDefault is { } rows && res.IsOk)
        {
            ErrorMessage = null;
            SetRows(rows.Select(x => new PanicHistoryItem(x)).ToList());
        }
        else
        {
            ErrorMessage = res.ErrorMessage ?? Loc.T("panic.history.failed");
        }

        // A failed load sets ErrorMessage, so the empty state appears only after a successful load
        // that returned no rows.
        IsEmpty = ErrorMessage is null && _all.Count == 0;
    }

    public override void OnActivated()
    {
        // The ??= keeps a repeated activation from subscribing twice. The callback posts the
        // refresh to the UI thread because the refresh changes Rows and the bound properties.
        _live ??= Realtime.Subscribe("panic_alerts", () =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => RefreshCommand.Execute(null)));
    }

    public override void OnDeactivated()
    {
        _live?.Dispose();
        _live = null;
        // Stops any preview alarm started by TestSound so it does not play on after the user
        // leaves the page.
        PanicAlarm.StopTest();
    }

    private void SetRows(List<PanicHistoryItem> items)
    {
        // Alerts with no raised time sort last because they fall back to MinValue.
        _all = items.OrderByDescending(x => x.Raised ?? DateTimeOffset.MinValue).ToList();

        var total = _all.Count;
        var open = _all.Count(x => x.IsOpen);

        var t = Formats.Today;
        // The month window starts at local midnight on day 1, and raised times are converted to
        // local time before the comparison. For example, on the 17th it counts alerts from the 1st
        // at 00:00 onward.
        var monthStart = new DateTime(t.Year, t.Month, 1);
        var month = _all.Count(x => x.Raised is { } raised && Formats.ToLocal(raised) >= monthStart);

        // Only resolved items with a duration count. Durations are averaged in seconds, so open
        // times of 6 and 3 minutes give 270 seconds, which is shown as 4.5 minutes.
        var openSpans = _all.Where(x => x.IsResolved && x.OpenFor.HasValue).Select(x => x.OpenFor!.Value.TotalSeconds).ToList();
        TotalText = total.ToString(Formats.Culture);
        OpenText = open.ToString(Formats.Culture);
        MonthText = month.ToString(Formats.Culture);
        AverageText = openSpans.Count > 0
            ? PanicFormat.Span(TimeSpan.FromSeconds(openSpans.Average()))
            : "—";

        HasOpen = open > 0;

        Filters[0].Count = total;
        Filters[1].Count = open;
        // The resolved chip count is total minus open.
        Filters[2].Count = total - open;

        // Reloads create new item objects, so the selection is kept by Id. Otherwise it falls back
        // to the first visible row, or null when nothing is shown.
        var keep = Selected?.Id;
        ApplyFilter();
        Selected = Rows.FirstOrDefault(r => r.Id == keep) ?? Rows.FirstOrDefault();
    }

    private void SelectFilter(PanicFilterChip chip)
    {
        foreach (var f in Filters)
            f.IsActive = ReferenceEquals(f, chip);
        ApplyFilter();

        // After a filter change, the selection survives only if it is still visible.
        if (Selected is null || !Rows.Contains(Selected))
            Selected = Rows.FirstOrDefault();
    }

    private void ApplyFilter()
    {
        // With no active chip, the filter falls back to showing everything.
        var key = Filters.FirstOrDefault(f => f.IsActive)?.Key ?? "all";
        var q = Query.Trim();

        // Any key other than open or resolved shows every item. An empty trimmed query skips the
        // text match.
        var shown = _all
            .Where(i => key switch
            {
                "open" => i.IsOpen,
                "resolved" => i.IsResolved,
                _ => true,
            })
            .Where(i => q.Length == 0 || i.Matches(q));

        Rows.Clear();
        foreach (var r in shown) Rows.Add(r);
        // Separates the case where filters hide every row from a truly empty archive, which
        // IsEmpty covers.
        NoMatches = _all.Count > 0 && Rows.Count == 0;
    }

    /// <summary>
    /// Each query change filters again from the full list; unlike SelectFilter, this does not
    /// adjust the selection.
    /// </summary>
    partial void OnQueryChanged(string value) => ApplyFilter();

    [RelayCommand]
    private void ClearQuery() => Query = "";

    [RelayCommand]
    private void OpenMap()
    {
        // Does nothing when there is no selection or the selected alert has no map link.
        if (Selected?.MapUrl is not { } url) return;
        if (!Browser.TryOpen(url))
            Toast.Show(Loc.T("panic.map.failed", url), ToastKind.Warning);
    }

    /// <summary>
    /// Preview the alarm from this page for a few seconds.
    /// </summary>
    [RelayCommand]
    private void TestSound()
    {
        // Plays for three seconds; Start reports whether playback began.
        if (PanicAlarm.Start(TimeSpan.FromSeconds(3)))
            Toast.Show(Loc.T("panic.test.playing"), ToastKind.Info);
        else
            Toast.Show(Loc.T("panic.test.failed"), ToastKind.Warning);
    }

    /// <summary>
    /// Allowed only for an open selected alert while no resolve is in flight. This is re-checked
    /// when Selected changes and manually around the API call.
    /// </summary>
    private bool CanResolveSelected()
    {
        if (Selected is not { IsOpen: true }) return false;
        return !IsResolving;
    }

    [RelayCommand(CanExecute = nameof(CanResolveSelected))]
    private async Task ResolveSelected()
    {
        var item = Selected;
        // Selected is captured before the dialog is awaited, so changing the selection during
        // confirmation cannot redirect the resolve.
        if (item is not { IsOpen: true }) return;
        if (!await Dialogs.ConfirmAsync(
                Loc.T("panic.resolve.confirm_title"),
                Loc.T("panic.resolve.confirm_body", item.Name),
                Loc.T("panic.resolve.confirm_button"),
                Loc.T("common.cancel"),
                false))
            return;

        // IsResolving does not notify the command by itself, so the command is told directly,
        // disabling it during the request.
        IsResolving = true;
        ResolveSelectedCommand.NotifyCanExecuteChanged();
        var res = await PanicApi.ResolveAsync(item.Id);
        IsResolving = false;

        if (res.IsOk)
        {
            Toast.Show(Loc.T("panic.resolve.done", item.Name), ToastKind.Success);
            // Not awaited: the watcher's check runs alongside the page reload.
            PanicWatcher.Current.CheckNowAsync();
            await EnsureReloadAsync();
        }
        else
        {
            Toast.Show(res.ErrorMessage ?? Loc.T("panic.resolve.failed"), ToastKind.Error);
        }

        // Re-evaluates the command after IsResolving is cleared, so it is enabled again if the
        // selection is still open.
        ResolveSelectedCommand.NotifyCanExecuteChanged();
    }

    private Task EnsureReloadAsync()
    {
        // RefreshCommand is executed without awaiting it, so the returned task is already complete
        // while the reload may still be running.
        RefreshCommand.Execute(null);
        return Task.CompletedTask;
    }

    public override void ApplyDesignData()
    {
        // Loading, error and empty stop early. Any other value loads the sample rows, and the
        // overlay values also build a sample overlay.
        var state = Environment.GetEnvironmentVariable("PANIC_DESIGN_STATE");
        if (state == "loading") { IsLoading = true; return; }
        if (state == "error") { ErrorMessage = Loc.T("panic.design.offline"); return; }
        if (state == "empty") { IsEmpty = true; return; }

        var now = DateTimeOffset.UtcNow;
        // Produces a round-trip ISO 8601 timestamp for the moment that lies the given span before
        // now.
        static string Ago(TimeSpan ago, DateTimeOffset now) => (now - ago).ToString("O");

        // A null openFor makes the row open. Otherwise the resolved time is the raised time plus
        // openFor: raised 2 days 3 hours ago and open 6 minutes means resolved 2 days 2 hours 54
        // minutes ago.
        static PanicHistoryRow DesignRow(
            string id, string name, TimeSpan ago, string? note,
            double? lat, double? lng, TimeSpan? openFor, string? by, DateTimeOffset now)
            => new()
            {
                Id = id,
                StaffName = name,
                Note = note,
                LocationLat = lat,
                LocationLng = lng,
                CreatedAt = Ago(ago, now),
                Resolved = openFor.HasValue,
                ResolvedAt = openFor is { } o ? Ago(ago - o, now) : null,
                ResolvedByName = by,
            };

        // One open alert and several resolved ones spread over weeks, so the open, month and
        // average figures all get values. One row has no location, so it has no map link.
        var rows = new List<PanicHistoryRow>
        {
            DesignRow("d1", "Hannah Lewis", TimeSpan.FromMinutes(4), "Garden gate — need a second adult",
                51.50135, -0.14189, null, null, now),
            DesignRow("d2", "Oliver Khan", TimeSpan.FromDays(2) + TimeSpan.FromHours(3),
                "Child left the group at the park", 51.50731, -0.16574,
                TimeSpan.FromMinutes(6), "Ava Thompson", now),
            DesignRow("d3", "Priya Shah", TimeSpan.FromDays(6) + TimeSpan.FromMinutes(95),
                null, 51.49890, -0.13510, TimeSpan.FromMinutes(3), "Ava Thompson", now),
            DesignRow("d4", "Tom Bennett", TimeSpan.FromDays(9) + TimeSpan.FromHours(5),
                "Visitor refusing to leave reception", null, null,
                TimeSpan.FromMinutes(14), "Ruth Okafor", now),
            DesignRow("d5", "Grace Miller", TimeSpan.FromDays(15) + TimeSpan.FromMinutes(260),
                "Pressed by mistake", 51.50412, -0.12733,
                TimeSpan.FromSeconds(50), "Grace Miller", now),
            DesignRow("d6", "Daniel Ward", TimeSpan.FromDays(23) + TimeSpan.FromMinutes(47),
                "Medical — child with breathing difficulty", 51.51020, -0.13380,
                TimeSpan.FromMinutes(22), "Ruth Okafor", now),
            DesignRow("d7", "Hannah Lewis", TimeSpan.FromDays(38) + TimeSpan.FromMinutes(310),
                null, 51.50135, -0.14189, TimeSpan.FromMinutes(9), "Ava Thompson", now),
            DesignRow("d8", "Sophie Clarke", TimeSpan.FromDays(52) + TimeSpan.FromMinutes(130),
                "Forest school — lost sight of two children", 51.52300, -0.15410,
                TimeSpan.FromMinutes(11), "Oliver Khan", now),
        };
        SetRows(rows.Select(r => new PanicHistoryItem(r)).ToList());
        IsEmpty = false;

        if (state is "overlay" or "overlay-lock" or "overlay-confirm" or "overlay-notice" or "overlay-stale" or "degraded")
        {
            // Sound and notifications are off so previews stay silent.
            DesignOverlay = new PanicOverlayViewModel { SoundEnabled = false, NotificationsEnabled = false };
            // Degraded leaves the overlay with no alerts and only marks the watch as failing.
            if (state != "degraded")
            {
                DesignOverlay.Apply([
                    new PanicAlertRow { Id = "o1", StaffName = "Hannah Lewis", Note = "Garden gate — need a second adult",
                        LocationLat = 51.50135, LocationLng = -0.14189, CreatedAt = Ago(TimeSpan.FromMinutes(2), now) },
                    new PanicAlertRow { Id = "o2", StaffName = "Oliver Khan", CreatedAt = Ago(TimeSpan.FromSeconds(20), now) },
                ]);
            }

            DesignOverLock = state == "overlay-lock";
            // Alerts[0] exists here because two alert rows were applied for every state except
            // degraded. Running its commands previews the confirm and map-notice states.
            if (state == "overlay-confirm") DesignOverlay.Alerts[0].ResolveCommand.Execute(null);
            if (state == "overlay-notice") DesignOverlay.Alerts[0].OpenMapCommand.Execute(null);
            if (state is "overlay-stale" or "degraded") DesignOverlay.MarkWatchFailing();
            // These plain properties with private setters do not raise change notifications, so
            // the view is told here.
            OnPropertyChanged(nameof(DesignOverlay));
            OnPropertyChanged(nameof(DesignOverLock));
        }
    }
}
