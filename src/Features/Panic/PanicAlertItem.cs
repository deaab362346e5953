/*
 * Holds the display state for one open panic alert, built from a PanicAlertRow and refreshed in
 * place by Update using the current time. Its map and resolve commands hand the item back to the
 * owning PanicOverlayViewModel. While IsResolving is set, the resolve command cannot run.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Panic;

// One open alert.
public sealed partial class PanicAlertItem : ObservableObject
{
    readonly PanicOverlayViewModel _owner;

    public PanicAlertItem(PanicAlertRow row, PanicOverlayViewModel owner, DateTimeOffset now)
    {
        _owner = owner;
        Id = row.Id;
        // Calling Update here fills every display property at construction. Id is set only here.
        Update(row, now);
    }

    public string Id { get; }

    [ObservableProperty]
    private string _name = "";

    [ObservableProperty]
    private string _initials = "";

    [ObservableProperty]
    private string _headline = "";

    [ObservableProperty]
    private string _when = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNote))]
    private string? _note;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LocationText))]
    private string? _coordinates;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLocation))]
    private string? _mapUrl;

    public DateTimeOffset? RaisedAt { get; private set; }

    public bool HasNote => Note is not null;
    public bool HasLocation => MapUrl is not null;
    public string LocationText => Coordinates ?? Loc.T("panic.location.none");

    public void Update(PanicAlertRow row, DateTimeOffset now)
    {
        Name = PanicFormat.Name(row.StaffName);
        Headline = Loc.T("panic.overlay.raised_by", Name);
        // A note that is only whitespace becomes null, which makes HasNote false.
        Note = string.IsNullOrWhiteSpace(row.Note) ? null : row.Note.Trim();
        RaisedAt = PanicFormat.Parse(row.CreatedAt);
        // If CreatedAt does not parse to a time, When stays empty.
        When = RaisedAt is { } at
            ? Loc.T("panic.overlay.when", Formats.Time(at), PanicFormat.Ago(at, now))
            : "";

        if (PanicFormat.HasLocation(row.LocationLat, row.LocationLng))
        {
            // Reading .Value on both assumes PanicFormat.HasLocation returned true only when both
            // values are present.
            Coordinates = PanicFormat.Coordinates(row.LocationLat!.Value, row.LocationLng!.Value);
            MapUrl = PanicFormat.MapUrl(row.LocationLat.Value, row.LocationLng.Value);
        }
        else
        {
            Coordinates = null;
            MapUrl = null;
        }

        // Takes the first letter of at most two space-separated words of Name, so "ana maria
        // lopez" gives "AM". This runs after Name is assigned.
        Initials = string.Concat(Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => char.ToUpperInvariant(p[0])));
    }

    [RelayCommand]
    private Task OpenMap() => _owner.OpenMapAsync(this);

    [RelayCommand(CanExecute = nameof(CanResolve))]
    private void Resolve() => _owner.AskResolve(this);

    private bool CanResolve() => !IsResolving;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ResolveCommand))]
    private bool _isResolving;
}
