using CommunityToolkit.Mvvm.ComponentModel;
using Material.Icons;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.Wizards.Terminal;

/// <summary>One practice on the brand step.</summary>
public sealed partial class BrandOption(HubBrand brand) : ObservableObject
{
    [ObservableProperty] private bool _isSelected;

    public HubBrand Brand { get; } = brand;
    public string Id => Brand.Id;
    public string Name => Brand.Name;
}

/// <summary>One site of the chosen practice on the location step.</summary>
public sealed partial class LocationOption(HubLocation location, string brandName) : ObservableObject
{
    [ObservableProperty] private bool _isSelected;

    public HubLocation Location { get; } = location;
    public string Id => Location.Id;
    public string Name => Location.DisplayName ?? "";
    /// <summary>The practice, then the street, under the site's name.</summary>
    public string Path => $"{brandName} · {$"{Location.StreetNumber} {Location.StreetName}".Trim()}";
    public bool IsInactive => !Location.Active;
}

/// <summary>One kind of terminal on the type step; <see cref="Key"/> is the <c>type</c> sent.</summary>
public sealed partial class TerminalTypeOption(string key, MaterialIconKind icon) : ObservableObject
{
    [ObservableProperty] private bool _isSelected;

    public string Key { get; } = key;
    public MaterialIconKind Icon { get; } = icon;
    public string Title => Loc.T($"wizard-terminal.type.{Key}.title");
    /// <summary>What it does and who it suits.</summary>
    public string Body => Loc.T($"wizard-terminal.type.{Key}.body");
    /// <summary>The kind inside a sentence ("an attendance terminal").</summary>
    public string WithArticle => Loc.T($"wizard-terminal.type.{Key}.article");

    /// <summary>Every kind, in reading order (the kinds the terminals page knows).</summary>
    public static IReadOnlyList<TerminalTypeOption> All() =>
    [
        new("attendance", MaterialIconKind.Cellphone),
        new("observation", MaterialIconKind.Visibility),
        new("onsite", MaterialIconKind.AccountHardHat),
    ];
}
