/*
 * Loads attendance ratio metrics for an admin view and turns each known metric into a RatioCell
 * for a grid, along with a breach summary and error and stale flags. LoadAsync stamps each call
 * with a generation number and checks it after every await, so only the newest call writes
 * results. ViewPhase drives the skeleton, table and empty views and decides when ResyncCommand can
 * run. ResetForTenantChange clears everything and starts a fresh load.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Core.Attendance;
using ZalvoVo.Core.Models;
using ZalvoVo.Core.Network;
using ZalvoVo.Core.Services;
using ZalvoVo.Desktop.Services;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Admin.Attendance;

/// <summary>
/// Admin attendance intelligence bound to
/// <c>GET /api/admin/attendance/ratios</c>. A metric with
/// <c>NoPolicyConfigured: true</c> is a factual empty state and is NEVER
/// turned into an estimated percentage; breach counts surface when the
/// server reports the alert lane configured.
/// </summary>
public sealed partial class AdminAttendanceViewModel : ObservableObject
{
    /// <summary>
    /// Each ViewPhase change re-raises the three Show properties and re-evaluates ResyncCommand.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSkeleton))]
    [NotifyPropertyChangedFor(nameof(ShowRatiosTable))]
    [NotifyPropertyChangedFor(nameof(ShowRatiosEmpty))]
    [NotifyCanExecuteChangedFor(nameof(ResyncCommand))]
    private VisualViewPhase _viewPhase = VisualViewPhase.Loading;

    /// <summary>
    /// Idle also shows the skeleton, not only Loading.
    /// </summary>
    public bool ShowSkeleton => ViewPhase is VisualViewPhase.Loading or VisualViewPhase.Idle;
    public bool ShowRatiosTable => ViewPhase == VisualViewPhase.Ready;

    private bool _hasBreaches;
    public bool HasBreaches
    {
        get => _hasBreaches;
        private set => SetProperty(ref _hasBreaches, value);
    }
    private string? _breachSummary;
    public string? BreachSummary
    {
        get => _breachSummary;
        private set => SetProperty(ref _breachSummary, value);
    }
    private bool _hasRatiosError;
    public bool HasRatiosError
    {
        get => _hasRatiosError;
        private set => SetProperty(ref _hasRatiosError, value);
    }
    [ObservableProperty] private string? _ratiosError;
    private bool _hasRatiosStale;
    public bool HasRatiosStale
    {
        get => _hasRatiosStale;
        private set => SetProperty(ref _hasRatiosStale, value);
    }
    [ObservableProperty] private string? _ratiosStaleNote;
    public ObservableCollection<RatioCell> Cells { get; } = new();

    public IAsyncRelayCommand ResyncCommand { get; }

    /// <summary>
    /// Metrics whose MetricName is not exactly one of these strings are skipped. Array.IndexOf uses
    /// ordinal, case-sensitive string equality.
    /// </summary>
    private static readonly string[] RatioCols =
        { "Classroom", "Student:Staff", "Student:Classroom", "Student:Check-in Kiosk" };

    private int _loadGeneration;

    public AdminAttendanceViewModel()
    {
        // Resync is available only in the settled phases Ready, Empty and Failed, so it cannot
        // start while a load is in progress.
        ResyncCommand = new AsyncRelayCommand(LoadAsync, () => ViewPhase is
            VisualViewPhase.Ready or VisualViewPhase.Empty or VisualViewPhase.Failed);
        // The command's availability is re-evaluated whenever OfflineState raises Changed.
        OfflineState.Changed += (_, _) => ResyncCommand.NotifyCanExecuteChanged();
        Reload();
        _ = LoadAsync();
    }

    private void ResetForTenantChange()
    {
        ViewPhase = VisualViewPhase.Loading;
        HasBreaches = false;
        BreachSummary = null;
        HasRatiosError = false;
        RatiosError = null;
        HasRatiosStale = false;
        RatiosStaleNote = null;
        Cells.Clear();
        _ = LoadAsync();
    }

    public async Task LoadAsync()
    {
        // If call A gets generation 1 and call B then gets 2, A sees 1 != 2 when it resumes and
        // returns without writing anything.
        var gen = ++_loadGeneration;
        var canRequest = await SessionProvider.CanRequestAsync();
        if (gen != _loadGeneration) return;
        if (!canRequest)
        {
            // After a sign-out/role downgrade old attendance analytics must
            // disappear too; retained cross-session lifecycles would otherwise
            // keep the previous tenant's rows visible in memory.
            Cells.Clear();
            HasBreaches = false;
            BreachSummary = null;
            ViewPhase = VisualViewPhase.Failed;
            return;
        }
        ViewPhase = VisualViewPhase.Loading;
        var r = await _api.AdminAttendance.GetRatiosAsync(OfflineCache.ReviewTtl);
        if (gen != _loadGeneration) return;
        if (!r.Ok)
        {
            HasRatiosError = true;
            RatiosError = SupportPhrase.AlreadyBeingChecked;
            ViewPhase = VisualViewPhase.Failed;
            return;
        }

        HasRatiosError = false;
        HasRatiosStale = r.IsStale;
        RatiosStaleNote = r.IsStale ? SupportPhrase.AlreadyBeingChecked : null;

        var cov = r.Data?.AlertCoverage;
        // HasBreaches needs a configured lane and a count above zero, but BreachSummary is built
        // either way. For example, a count of 2 with State "open" gives the Count text followed by
        // " · open".
        HasBreaches = cov?.Configured == true && (cov.BreachCount ?? 0) > 0;
        BreachSummary =
            $"{ZalvoVoApi.Count("breached ratio", cov?.BreachCount ?? 0)}{(string.IsNullOrWhiteSpace(cov?.State) ? "" : " · " + cov.State)}";

        var metrics = r.Data?.Metrics;

        Cells.Clear();
        foreach (var m in metrics ?? new())
        {
            // Rows whose metric name is not in RatioCols are dropped without a cell.
            var rowIndex = Array.IndexOf(RatioCols, m!.MetricName);
            if (rowIndex < 0) continue;
            // A Ratio of 4 gives "1 : 4", 4.5 gives "1 : 4.5", and a null Ratio gives an empty
            // string.
            var raw = m.Ratio == null ? "" : $"1 : {FormatRatio(m.Ratio!.Value)}";
            // NoPolicyConfigured wins first and becomes an empty cell, then NoChildren, then
            // Breach. In the breach case a missing ClassroomMax formats as 0 in the tooltip.
            Cells.Add(m.NoPolicyConfigured == true
                ? new RatioCell(null)
                : m.NoChildren == true
                    ? new RatioCell(raw, noChildren: true)
                    : m.Breach == true
                        ? new RatioCell(
                            raw,
                            breach: true,
                            tooltip: m.ThresholdPolicy != null
                                ? $"Above the threshold of {FormatRatio(m.ThresholdPolicy.ClassroomMax ?? default)}:1"
                                : null)
                        : new RatioCell(raw));
        }
        // Empty is decided from the server's metric count before filtering, so a list whose names
        // all fail to match ends Ready with no cells.
        if (metrics == null || metrics.Count == 0)
        {
            ViewPhase = VisualViewPhase.Empty;
            return;
        }
        ViewPhase = VisualViewPhase.Ready;
    }

    /// <summary>
    /// Whole numbers print without decimals (3 gives "3"). Anything else prints rounded to one
    /// decimal place (2.5 gives "2.5").
    /// </summary>
    private static string FormatRatio(decimal ratio)
        => ratio % 1 == 0 ? ratio.ToString("0") : ratio.ToString("0.0");
}

/// <summary>
/// One cell in the ratios grid. <c>NoPolicyConfigured</c> is the server's
/// real empty state — rendered as a neutral "No policy" cell, never a
/// percentage or a fake breach.
/// </summary>
public sealed class RatioCell
{
    /// <summary>
    /// IsNone is true for a null or empty raw value, so a cell with no ratio and no flags also
    /// renders empty. IsNormal excludes breach, no-children and empty cells. "No children" takes
    /// priority over an empty raw value in Display.
    /// </summary>
    public RatioCell(string? raw, bool breach = false, bool noChildren = false, string? tooltip = null)
    {
        Raw = raw;
        IsBreach = breach;
        IsNoChildren = noChildren;
        IsNone = raw is null || raw.Length == 0;
        IsNormal = !breach && !noChildren && !IsNone;
        Display = noChildren ? "No children"
            : IsNone ? ""
            : raw!;
        Tooltip = tooltip;
    }
    public string? Raw { get; }
    public bool IsBreach { get; }
    public bool IsNoChildren { get; }
    public bool IsNone { get; }
    public bool IsNormal { get; }
    public string Display { get; }
    public string? Tooltip { get; }
}

/// <summary>Empty state of the ratios grid.</summary>
public partial class AdminAttendanceViewModel
{
    /// <summary>
    /// Shown only in the Empty phase, which LoadAsync sets when the server returns no metrics.
    /// </summary>
    public bool ShowRatiosEmpty => ViewPhase == VisualViewPhase.Empty;
}
