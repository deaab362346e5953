using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.ViewModels;
using Material.Icons;

namespace ZalvoVo.Desktop.Features.Admin.Settings;

/// <summary>
/// The "Settings" hub (admin-only). A scannable, filterable index over the admin surfaces an
/// admin used to hunt for — NOT a preferences form: every link here simply opens an existing
/// screen through <see cref="Nav"/>. Links are grouped by area, hide/disable themselves from
/// the effective capability set, and filter live.
/// </summary>
[NavFeature("admin", TitleKey = "admin-settings.nav", Icon = "TuneVariant",
            Section = NavSection.Admin, Order = 0, Capability = "isAdmin")]
public sealed partial class AdminSettingsViewModel : PageViewModel
{
    /// <summary>
    /// Settings hub: a grouped, live-filtered index of existing admin screens. Every link opens a
    /// screen through Nav, and each is marked available or locked from the current roles and
    /// capabilities.
    /// </summary>
    protected override string TitleKey => "admin-settings.title";
    public override string Subtitle => Loc.T("admin-settings.subtitle");

    private readonly List<SettingsGroup> _all;

    [ObservableProperty] private string _filter = "";
    [ObservableProperty] private string _countText = "";

    public ObservableCollection<SettingsGroup> Groups { get; } = new();

    public AdminSettingsViewModel()
    {
        // Links start unavailable, since a bool defaults to false, until LoadAsync or
        // ApplyDesignData rechecks them. The filter runs once here so Groups is populated straight
        // away.
        _all = Build();
        ApplyFilter();
    }

    protected override Task LoadAsync()
    {
        // Availability depends on live auth/feature state — re-evaluate on every (re)load.
        foreach (var l in _all.SelectMany(g => g.All)) l.Recheck(_assumeAvailable);
        ApplyFilter();
        return Task.CompletedTask;
    }

    /// <summary>Design-time preview: every link reads available.</summary>
    public override void ApplyDesignData()
    {
        // Set before the recheck so any later LoadAsync keeps every link available as well.
        _assumeAvailable = true;
        foreach (var l in _all.SelectMany(g => g.All)) l.Recheck(assumeAvailable: true);
        ApplyFilter();
    }

    /// <summary>
    /// Once true it stays true, so every later LoadAsync skips the live check.
    /// </summary>
    private bool _assumeAvailable;

    partial void OnFilterChanged(string value) => ApplyFilter();

    [RelayCommand]
    private void ClearFilter() => Filter = "";

    [RelayCommand]
    private void OpenFirstMatch() => Groups.SelectMany(g => g.Items).FirstOrDefault(l => l.IsAvailable)?.OpenCommand.Execute(null);

    /// <summary>
    /// Computed from IsEmpty, so ApplyFilter raises its change notification by hand.
    /// </summary>
    public bool NoMatches => IsEmpty;
    public string NoMatchesText => Loc.T("admin-settings.filter.none", Filter.Trim());

    private void ApplyFilter()
    {
        // Trimmed, so a whitespace-only filter shows everything and counts as unfiltered.
        var q = (Filter ?? "").Trim();
        // Rebuilt from the same group instances on every change, keeping the order Build gives.
        Groups.Clear();
        int shown = 0;
        foreach (var g in _all)
        {
            g.SetFilter(q);
            // Groups with no matching links are left out entirely, so no empty heading appears.
            if (g.Items.Count == 0) continue;
            Groups.Add(g);
            shown += g.Items.Count;
        }
        // Counts every link, hidden or not: with the 11 links below, a filter matching 2 reports 2
        // of 11.
        int total = _all.Sum(g => g.All.Count);
        IsEmpty = shown == 0;
        CountText = q.Length == 0 ? Loc.T("admin-settings.count", total)
                                  : Loc.T("admin-settings.count_filtered", shown, total);
        // Neither property is generated, so neither raises its own change event.
        OnPropertyChanged(nameof(NoMatches));
        OnPropertyChanged(nameof(NoMatchesText));
    }

    private static List<SettingsGroup> Build()
    {
        // A group id forms its localization keys. A link takes its screen key first, then an id
        // that forms its localization keys.
        return new List<SettingsGroup>
        {
            new("organisation", MaterialIconKind.OfficeBuildingOutline, new[] {
                new SettingsLink("admin-brands", "brands", MaterialIconKind.PaletteOutline),
                new SettingsLink("admin-locations", "locations", MaterialIconKind.MapMarkerOutline),
                new SettingsLink("admin-term-dates", "term_dates", MaterialIconKind.CalendarOutline),
                new SettingsLink("admin-signin-domains", "signin_domains", MaterialIconKind.ShieldAccountOutline) }),
            new("attendance", MaterialIconKind.ClockOutline, new[] {
                new SettingsLink("admin-attendance", "attendance", MaterialIconKind.ChartLine),
                new SettingsLink("admin-staff-attendance", "staff_attendance", MaterialIconKind.BadgeAccountOutline) }),
            new("safety", MaterialIconKind.ShieldCheckOutline, new[] {
                new SettingsLink("admin-visitors", "visitors", MaterialIconKind.CardAccountDetailsOutline),
                new SettingsLink("admin-terminals", "terminals", MaterialIconKind.TabletCellphone),
                new SettingsLink("panic-history", "panic_history", MaterialIconKind.AlertOutline) }),
            new("communication", MaterialIconKind.ForumOutline, new[] {
                new SettingsLink("consent-admin", "consent", MaterialIconKind.FileDocumentOutline),
                new SettingsLink("support-inbox", "support", MaterialIconKind.Lifebuoy) }),
        };
    }
}

