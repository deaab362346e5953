using System.Threading.Tasks;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Home;

/// <summary>
/// The fallback when a user reaches Home with no role that has a dashboard of its own:
/// there is nothing to load and no content to show.
/// </summary>
public sealed class BasicDashboardViewModel : HomeDashboard
{
    public override string Subtitle =>
        Svc.Auth.Brand?.Name is { } brand
            ? Loc.T("home.subtitle_brand", brand)
            : Loc.T("home.subtitle");
    /// <summary>
    /// Always false, so the view shows its empty state whatever HasData holds.
    /// </summary>
    public override bool HasContent => false;

    /// <summary>
    /// Null means no error. There is nothing to fetch.
    /// </summary>
    public override Task<string?> LoadAsync() => Task.FromResult<string?>(null);
    public override void ApplyDesignData(string state) { }
}
