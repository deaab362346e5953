/*
 * Loads the signed-in user's child_guardians links with each embedded child, plus all brands and
 * locations, and turns them into one grid row per distinct child. Only the links request decides
 * whether the page loads; brands and locations just add names and colours, so if they fail the
 * rows show fallback text. ExternalChildRow keeps only the child, brand and setting it was given
 * and works out each display value when it is read.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using Avalonia.Media;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.External.Children;

/// <summary>An external professional's children: every child linked to them, in a grid with
/// the setting, the brand and whether the child still attends.</summary>
[NavFeature("external-children", TitleKey = "external-children.nav", Icon = "HumanChild", Section = NavSection.Children, Order = 20,
    Roles = ["external"])]
public sealed class ExternalChildrenViewModel : PageViewModel
{
    protected override string TitleKey => "external-children.title";
    /// <summary>
    /// The count is read each time Subtitle is read, so LoadAsync raises a change for Subtitle
    /// after the grid is filled.
    /// </summary>
    public override string? Subtitle => Loc.T("external-children.subtitle", Children.Count);

    public ObservableCollection<ExternalChildRow> Children { get; } = new();

    protected override async Task LoadAsync()
    {
        // All three requests start before any is awaited, so they run together.
        var linksTask = Api.GetAsync<List<ExternalChildLink>>(
            $"child_guardians?select=child_id,child:child_id(id,display_name,status,brand_id,location_id)&user_id=eq.{Auth.UserId}");
        var brandsTask = Api.GetAsync<List<HubBrand>>("brands?select=id,name,background_colour");
        var locationsTask = Api.GetAsync<List<HubLocation>>("locations?select=id,name");
        await Task.WhenAll(linksTask, brandsTask, locationsTask);
        if (linksTask.Result is not ApiResult<List<ExternalChildLink>>.Ok links)
        {
            ErrorMessage = linksTask.Result.ErrorMessage;
            return;
        }
        ErrorMessage = null;
        // Brands and settings only name things; without them the grid still lists the children.
        var brands = brandsTask.Result.ValueOrDefault?.ToDictionary(b => b.Id) ?? new();
        var locations = locationsTask.Result.ValueOrDefault?.ToDictionary(l => l.Id) ?? new();
        Children.Clear();
        // Links whose embedded child is null are dropped. A child reached through several links is
        // kept once, at its first occurrence. Active children come before those who left, and each
        // group is ordered by name, ignoring case.
        foreach (var child in links.Value.Select(l => l.Child).OfType<HubChild>()
                     .GroupBy(c => c.Id).Select(g => g.First())
                     .OrderByDescending(c => c.IsActive).ThenBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            Children.Add(new ExternalChildRow(child,
                child.BrandId is { } b ? brands.GetValueOrDefault(b) : null,
                child.LocationId is { } l ? locations.GetValueOrDefault(l)?.Name : null));
        IsEmpty = Children.Count == 0;
        OnPropertyChanged(nameof(Subtitle));
    }
}

/// <summary>A <c>child_guardians</c> row with its child embedded.</summary>
public sealed class ExternalChildLink
{
    [JsonPropertyName("child_id")] public string ChildId { get; set; } = "";
    [JsonPropertyName("child")] public HubChild? Child { get; set; }
}

/// <summary>One row of the grid.</summary>
public sealed class ExternalChildRow(HubChild child, HubBrand? brand, string? setting)
{
    public string Name => child.DisplayName ?? "";
    /// <summary>
    /// Takes the first letter of at most the first two words, upper-cased: "anna maria lee" gives
    /// "AM", and an empty name gives an empty string.
    /// </summary>
    public string Initials => string.Concat(Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));
    public bool IsActive => child.IsActive;
    public string Tooltip => HasValue ? $"{Name} · {setting}" : Name;

    /// <summary>The setting the child attends.</summary>
    public string Value => setting ?? Loc.T("external-children.no_setting");
    public bool HasValue => !string.IsNullOrWhiteSpace(setting);

    public bool HasTag => brand is not null;
    public string TagText => brand?.Name ?? Loc.T("external-children.no_brand");
    /// <summary>
    /// A colour that is missing or that Color.TryParse rejects gives null, which makes HasTagBrush
    /// false.
    /// </summary>
    public IBrush? TagBrush => brand?.BackgroundColour is { } c && Color.TryParse(c, out var colour) ? new SolidColorBrush(colour) : null;
    public bool HasTagBrush => TagBrush is not null;

    public bool IsOk => IsActive;
    public string StatusLabel => Loc.T(IsActive ? "external-children.status.active" : "external-children.status.left");
}