/// <summary>One section of the hub: localized heading + caption, an icon, and its links.</summary>
public sealed class SettingsGroup
{
    public SettingsGroup(string id, MaterialIconKind icon, IEnumerable<SettingsLink> links)
    {
        Id = id;
        Icon = icon;
        // Copied once, so a group's membership is fixed after construction.
        All = links.ToList();
    }

    public string Id { get; }
    public MaterialIconKind Icon { get; }
    public string Title => Loc.T($"admin-settings.group.{Id}");
    public string Caption => Loc.T($"admin-settings.group.{Id}.caption");

    public IReadOnlyList<SettingsLink> All { get; }
    public ObservableCollection<SettingsLink> Items { get; } = new();

    /// <summary>Shows the links matching <paramref name="q"/> (everything when empty); a matching
    /// group title shows the whole section.</summary>
    public void SetFilter(string q)
    {
        Items.Clear();
        // A title hit shows the whole section even when no single link matches. The comparison is
        // case-insensitive under the current culture.
        bool groupHit = q.Length > 0 && Title.Contains(q, StringComparison.CurrentCultureIgnoreCase);
        foreach (var l in All)
            if (q.Length == 0 || groupHit || l.Matches(q)) Items.Add(l);
    }
}

/// <summary>
/// One hub link. Wraps a <see cref="FeatureCatalog"/> feature key: open goes through <see cref="Nav"/>.
/// A link whose feature is missing, role-hidden, or capability-gated renders DISABLED with a
/// "no access" hint.
/// </summary>
public sealed partial class SettingsLink : ObservableObject
{
    public SettingsLink(string featureKey, string id, MaterialIconKind icon)
    {
        FeatureKey = featureKey;
        Id = id;
        Icon = icon;
        // The command's enabled state follows IsAvailable, but only after NotifyCanExecuteChanged
        // is called.
        OpenCommand = new RelayCommand(Open, () => IsAvailable);
    }

    public string FeatureKey { get; }
    public string Id { get; }
    public MaterialIconKind Icon { get; }
    public string Title => Loc.T($"admin-settings.item.{Id}");
    public string Description => Loc.T($"admin-settings.item.{Id}.desc");

    /// <summary>"Open <title>" when usable; a short "no access" hint when not.</summary>
    public string Tooltip => IsAvailable ? Loc.T("admin-settings.open", Title) : Loc.T("admin-settings.unavailable.tip");

    public IRelayCommand OpenCommand { get; }

    /// <summary>
    /// Tooltip and IsUnavailable derive from this field, so they are notified with it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsUnavailable), nameof(Tooltip))]
    private bool _isAvailable;

    public bool IsUnavailable => !IsAvailable;

    public bool Matches(string q) =>
        Title.Contains(q, StringComparison.CurrentCultureIgnoreCase)
        || Description.Contains(q, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>Recompute availability from the LIVE auth/feature state and let the buttons re-evaluate.</summary>
    public void Recheck(bool assumeAvailable)
    {
        // When assumeAvailable is true, Resolve is never called.
        IsAvailable = assumeAvailable || Resolve() != null;
        OpenCommand.NotifyCanExecuteChanged();
    }

    private FeatureDescriptor? Resolve()
    {
        var d = FeatureCatalog.Find(FeatureKey);
        if (d is null) return null;
        var meta = d.Meta;
        // An empty role list means no role restriction, and a null capability means no capability
        // gate.
        if (meta.Roles.Length > 0 && !Core.Svc.Auth.HasAny(meta.Roles)) return null;
        if (meta.Capability is { } cap && !Core.Svc.Auth.Can(cap)) return null;
        return d;
    }

    /// <summary>Hidden features can't go through GoTo — Open() opens them directly.</summary>
    private void Open()
    {
        // Resolved again at click time, so access lost since the last Recheck makes the click a
        // no-op.
        var feature = Resolve();
        if (feature is null) return;
        if (feature.Meta.Hidden) Nav.Open(FeatureKey, null);
        else Nav.GoTo(FeatureKey);
    }
}
