using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Panic;

/// An alert as a row in the list. It owns its presentation — the formatted name and
/// clock times, the coordinate/map split of the location, the resolve duration — because
/// all of that derives from the row, not from the screen. The window just lays it out.
public sealed partial class PanicHistoryItem : ObservableObject
{
    public PanicHistoryItem(PanicHistoryRow r)
    {
        Id       = r.Id;
        Name     = PanicFormat.Name(r.StaffName);
        // Blank or whitespace notes become null, so HasNote is false and search skips them.
        Note     = string.IsNullOrWhiteSpace(r.Note) ? null : r.Note.Trim();
        Raised   = PanicFormat.Parse(r.CreatedAt);
        ResolvedAt = PanicFormat.Parse(r.ResolvedAt);
        IsResolved = r.Resolved;
        ResolvedBy = string.IsNullOrWhiteSpace(r.ResolvedByName) ? null : r.ResolvedByName.Trim();

        if (PanicFormat.HasLocation(r.LocationLat, r.LocationLng))
        {
            Coordinates = PanicFormat.Coordinates(r.LocationLat!.Value, r.LocationLng!.Value);
            MapUrl      = PanicFormat.MapUrl(r.LocationLat.Value, r.LocationLng.Value);
        }

        // OpenFor is set once here. A later change to IsResolved does not compute it, so
        // DurationText then uses its fallback branches.
        if (IsResolved && Raised is { } from && ResolvedAt is { } to)
            OpenFor = to - from;
    }

    public string Id { get; }
    public string Name { get; }
    public string? Note { get; }
    public bool HasNote => Note is not null;
    public string NoteOrDash => Note ?? "—";

    public DateTimeOffset? Raised { get; }
    public DateTimeOffset? ResolvedAt { get; }
    public string? ResolvedBy { get; }
    public TimeSpan? OpenFor { get; }

    public string? Coordinates { get; }
    public string? MapUrl { get; }
    public bool HasLocation => MapUrl is not null;
    public string LocationText => Coordinates ?? Loc.T("panic.location.none");

    // ── filtering ──────────────────────────────────────────────────────────────
    public bool IsOpen => !IsResolved;

    // ── status ─────────────────────────────────────────────────────────────────
    public string StatusText => IsResolved ? Loc.T("panic.status.resolved") : Loc.T("panic.status.open");

    /// The raised date, for the column.
    public string RaisedDate => Raised is { } r ? Formats.Date(r) : "—";

    /// The raised time, for the column.
    public string RaisedTime => Raised is { } r ? Formats.Time(r) : "";

    /// The raised moment as one sentence, for the inspector.
    public string RaisedLong => Raised is { } r ? Loc.T("panic.detail.raised_at", Formats.LongDate(r), Formats.Time(r)) : "—";

    /// <summary>
    /// Most specific wording first: resolver and time, then resolver only, then time only, then a
    /// bare cleared text.
    /// </summary>
    public string ResolvedText => !IsResolved
        ? Loc.T("panic.detail.still_open")
        : ResolvedBy is { } who && ResolvedAt is { } at
            ? Loc.T("panic.detail.cleared_by_at", who, Formats.DateAndTime(at))
            : ResolvedBy is { } who2
                ? Loc.T("panic.detail.cleared_by", who2)
                : ResolvedAt is { } at2
                    ? Loc.T("panic.detail.cleared_at", Formats.DateAndTime(at2))
                    : Loc.T("panic.detail.cleared");

    /// <summary>
    /// An open row with no span shows the open status text. A resolved row missing either timestamp
    /// shows a dash.
    /// </summary>
    public string DurationText => OpenFor is { } t ? PanicFormat.Span(t) : IsResolved ? "—" : Loc.T("panic.status.open");

    /// <summary>
    /// Open rows always show a dash, even if a resolver name is present.
    /// </summary>
    public string ResolvedByOrDash => IsResolved ? ResolvedBy ?? "—" : "—";

    /// <summary>
    /// Compares in the current culture, ignoring case, across name, note and resolver only. An
    /// empty query matches every row, since Contains("") is true.
    /// </summary>
    public bool Matches(string q) =>
        Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
        (Note?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false) ||
        (ResolvedBy?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false);

    /// <summary>
    /// Listed properties are re-announced whenever IsResolved changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOpen), nameof(StatusText), nameof(ResolvedText), nameof(DurationText))]
    private bool _isResolved;
}

/// One filter for the panic history list. `SelectCommand` hands the chip to the
/// callback given by its owner.
public sealed partial class PanicFilterChip : ObservableObject
{
    private readonly Action<PanicFilterChip> _select;

    public PanicFilterChip(string key, string label, Action<PanicFilterChip> select)
    {
        Key = key;
        Label = label;
        _select = select;
    }

    public string Key { get; }
    public string Label { get; }

    [ObservableProperty] private int _count;
    [ObservableProperty] private bool _isActive;

    /// <summary>
    /// Does not set IsActive itself; the owner's callback decides which chip becomes active.
    /// </summary>
    [RelayCommand]
    private void Select() => _select(this);
}
