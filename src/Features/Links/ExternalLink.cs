using Material.Icons;

namespace ZalvoVo.Desktop.Features.Links;

/// <summary>An outside service the links page opens. Its texts are the string-table entries
/// <c>external-links.link.&lt;Key&gt;.*</c>.</summary>
public sealed record ExternalLink(string Key, string Url, MaterialIconKind Icon, string[] Roles, string? ReauthRouteId = null)
{
    public string Host => new Uri(Url).Host;

    /// <summary>Every link; the page shows those the user's roles may reach.</summary>
    public static IReadOnlyList<ExternalLink> All { get; } =
    [
        new("training", "https://learning.harborview.example/", MaterialIconKind.SchoolOutline, []),
        new("policies", "https://policies.harborview.example/", MaterialIconKind.BookOpenPageVariantOutline, ["staff", "hr", "support"]),
        new("payroll", "https://payroll.harborview.example/", MaterialIconKind.CashMultiple, ["hr"], "link-payroll"),
    ];
}
