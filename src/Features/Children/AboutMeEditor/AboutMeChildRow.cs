using ZalvoVo.Desktop.Core.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.Children.AboutMeEditor;

/// <summary>
/// One row of the About-me editor's DIRECTORY column: name, the chosen
/// <c>brands → locations</c> pair, whether the child already has saved details
/// ("needs details" marks the EMPTY ones), and whether an edit is unsaved.
/// </summary>
public sealed partial class AboutMeChildRow : ObservableObject
{
    public AboutMeChildRow(string id, string name, string status, string brandId, string locationId)
    {
        Id = id;
        // A blank or whitespace-only name shows the localized "unnamed" label. Any other name is
        // trimmed, so Initials never see leading or trailing spaces.
        Name = string.IsNullOrWhiteSpace(name) ? Loc.T("about-me-editor.unnamed") : name.Trim();
        // Only an exact "inactive" in any case marks a child inactive. A null, empty or unknown
        // status counts as active.
        IsActive = !string.Equals(status, "inactive", StringComparison.OrdinalIgnoreCase);
        BrandId = brandId;
        LocationId = locationId;
        // Two or more words take the first letter of the first and last words, so "Isla Morgan"
        // gives "IM" and "Anna May Lee" gives "AL". One word takes its first letter. Only spaces
        // split words.
        Initials = Name.Split(' ', StringSplitOptions.RemoveEmptyEntries) is [var first, .., var last]
            ? (first[..1] + last[..1]).ToUpperInvariant()
            : Name.Length > 0
                ? Name.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0][..1].ToUpperInvariant()
                : "?";
    }

    public static AboutMeChildRow From(HubChild c) => new(c.Id, c.DisplayName, c.Status, c.BrandId, c.LocationId);

    /// <summary>Stable per child — the ROW identity.</summary>
    public string Id { get; }

    public string Name { get; }

    public string Initials { get; }

    public bool IsActive { get; }

    public bool IsInactive => !IsActive;

    public string BrandId { get; }

    public string LocationId { get; }

    /// <summary>"Brand → Location" or just the brand — null until the answer lands.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPlace))]
    private string? _place;

    public bool HasPlace => !string.IsNullOrWhiteSpace(Place);

    /// <summary>null = not answered yet (or the cross-brand read gave up) — the
    /// row simply shows nothing for THAT rule, never a false "Needs details".</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsDetails))]
    [NotifyPropertyChangedFor(nameof(IsRecorded))]
    [NotifyPropertyChangedFor(nameof(StatusTip))]
    private bool? _hasDetails;

    /// <summary>The "Needs details" rule: a CLEAR — not unknown — answer, an ACTIVE
    /// child, none recorded yet.</summary>
    public bool NeedsDetails => IsActive && HasDetails == false;

    /// <summary>An active child with details recorded.</summary>
    public bool IsRecorded => IsActive && HasDetails == true;

    /// <summary>
    /// An inactive child gets the inactive tip whatever HasDetails says. An unknown answer gives no
    /// tip at all.
    /// </summary>
    public string? StatusTip => IsInactive ? Loc.T("about-me-editor.row.inactive_tip")
        : HasDetails == false ? Loc.T("about-me-editor.row.needs_tip")
        : HasDetails == true ? Loc.T("about-me-editor.row.recorded_tip")
        : null;

    /// <summary>A save in flight or an unsaved draft — the row shows "Editing."</summary>
    [ObservableProperty]
    private bool _hasUnsaved;

    /// <summary>
    /// An empty query matches every row, because Contains("") is true. A row with no Place can
    /// match only on its name.
    /// </summary>
    public bool Matches(string q) =>
        Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
        (Place?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false);
}
