using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.Children.List;

/// <summary>
/// One row of the children list, flattened for the DataGrid: every column is a simple
/// property, so the grid never relies on nested binding paths.
/// </summary>
public sealed partial class ChildRow : ObservableObject
{
    /// <summary>
    /// Four tones, indexed by StableHash(Name) % 4. Adding or reordering entries changes the colour
    /// of every existing child.
    /// </summary>
    private static readonly RowTone[] Palette = { RowTone.Teal, RowTone.Ok, RowTone.Warn, RowTone.Neutral };

    public ChildRow(HubChild child, string? locationName, string? brandName, bool isAdmin)
    {
        Child = child;
        Id = child.Id;
        Name = string.IsNullOrWhiteSpace(child.DisplayName)
            ? Loc.T("children-list.unnamed")
            : child.DisplayName.Trim();
        // Tests the raw DisplayName rather than Name, because Name holds the localized "unnamed"
        // text when blank and would otherwise yield initials of that placeholder.
        Initials = string.IsNullOrWhiteSpace(child.DisplayName) ? "?" : MakeInitials(Name);
        // Colour follows the displayed name, so renaming a child can change its tone and all
        // unnamed children share one tone.
        Tone = Palette[StableHash(Name) % Palette.Length];

        // Location and brand are independent — a child may have either, both or neither.
        // A stored id we couldn't look up shows as "Unknown" rather than being mistaken for "not set".
        HasLocationId = !string.IsNullOrWhiteSpace(child.LocationId);
        LocationName = HasLocationId ? (locationName ?? Loc.T("children-list.location.unknown")) : Loc.T("children-list.location.none");
        // True only when an id is set and the lookup resolved it; an unresolved id is
        // HasLocationId but not HasLocation.
        HasLocation = HasLocationId && locationName is not null;
        HasBrandId = !string.IsNullOrWhiteSpace(child.BrandId);
        BrandName = HasBrandId ? (brandName ?? Loc.T("children-list.brand.unknown")) : Loc.T("children-list.brand.none");
        HasBrand = HasBrandId && brandName is not null;

        Week = ChildWeek.From(child.Schedule);
        WeekCells = Week.Cells;
        SessionSummary = Week.Summary;
        SessionDetail = Week.Detail;
        SessionCount = Week.Sessions;
        HasSessions = SessionCount > 0;

        // A null guardian list is treated as empty, giving a count of zero and the "none" tooltip.
        var g = child.Guardians ?? [];
        GuardianCount = g.Count;
        HasGuardians = GuardianCount > 0;
        GuardianNames = g
            .Select(x => string.IsNullOrWhiteSpace(x.Name) ? Loc.T("children-list.guardians.unnamed") : x.Name.Trim())
            .ToList();
        GuardiansTooltip = HasGuardians
            ? string.Join(Environment.NewLine, g.Select(x => Loc.T("children-list.guardians.entry",
                string.IsNullOrWhiteSpace(x.Name) ? Loc.T("children-list.guardians.unnamed") : x.Name.Trim(),
                RelationLabel(x.Relation))))
            : Loc.T("children-list.guardians.none_tip");

        IsActive = child.IsActive;
        StatusText = IsActive ? Loc.T("children-list.status.active") : Loc.T("children-list.status.inactive");

        // The consent flag is carried as a fact: only an explicit "this family said no" lets
        // the row say so.
        PhotoUrl = child.ConsentPhotos is false ? null : child.PhotoUrl;

        // Fields are newline-separated so one search term cannot match across the end of one field
        // and the start of the next. Location and brand are searchable only when resolved, and
        // brand only for admins.
        SearchText = string.Join('\n', new[] { Name, HasLocation ? LocationName : "", isAdmin && HasBrand ? BrandName : "" }.Concat(GuardianNames));

        OpenTooltip = Loc.T("children-list.row.open_named", Name);
        DeleteTooltip = Loc.T("children-list.row.delete_named", Name);
    }

    /// <summary>The child as the hub sent it. Never surfaced as a column.</summary>
    public HubChild Child { get; }

