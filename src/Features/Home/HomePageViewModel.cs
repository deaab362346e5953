using System.Collections.ObjectModel;
using Avalonia.Threading;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Home;

/// <summary>
/// The shell's <c>home</c> page for everyone but a parent (who gets the parent home): the role
/// dashboard <see cref="HomeDashboard.For"/> picks, refreshed live while shown, and quick links to
/// the pages the account can open.
/// </summary>
[NavFeature("home", TitleKey = "home.nav", Icon = "HomeOutline", Section = NavSection.Overview, Order = 1,
    Roles = ["admin", "support", "hr", "staff", "external"])]
public sealed partial class HomePageViewModel : PageViewModel
{
    /// <summary>The shell's own tabs, which the quick links leave out.</summary>
    private static readonly string[] Tabs = ["home", "support", "account"];

    private readonly List<IDisposable> _live = [];

    public HomePageViewModel()
    {
        Dashboard = HomeDashboard.For(Auth);
        Dashboard.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(HomeDashboard.UpdatedAt)) OnPropertyChanged(nameof(Subheading));
        };
    }

    public HomeDashboard Dashboard { get; }

    protected override string TitleKey => "home.nav";
    public override string? Subtitle => Dashboard.Subtitle;

    public string Heading => Loc.T("home.heading");
    public string Subheading => Dashboard.UpdatedAt is { } at ? Loc.T("home.updated", HomeToday.Clock(at)) : "";

    public ObservableCollection<QuickLink> QuickLinks { get; } = [];
    public bool ShowQuickLinks => QuickLinks.Count > 0;

    protected override async Task LoadAsync()
    {
        if (QuickLinks.Count == 0)
        {
            foreach (var f in FeatureCatalog.VisibleTo(Auth).Where(f => !Tabs.Contains(f.Meta.Key)))
                QuickLinks.Add(new QuickLink(f.Meta.Key, f.Meta.TitleKey.Length > 0 ? Loc.T(f.Meta.TitleKey) : f.Meta.Key,
                    f.Meta.Icon, Tone.Neutral));
            OnPropertyChanged(nameof(ShowQuickLinks));
        }
        ErrorMessage = await Dashboard.LoadAsync();
        IsEmpty = !Dashboard.HasContent && ErrorMessage is null;
    }

    public override void ApplyDesignData() => Dashboard.ApplyDesignData("normal");

    /// <summary>Reloads when a table the dashboard lists changes, while the page is shown.</summary>
    public override void OnActivated()
    {
        if (DesignMode || _live.Count > 0) return;
        foreach (var table in Dashboard.LiveTables)
            _live.Add(Realtime.Subscribe(table, OnLiveChange));
    }

    public override void OnDeactivated()
    {
        foreach (var sub in _live) sub.Dispose();
        _live.Clear();
    }

    private void OnLiveChange() => Dispatcher.UIThread.Post(() =>
    {
        if (!IsLoading) RefreshCommand.Execute(null);
    });
}
