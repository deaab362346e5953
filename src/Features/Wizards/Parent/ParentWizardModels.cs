using System.Text.RegularExpressions;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.Wizards.Parent;

/// <summary>
/// UI-free logic for the admin setup-link wizard, kept pure so the shape
/// rules can be tested directly.
/// </summary>
public static partial class ParentWizardRules
{
    /// <summary>The setup code's validity in days.</summary>
    public const int SetupCodeDays = 14;

    [GeneratedRegex(@"^[^@\s]+@[^@\s.]+(\.[^@\s.]+)+$")]
    private static partial Regex EmailShape();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    /// <summary>Checks the trimmed email against <c>/^[^@\s]+@[^@\s.]+(\.[^@\s.]+)+$/</c>.</summary>
    public static bool IsValidEmail(string? email) => EmailShape().IsMatch((email ?? "").Trim());

    /// <summary>Trimmed, lower-cased email.</summary>
    public static string CleanEmail(string? email) => (email ?? "").Trim().ToLowerInvariant();

    /// <summary>Trimmed name with internal whitespace collapsed to single spaces.</summary>
    public static string CleanName(string? name) => Spaces().Replace((name ?? "").Trim(), " ");

    /// <summary>A name needs at least 2 characters before it can be sent.</summary>
    public static bool IsValidName(string? name) => CleanName(name).Length >= 2;

    /// <summary>The first whitespace-separated word of the name.</summary>
    public static string FirstName(string? name) => CleanName(name).Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";

    /// <summary>Avatar initials: first plus last word's initial, else the single word's initial, else '?'.</summary>
    public static string Initials(string? name)
    {
        // Middle words are ignored: "Mary Ann Lee" gives "ML", "ann" gives "A", and a blank name
        // gives "?".
        var words = CleanName(name).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Length switch
        {
            0 => "?",
            1 => words[0][..1].ToUpperInvariant(),
            _ => (words[0][..1] + words[^1][..1]).ToUpperInvariant(),
        };
    }
}

/// <summary>
/// One child row for the parent wizard's linking step, selection-aware so
/// the row can render linked vs available without a view-side
/// IValueConverter for the toggle tooltip.
/// </summary>
public sealed partial class ParentChildOption : ObservableObject
{
    public ParentChildOption(HubChild child, string? brandName)
    {
        Id = child.Id;
        Name = child.Name;
        BrandId = child.BrandId;
        // A blank brand name shows as a dash.
        BrandName = string.IsNullOrWhiteSpace(brandName) ? "—" : brandName;
        Initials = ParentWizardRules.Initials(child.Name);
    }

    public string Id { get; }
    public string Name { get; }
    public string? BrandId { get; }
    public string BrandName { get; }
    public string Initials { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ToggleTip))]
    private bool _isSelected;

    /// <summary>The 'Link/unlink NAME' tooltip for the toggle's current state.</summary>
    public string ToggleTip => Loc.T(IsSelected ? "wizard-parent.children.unlink" : "wizard-parent.children.link", Name);

    /// <summary>
    /// Always uses the unlink wording, whatever IsSelected is.
    /// </summary>
    public string UnlinkTip => Loc.T("wizard-parent.children.unlink", Name);
}

/// <summary>
/// One brand pill in the parent wizard's source step: brand name, initial
/// and colour swatch, plus a selected flag driving the pill state.
/// </summary>
public sealed partial class ParentBrandOption : ObservableObject
{
    public ParentBrandOption(HubBrand brand)
    {
        Brand = brand;
        // Swatch stays null when the colour is blank or unparsable, and HasSwatch then reports no
        // badge.
        if (!string.IsNullOrWhiteSpace(brand.BackgroundColour) && Color.TryParse(brand.BackgroundColour, out var colour))
        {
            Swatch = new SolidColorBrush(colour);
        }
    }

    public HubBrand Brand { get; }

    public string Id => Brand.Id;
    public string Name => Brand.Name;
    /// <summary>
    /// The first character of the trimmed name, upper-cased; blank names give "?".
    /// </summary>
    public string Initial => string.IsNullOrWhiteSpace(Brand.Name) ? "?" : Brand.Name.Trim()[..1].ToUpperInvariant();
    public IBrush? Swatch { get; }
    public bool HasSwatch => Swatch != null;

    [ObservableProperty] private bool _isSelected;
}
