/*
 * Wraps the visitor log, badge and watchlist rows in bindable items that expose trimmed display
 * text, lowercase sort and search keys, and status flags. BadgeItem and WatchItem each hold an
 * Active switch that passes the user's changes to a toggle callback supplied by their creator.
 * Both seed and revert that switch under a suppress flag, so only a real user edit reaches the
 * callback. Choice is a plain label and key pair for filter chips.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Admin.Visitors;

/// <summary>One visit in the log, wire row plus its display and sort form.</summary>
public sealed partial class VisitorItem : ObservableObject
{
    /// <summary>
    /// badgeLabel comes from the caller's badge lookup; when it is null or empty, Badge falls back
    /// to the first six characters of the code.
    /// </summary>
    public VisitorItem(VisitorWire w, string? badgeLabel)
    {
        Wire = w;
        BadgeLabel = badgeLabel;
    }

    public VisitorWire Wire { get; }
    public string? BadgeLabel { get; }

    /// <summary>The day the log shows; a time on that day prints without its date.</summary>
    internal DateTime ViewDate { get; init; }

    /// <summary>
    /// A blank name becomes the localized "unnamed" text, and Initials and SortName are built from
    /// that text too.
    /// </summary>
    public string Name =>
        string.IsNullOrWhiteSpace(Wire.FullName) ? Loc.T("admin-visitors.log.unnamed") : Wire.FullName!.Trim();

    public string SortName => Name.ToLowerInvariant();

    public string Initials
    {
        get
        {
            // RemoveEmptyEntries drops the gaps left by double spaces, so each part has at least
            // one character; "Ana  Maria Silva" gives three parts and "AS".
            string[] parts = Name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length switch
            {
                0 => "?",
                1 => parts[0][..1].ToUpperInvariant(),
                _ => (parts[0][..1] + parts[^1][..1]).ToUpperInvariant(),
            };
        }
    }

    public string Company => string.IsNullOrWhiteSpace(Wire.Company) ? "" : Wire.Company!.Trim();
    public bool HasCompany => Company.Length > 0;

    public string Visiting =>
        string.IsNullOrWhiteSpace(Wire.Visiting) ? "—" : Wire.Visiting!.Trim();

    public string Plate =>
        string.IsNullOrWhiteSpace(Wire.LicensePlate) ? "—" : Wire.LicensePlate!.Trim().ToUpperInvariant();

    /// <summary>The badge's label for a badged visit, else the short code so two anonymous
    /// badges stay tellable; "—" for a visit signed in by hand.</summary>
    public string Badge => !string.IsNullOrEmpty(BadgeLabel)
        ? BadgeLabel
        : (string.IsNullOrWhiteSpace(Wire.BadgeCode)
            ? "—"
            : Loc.T("admin-visitors.badge.fallback", Wire.BadgeCode![..Math.Min(6, Wire.BadgeCode.Length)]));

    /// <summary>
    /// A missing sign-in sorts earliest and a missing sign-out sorts latest, so in ascending order
    /// visitors still on site come after those who left.
    /// </summary>
    public DateTimeOffset SortIn => Wire.SignedInAt ?? DateTimeOffset.MinValue;
    public DateTimeOffset SortOut => Wire.SignedOutAt ?? DateTimeOffset.MaxValue;

    public string SignedIn => Wire.SignedInAt is { } t ? TimeOrDate(t) : "—";
    public string SignedOut => Wire.SignedOutAt is { } t ? TimeOrDate(t) : "";

    public bool OnSite => Wire.SignedOutAt is null;
    public bool Left => !OnSite;

    /// <summary>
    /// Only "block" (any case) counts as a block, and any other non-blank flag counts as a warning.
    /// FlagText shows the warning wording whenever the visit is not a block, so it is only
    /// meaningful when Flagged is true.
    /// </summary>
    public bool Flagged => !string.IsNullOrWhiteSpace(Wire.WatchlistFlag);
    public bool FlagBlock => string.Equals(Wire.WatchlistFlag, "block", StringComparison.OrdinalIgnoreCase);
    public bool FlagWarn => Flagged && !FlagBlock;
    public string FlagText => FlagBlock ? Loc.T("admin-visitors.flag.block") : Loc.T("admin-visitors.flag.warn");

    /// <summary>Time on site for a visit that has left, else in so far. The clock is
    /// overridable; tests stub it.</summary>
    public string Duration
    {
        get
        {
            if (Wire.SignedInAt is not { } inAt)
            {
                return "";
            }
            // An open visit is measured against Now, and a negative span is clamped to zero. For
            // 95 minutes, TotalHours is 1.58, so the hm text gets (1, 35). For 30 seconds, the
            // whole minutes are 0 and Math.Max lifts them to 1.
            TimeSpan span = (Wire.SignedOutAt ?? Now()) - inAt;
            if (span < TimeSpan.Zero)
            {
                span = TimeSpan.Zero;
            }
            return span.TotalHours >= 1
                ? Loc.T("admin-visitors.duration.hm", (int)span.TotalHours, span.Minutes)
                : Loc.T("admin-visitors.duration.m", Math.Max(1, (int)span.TotalMinutes));
        }
    }

    /// <summary>
    /// A visit signed in the evening before ViewDate prints with its date. If ViewDate is never
    /// set, it stays at DateTime's default, so every time prints with a date.
    /// </summary>
    private string TimeOrDate(DateTimeOffset t) =>
        Formats.ToLocal(t).Date == ViewDate ? Formats.Time(t) : Formats.DateAndTime(t);

    /// <summary>
    /// DateTimeOffset subtraction compares instants, so a UTC clock is fine against stored offsets.
    /// </summary>
    internal Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;

    /// <summary>
    /// Uses the raw Visiting and plate values rather than the "—" placeholders, so the dash itself
    /// never matches a search.
    /// </summary>
    public string SearchText =>
        $"{Name} {Company} {Wire.Visiting} {Wire.LicensePlate} {BadgeLabel}".ToLowerInvariant();

    /// <summary>
    /// The Photo property starts null and is set after loading; the attribute raises HasPhoto along
    /// with it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPhoto))]
    private Bitmap? _photo;

    public bool HasPhoto => Photo is not null;
    public bool HasPhotoUrl => !string.IsNullOrWhiteSpace(Wire.PhotoUrl);
}

/// <summary>One print code, joined to whoever is wearing it today if anyone.</summary>
public sealed partial class BadgeItem : ObservableObject
{
    private readonly Func<BadgeItem, bool, Task>? _onToggle;
    private bool _suppress;

    public BadgeItem(BadgeWire w, string? holder, Func<BadgeItem, bool, Task>? onToggle)
    {
        Wire = w;
        Holder = holder;
        _onToggle = onToggle;
        // OnActiveChanged returns early while _suppress is set, so setting Active from the row
        // here does not call _onToggle.
        _suppress = true;
        Active = w.Active; // seeded quietly, so never a round-trip
        _suppress = false;
    }

    public BadgeWire Wire { get; }
    public string Code => Wire.Code;

    public string Label =>
        string.IsNullOrWhiteSpace(Wire.Label)
            ? Loc.T("admin-visitors.badge.fallback", Wire.Code[..Math.Min(6, Wire.Code.Length)])
            : Wire.Label!.Trim();

    public string SortLabel => Label.ToLowerInvariant();

    /// <summary>
    /// Codes longer than 12 characters are cut to 12 plus an ellipsis.
    /// </summary>
    public string ShortCode => Wire.Code.Length > 12 ? Wire.Code[..12] + "…" : Wire.Code;
    public string Added => Wire.CreatedAt is { } t ? Formats.Date(t) : "—";

    public string? Holder { get; }
    public bool InUse => Holder is not null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAvailable), nameof(IsDisabled), nameof(StatusText))]
    private bool _active;

    /// <summary>
    /// The generated setter calls this only when the value actually changes. The returned task is
    /// discarded, so the callback must handle its own failures and call Revert when a write is
    /// refused.
    /// </summary>
    partial void OnActiveChanged(bool value)
    {
        if (_suppress || _onToggle is null)
        {
            return;
        }
        _ = _onToggle(this, value);
    }

    /// <summary>Put the switch back after a refused write without firing the handler again.</summary>
    internal void Revert(bool value)
    {
        // Suppressing the handler stops the reset from being sent back as a new toggle.
        _suppress = true;
        Active = value;
        _suppress = false;
    }

    /// <summary>
    /// While a holder is set, both IsAvailable and IsDisabled are false whatever Active is, and
    /// StatusText names the holder first.
    /// </summary>
    public bool IsAvailable => Holder is null && Active;
    public bool IsDisabled => Holder is null && !Active;

    public string StatusText =>
        InUse
            ? Loc.T("admin-visitors.badge.worn_by", Holder!)
            : Active ? Loc.T("admin-visitors.badge.available") : Loc.T("admin-visitors.badge.disabled");

    [ObservableProperty]
    private bool _isBusy;
}

/// <summary>One watchlist entry, with its display beside it.</summary>
public sealed partial class WatchItem : ObservableObject
{
    private readonly Func<WatchItem, bool, Task>? _onToggle;
    private bool _suppress;

    public WatchItem(WatchWire w, Func<WatchItem, bool, Task>? onToggle)
    {
        Wire = w;
        _onToggle = onToggle;
        _suppress = true;
        Active = w.Active; // seeded quietly, so never a round-trip
        _suppress = false;
    }

    public WatchWire Wire { get; }
    public string Id => Wire.Id;

    public string Value => string.IsNullOrWhiteSpace(Wire.MatchValue) ? "—" : Wire.MatchValue!.Trim();
    public string SortValue => Value.ToLowerInvariant();

    /// <summary>
    /// Any match type other than "plate", including "company", displays with the name type text.
    /// </summary>
    public bool IsPlate =>
        string.Equals(Wire.MatchType, "plate", StringComparison.OrdinalIgnoreCase);

    public string TypeText => IsPlate ? Loc.T("admin-visitors.watch.type.plate") : Loc.T("admin-visitors.watch.type.name");

    /// <summary>
    /// A null or unknown severity counts as a warning.
    /// </summary>
    public bool Blocks => string.Equals(Wire.Severity, "block", StringComparison.OrdinalIgnoreCase);
    public bool Warns => !Blocks;
    public string SeverityText => Blocks ? Loc.T("admin-visitors.watch.sev.block_pill") : Loc.T("admin-visitors.watch.sev.warn_pill");

    public string Reason => string.IsNullOrWhiteSpace(Wire.Reason) ? "—" : Wire.Reason!.Trim();
    public bool HasReason => !string.IsNullOrWhiteSpace(Wire.Reason);

    /// <summary>"Plate · company fleet" — what was added, and why when there is one.</summary>
    public string Detail => HasReason ? $"{TypeText} · {Wire.Reason!.Trim()}" : TypeText;

    public string Added => Wire.CreatedAt is { } t ? Formats.Date(t) : "—";

    [ObservableProperty]
    private bool _active;

    /// <summary>
    /// Works the same way as BadgeItem's handler: it is skipped while seeding or reverting, and the
    /// task is not awaited.
    /// </summary>
    partial void OnActiveChanged(bool value)
    {
        if (_suppress || _onToggle is null)
        {
            return;
        }
        _ = _onToggle(this, value);
    }

    /// <summary>Put the switch back after a refused write without firing the handler again.</summary>
    internal void Revert(bool value)
    {
        _suppress = true;
        Active = value;
        _suppress = false;
    }

    [ObservableProperty]
    private bool _isBusy;
}

/// <summary>A chip choice (key is null for "any").</summary>
public sealed class Choice : ObservableObject
{
    public Choice(string? key, string label)
    {
        Key = key;
        Label = label;
    }

    public string? Key { get; }
    public string Label { get; }

    /// <summary>
    /// Returning Label lets a control with no template show the chip's text.
    /// </summary>
    public override string ToString() => Label;
}
