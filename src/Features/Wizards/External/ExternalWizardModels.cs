/*
 * Wraps the remote calls that list brands and locations, search children and create an external
 * user, and defines the row models a view binds to for picking a brand, ticking children and
 * showing a step rail. Each row model holds a callback handed in by its owner, so its command only
 * reports the row or step index back. Selection state, toggling and navigation rules stay with the
 * owner. A static text helper checks email shape, builds initials, picks a first name and splits a
 * code into readable groups.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Threading;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Material.Icons;
using Material.Icons.Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.Features.Children.List;
using System;
using System.Text.RegularExpressions;

namespace ZalvoVo.Desktop.Features.Wizards.External;

/// <summary>
/// Thin wrappers over Core.Svc.People.CallAsync. Every brand id goes through AdminOnly, so a caller may
/// always pass the selected brand.
/// </summary>
internal static class ExternalWizardApi
{
    public const int SearchLimit = 25;

    public static Task<ApiResult<BrandsListResponse>> Brands(CancellationToken ct = default)
        => Core.Svc.People.CallAsync<BrandsListResponse>("brands.list", null, ct);

    public static Task<ApiResult<LocationsListResponse>> Locations(string brandId, CancellationToken ct = default)
        => Core.Svc.People.CallAsync<LocationsListResponse>("locations.list", new { brandId = AdminOnly(brandId) }, ct);

    /// <summary>
    /// A blank or whitespace query is sent as null, and any other query is trimmed, so "  Ann "
    /// goes out as "Ann".
    /// </summary>
    public static Task<ApiResult<ChildrenListResponse>> SearchChildren(string query, string brandId, CancellationToken ct = default)
        => Core.Svc.People.CallAsync<ChildrenListResponse>(
            "children.search",
            new { query = string.IsNullOrWhiteSpace(query) ? null : query.Trim(), brandId = AdminOnly(brandId) },
            ct);

    /// <summary>
    /// An empty child list is sent as null rather than an empty array, and this call passes no
    /// cancellation token, so it cannot be cancelled by the caller.
    /// </summary>
    public static Task<ApiResult<ExternalCreated>> Create(
        string name, string email, string brandId, IReadOnlyList<string> childIds)
        => Core.Svc.People.CallAsync<ExternalCreated>(
            "externals.create",
            new
            {
                name,
                email,
                brandId = AdminOnly(brandId),
                childIds = childIds.Count > 0 ? childIds.ToArray() : null,
            },
            default);

    // Only an admin may pick a brand; for anyone else no brand id is sent
    // and the server decides.
    private static string? AdminOnly(string? brandId)
        => !Core.Svc.Auth.IsAdmin || string.IsNullOrEmpty(brandId) ? null : brandId;
}

public sealed class ExternalCreated
{
    // Reply shape: { ok, userId, emailSent, setupCode?, error? }.

    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("userId")] public string? UserId { get; set; }
    [JsonPropertyName("emailSent")] public bool EmailSent { get; set; }
    [JsonPropertyName("setupCode")] public string? SetupCode { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
}

public sealed partial class BrandOption : ObservableObject
{
    /// <summary>
    /// Invoked by the Select command with this row; IsSelected is never changed here, so the owner
    /// must set it on whichever rows it chooses.
    /// </summary>
    private readonly Action<BrandOption> _select;

    [ObservableProperty] private bool _isSelected;

    /// <summary>
    /// A null BackgroundColour is turned into an empty string, which fails to parse, so a brand
    /// with no colour also ends up with a null Swatch.
    /// </summary>
    public BrandOption(HubBrand brand, Action<BrandOption> select)
    {
        Brand = brand;
        _select = select;

        // A value that will not parse should cost the row its swatch, nothing
        // else - the brand itself is still perfectly usable.
        Swatch = Avalonia.Media.Color.TryParse(brand.BackgroundColour ?? "", out var colour)
            ? new SolidColorBrush(colour)
            : null;
    }

    public HubBrand Brand { get; }

    public string Id => Brand.Id;

    /// <summary>
    /// A blank brand name is replaced by a localised placeholder, so Name is never empty for
    /// display.
    /// </summary>
    public string Name
        => string.IsNullOrWhiteSpace(Brand.Name)
            ? Loc.T("wizard-external.brand.unnamed")
            : Brand.Name;

    /// <summary>
    /// Blank slugs are normalised to null so that HasSlug is false for them as well as for missing
    /// ones.
    /// </summary>
    public string? Slug => string.IsNullOrWhiteSpace(Brand.Slug) ? null : Brand.Slug;

    public bool HasSlug => Slug is not null;

    public IBrush? Swatch { get; }

    [RelayCommand]
    private void Select() => _select(this);
}

public sealed partial class ChildPick : ObservableObject
{
    private readonly Action<ChildPick> _toggle;

    /// <summary>
    /// LocationName is the only settable text on the row, filled in after construction, and
    /// HasLocation is re-announced each time it changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLocation))] private string? _locationName;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ToggleTip))] private bool _isSelected;

    public ChildPick(HubChild child, Action<ChildPick> toggle)
    {
        Id = child.Id;
        BrandId = child.BrandId;
        LocationId = child.LocationId;
        // Initials are built from this final Name, so an unnamed child gets initials from the
        // localised placeholder.
        Name = string.IsNullOrWhiteSpace(child.DisplayName)
            ? Loc.T("wizard-external.children.unnamed")
            : child.DisplayName.Trim();
        Initials = ExternalText.Initials(Name);
        _toggle = toggle;
    }

    public string Id { get; }

    public string? BrandId { get; }

    public string? LocationId { get; }

    public string Name { get; }

    public string Initials { get; }

    public bool HasLocation => !string.IsNullOrWhiteSpace(LocationName);

    // Phrased as the action the row would take.
    public string ToggleTip
        => IsSelected
            ? Loc.T("wizard-external.children.untick_tip", Name)
            : Loc.T("wizard-external.children.tick_tip", Name);

    public string RemoveTip => Loc.T("wizard-external.children.remove_tip", Name);

    [RelayCommand]
    private void Toggle() => _toggle(this);

    // Removing only ever takes a ticked child out of the selection.
    [RelayCommand]
    private void Remove()
    {
        // Toggling an unticked row would tick it, so Remove does nothing unless the child is
        // already selected.
        if (IsSelected)
        {
            _toggle(this);
        }
    }
}

public sealed partial class RailStep : ObservableObject
{
    private readonly Action<int> _jump;

    /// <summary>
    /// IsUpcoming and ShowNumber both read IsCurrent and IsDone, so a change to either flag must
    /// notify both derived properties.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsUpcoming), nameof(ShowNumber))]
    private bool _isCurrent;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsUpcoming), nameof(ShowNumber))]
    private bool _isDone;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(JumpTip))]
    private bool _canJump;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasValue))] private string? _value;

    public RailStep(int index, string titleKey, bool isLast, Action<int> jump)
    {
        Index = index;
        TitleKey = titleKey;
        IsLast = isLast;
        _jump = jump;
    }

    public int Index { get; }

    public string TitleKey { get; }

    public string Title => Loc.T(TitleKey);

    /// <summary>
    /// Index is zero-based and shown one-based, so the step at Index 0 displays "1".
    /// </summary>
    public string Number => (Index + 1).ToString(System.Globalization.CultureInfo.CurrentCulture);

    public bool IsLast { get; }

    /// <summary>
    /// The last step has no connector line after it.
    /// </summary>
    public bool HasLine => !IsLast;

    public bool IsUpcoming => !IsCurrent && !IsDone;

    // A completed step shows its tick; the step being edited again shows its
    // number, which is what tells the operator where they came back to.
    public bool ShowNumber => !IsDone || IsCurrent;

    public bool HasValue => !string.IsNullOrWhiteSpace(Value);

    /// <summary>
    /// Null when the step cannot be jumped to, which leaves the step with no tooltip.
    /// </summary>
    public string? JumpTip => CanJump ? Loc.T("wizard-external.rail.jump_tip", Title) : null;

    [RelayCommand]
    private void Jump()
    {
        // The command re-checks CanJump, so invoking it on a locked step never calls the owner.
        if (CanJump)
        {
            _jump(Index);
        }
    }
}

internal static partial class ExternalText
{
    // A readable email shape, not a strict RFC parse.
    [GeneratedRegex(@"^[^\s@,;<>()]+@[^\s@,;<>()]+\.[A-Za-z]{2,}$", RegexOptions.CultureInvariant)]
    private static partial Regex EmailShape();

    public static bool IsEmail(string email)
        => !string.IsNullOrWhiteSpace(email)
           && email.Trim().Length <= 254
           && EmailShape().IsMatch(email.Trim())
           && !email.Contains("..");

    public static string Initials(string name)
    {
        // Only plain spaces separate words, so a name joined by a tab or hyphen counts as one
        // part.
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // No parts gives "?", one part gives its first letter, and more use the first and last
        // parts: "Ann Marie Smith" becomes "AS".
        return parts.Length switch
        {
            0 => "?",
            1 => parts[0][..1].ToUpper(System.Globalization.CultureInfo.CurrentCulture),
            _ => (parts[0][..1] + parts[^1][..1]).ToUpper(System.Globalization.CultureInfo.CurrentCulture),
        };
    }

    // The first word that is not a title; the name itself is left untouched.
    public static string? FirstName(string fullName)
    {
        var parts = fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            // Trailing dots are dropped and case ignored before the check, so "Dr." and "DR" both
            // match "dr".
            var plain = part.TrimEnd('.').ToLowerInvariant();
            if (plain is not ("dr" or "mr" or "ms" or "mx" or "mrs" or "sir" or "miss" or "prof" or "dame" or "professor"))
            {
                return part;
            }
        }

        // Reached only when every word is a title, returning the first one, or null for an empty
        // or all-space name.
        return parts.FirstOrDefault();
    }

    // Four-character groups, easier to read back and type.
    public static string GroupCode(string code)
    {
        var clean = code.Trim().ToUpperInvariant();
        // Codes of four characters or fewer, including an empty one, come back unchanged apart
        // from trimming and upper-casing.
        if (clean.Length <= 4)
        {
            return clean;
        }

        // (Length + 3) / 4 rounds up, so a 10-character code gives 3 groups, "ABCD EFGH IJ", with
        // a short final group. Spaces inside the code are not removed and count as characters.
        var groups = Enumerable
            .Range(0, (clean.Length + 3) / 4)
            .Select(i => clean.Substring(i * 4, Math.Min(4, clean.Length - i * 4)));
        return string.Join(" ", groups);
    }
}