    public string Id { get; }
    public string Name { get; }
    public string Initials { get; }
    public RowTone Tone { get; }
    public bool IsTeal => Tone == RowTone.Teal;
    public bool IsOk => Tone == RowTone.Ok;
    public bool IsWarn => Tone == RowTone.Warn;
    public bool IsNeutral => Tone == RowTone.Neutral;

    /// <summary>True when the child has a location set at all, whatever the lookup came back with.</summary>
    public bool HasLocationId { get; }
    public bool HasLocation { get; }
    public string LocationName { get; }
    public bool HasBrandId { get; }
    public bool HasBrand { get; }
    public string BrandName { get; }

    /// <summary>The raw brand id, carried through so the edit form can open on the child's current value.</summary>
    public string BrandId => Child.BrandId;
    public ChildWeek Week { get; }
    public IReadOnlyList<WeekCell> WeekCells { get; }
    public string SessionSummary { get; }
    public string SessionDetail { get; }
    public int SessionCount { get; }
    public bool HasSessions { get; }
    public int GuardianCount { get; }
    public bool HasGuardians { get; }
    public IReadOnlyList<string> GuardianNames { get; }
    public string GuardiansTooltip { get; }
    public bool IsActive { get; }
    public string StatusText { get; }
    public string? PhotoUrl { get; }

    /// <summary>
    /// Setting Photo also raises HasPhoto so the placeholder swaps out.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPhoto))]
    private Bitmap? _photo;

    public bool HasPhoto => Photo is not null;
    public bool IsIdle => !IsBusy;
    public string SearchText { get; }
    public string OpenTooltip { get; }
    public string DeleteTooltip { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool _isBusy;

    public IRelayCommand? OpenCommand { get; set; }
    public IAsyncRelayCommand? DeleteCommand { get; set; }

    /// <summary>
    /// Fetches this child's photo. Safe to call repeatedly — bails out once a Photo is already in hand.
    /// </summary>
    public async Task LoadPhotoAsync()
    {
        // PhotoUrl is null when there is no URL or the family refused consent, so no fetch
        // happens.
        if (PhotoUrl is null || Photo is not null) return;
        var bmp = await ChildPhotos.LoadAsync(PhotoUrl);
        // A failed load leaves Photo null, so a later call will try the fetch again.
        if (bmp is not null)
        {
            // Back on the UI thread so the Bitmap is set on the thread that owns the bindings.
            Dispatcher.UIThread.Post(() => Photo = bmp);
        }
    }

    /// <summary>
    /// Every term must appear (AND). An empty list matches every row. Matching ignores case and
    /// accents in the current culture, so "zoe" finds "Zoé".
    /// </summary>
    public bool Matches(IReadOnlyList<string> terms)
    {
        if (terms.Count == 0) return true;
        var ci = CultureInfo.CurrentCulture.CompareInfo;
        return terms.All(t => ci.IndexOf(SearchText, t, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0);
    }

    /// <summary>
    /// Any relation other than "external", including null or an unknown value, shows as the parent
    /// label.
    /// </summary>
    private static string RelationLabel(string relation) =>
        string.Equals(relation, "external", StringComparison.OrdinalIgnoreCase)
            ? Loc.T("children-list.guardians.relation.external")
            : Loc.T("children-list.guardians.relation.parent");

    /// <summary>
    /// Splits on spaces only, so "Anna-Maria Rossi" gives "AR" and "Léa" gives "L". Uses the first
    /// and last words and skips any middle ones.
    /// </summary>
    private static string MakeInitials(string name)
    {
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch
        {
            0 => "?",
            1 => parts[0].Substring(0, 1).ToUpper(CultureInfo.CurrentCulture),
            _ => (parts[0].Substring(0, 1) + parts[^1].Substring(0, 1)).ToUpper(CultureInfo.CurrentCulture),
        };
    }

    /// <summary>
    /// A hash that doesn't change between runs — string.GetHashCode is salted per process on .NET,
    /// which would move every child into a different colour on each launch.
    /// </summary>
    private static int StableHash(string s)
    {
        unchecked
        {
            int h = 17;
            foreach (var c in s) h = h * 31 + c;
            // Clears the sign bit so the palette index stays non-negative after overflow wraps.
            // Example: "A" gives 17*31+65 = 592, and 592 % 4 = 0, which is Teal.
            return h & int.MaxValue;
        }
    }
}
