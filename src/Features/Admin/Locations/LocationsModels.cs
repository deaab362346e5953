using System.Text.Json.Serialization;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Features.Admin.Brands;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.Admin.Locations;

/// <summary>What the side panel shows: nothing, the open location, or the create form.</summary>
public enum PanelMode { Idle, Edit, Create }

/// <summary>A brand in the filter or the create picker; a null brand is "all brands".</summary>
public sealed class BrandOption(HubBrand? brand, string name)
{
    public HubBrand? Brand { get; } = brand;
    public string Name { get; } = name;
    public IBrush ColorBrush { get; } = brand is null ? Brushes.Transparent : BrandColour.Brush(brand.BackgroundColour);
    public override string ToString() => Name;
}

/// <summary>One location in the list, with its brand.</summary>
public sealed partial class LocationRow(HubLocation location, HubBrand? brand) : ObservableObject
{
    public HubLocation Location { get; } = location;
    public HubBrand? Brand { get; } = brand;
    public string Id => Location.Id;

    /// <summary>Street number and name, e.g. "12 Oak Lane".</summary>
    public string Address => $"{Location.StreetNumber?.Trim()} {Location.StreetName?.Trim()}".Trim();
    public bool HasAddress => Address.Length > 0 && Address != Name;
    public string Name => string.IsNullOrWhiteSpace(Location.Name) ? Address : Location.Name.Trim();
    /// <summary>The badge text: the street number, else the name's first letter.</summary>
    public string Code => string.IsNullOrWhiteSpace(Location.StreetNumber)
        ? (Name.Length > 0 ? Name[..1].ToUpperInvariant() : "?") : Location.StreetNumber.Trim();

    public bool IsActive => Location.Active;
    public bool IsInactive => !IsActive;
    public string StatusText => Loc.T(IsActive ? "admin-locations.status.active" : "admin-locations.status.inactive");
    public string Tooltip => Loc.T("admin-locations.row.tip", Name);

    [ObservableProperty] private bool _isSelected;

    public bool Matches(string q) => q.Length == 0
        || Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
        || Address.Contains(q, StringComparison.CurrentCultureIgnoreCase);
}

/// <summary>One brand's locations, as the search leaves them.</summary>
public sealed class LocationGroup(HubBrand brand, List<LocationRow> rows, int total)
{
    public HubBrand Brand { get; } = brand;
    public string Name => Brand.Name;
    public IBrush ColorBrush { get; } = BrandColour.Brush(brand.BackgroundColour);
    public List<LocationRow> Rows { get; } = rows;
    public int Total { get; } = total;
    public bool IsEmpty => Rows.Count == 0;
    public string CountText => Rows.Count == Total
        ? Loc.T("admin-locations.group.count", Total)
        : Loc.T("admin-locations.group.count_filtered", Rows.Count, Total);
}

/// <summary>The last good read, kept for offline use.</summary>
public sealed class LocationsSnapshot
{
    public List<HubBrand> Brands { get; set; } = [];
    public List<HubLocation> Locations { get; set; } = [];
}

/// <summary><c>locations.create</c> / <c>locations.update</c> reply.</summary>
public sealed class LocationSavedResponse
{
    [JsonPropertyName("location")] public HubLocation? Location { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
}

/// <summary><c>locations.delete</c> reply: deleted, or in use with what still points at it.</summary>
public sealed class LocationDeleteResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("inUse")] public bool InUse { get; set; }
    [JsonPropertyName("counts")] public InUseCounts? Counts { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
}

/// <summary>How many people, children and terminals still use a location.</summary>
public sealed class InUseCounts
{
    [JsonPropertyName("people")] public int People { get; set; }
    [JsonPropertyName("children")] public int Children { get; set; }
    [JsonPropertyName("terminals")] public int Terminals { get; set; }

    /// <summary>"3 people, 5 children" — null when nothing is counted.</summary>
    public string? Summary()
    {
        var parts = new List<string>();
        if (People > 0) parts.Add(Loc.T("admin-locations.counts.people", People));
        if (Children > 0) parts.Add(Loc.T("admin-locations.counts.children", Children));
        if (Terminals > 0) parts.Add(Loc.T("admin-locations.counts.terminals", Terminals));
        return parts.Count == 0 ? null : string.Join(", ", parts);
    }
}
