/*
 * Loads a child's gallery rows into a grid of photo tiles, with the main photo first, and shows a
 * collapsed or expanded slice of that grid to the view. LoadAsync stores the child and main URL,
 * then ReloadAsync fetches rows and passes them to SetPhotos, which rebuilds _all. SyncVisible
 * then mirrors a prefix of _all into VisibleTiles, and RaiseListState refreshes the derived flags.
 * A new main photo goes through Add, SetMainPhotoAsync and ReplaceMain, which swaps the first tile
 * in place. Several views share one instance and are counted, so tile loads and the viewer are
 * released only after the last view detaches.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;
using Material.Icons;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Photos;

[ChildRecordSection("photos", Order = 60)]
public sealed partial class PhotosSectionViewModel : ViewModelBase, IChildRecordSection
{
    public string TitleKey => "child-sec-photos.title";
    /// <summary>
    /// The section is shown only when ConsentPhotos is exactly true; both null and false hide it.
    /// </summary>
    public bool ShouldShow(HubChild child) => child.ConsentPhotos == true;

    /// <summary>
    /// CollapsedCount multiplies this by Columns to get the number of tiles shown while collapsed.
    /// </summary>
    public const int CollapsedRows = 2;

    /// <summary>
    /// Holds the full tile list in display order, with the main tile first when there is one;
    /// VisibleTiles is always rebuilt as a prefix of it.
    /// </summary>
    private readonly List<PhotoTileViewModel> _all = new();

    public ObservableCollection<PhotoTileViewModel> VisibleTiles { get; } = new();
    public IReadOnlyList<PhotoTileViewModel> AllTiles => _all;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowToolbar), nameof(ShowSkeleton), nameof(IsEmpty), nameof(HasTiles))]
    private bool _isLoading;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError), nameof(IsEmpty))]
    private string? _errorMessage;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ExpandText), nameof(ExpandIcon))]
    private bool _isExpanded;

    [ObservableProperty] private int _columns = 6;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddCommand)), NotifyPropertyChangedFor(nameof(AddText))]
    private bool _isUploading;

    [ObservableProperty] private PhotoViewerViewModel? _viewer;

    internal object? OverlayOwner { get; set; }

    private HubChild? _child;
    private string? _mainUrl;
    private int _galleryCount;          // rows (including the main photo's)
    private int _attachedViews;          // refcount: full + compact + detail can coexist
    /// <summary>
    /// Newest CreatedAt among the gallery rows, or null when no row has a date; Summary picks its
    /// dated or undated text from it.
    /// </summary>
    private DateTimeOffset? _newest;
    /// <summary>
    /// Set when the row count reached ChildPhotosApi.Limit, so the list may have been cut off.
    /// </summary>
    private bool _truncated;

    public bool CanAdd => Svc.Auth?.Can("canManageChildren") == true;
    public bool HasError => ErrorMessage is not null;
    public bool HasTiles => _all.Count > 0 && !IsLoading;
    public bool IsEmpty => !IsLoading && ErrorMessage is null && _all.Count == 0;
    public bool ShowToolbar => !IsLoading && _all.Count > 0;
    public bool ShowSkeleton => IsLoading;
    /// <summary>
    /// True when there are no gallery rows but a main tile exists, i.e. the grid holds only the
    /// main photo.
    /// </summary>
    public bool ShowGalleryEmptyNote => !IsLoading && ErrorMessage is null && _galleryCount == 0 && _all.Count > 0;
    public bool ShowTruncatedNote => !IsLoading && _truncated;
    public string TruncatedNote => Loc.T("child-sec-photos.truncated", ChildPhotosApi.Limit);
    public string ChildName => _child?.Name ?? "";

    /// <summary>
    /// With 3 rows and a dated row, for example, this gives the "many" text with 3 and the
    /// formatted newest date; with no dated rows it falls through to "many_nodate".
    /// </summary>
    public string Summary => _galleryCount switch
    {
        0 => Loc.T("child-sec-photos.summary.none"),
        1 when _newest is { } d => Loc.T("child-sec-photos.summary.one", Formats.Date(d)),
        1 => Loc.T("child-sec-photos.summary.one_nodate"),
        _ when _newest is { } d => Loc.T("child-sec-photos.summary.many", _galleryCount, Formats.Date(d)),
        _ => Loc.T("child-sec-photos.summary.many_nodate", _galleryCount)
    };

    public string AddText => Loc.T(IsUploading ? "child-sec-photos.add.busy" : "child-sec-photos.add");
    public string AddTooltip => Loc.T("child-sec-photos.add.tip", ChildName);

    /// <summary>
    /// Math.Max guards against zero or negative column counts; with the default 6 columns, 12 tiles
    /// fit while collapsed.
    /// </summary>
    private int CollapsedCount => Math.Max(1, Columns) * CollapsedRows;
    /// <summary>
    /// With 13 tiles and 6 columns, 13 &gt; 12 allows expanding, and ExpandText offers 1 more.
    /// </summary>
    public bool CanExpand => _all.Count > CollapsedCount && !IsLoading;
    public string ExpandText => IsExpanded
        ? Loc.T("child-sec-photos.show_fewer")
        : Loc.T("child-sec-photos.show_more", Math.Max(0, _all.Count - CollapsedCount));
    public MaterialIconKind ExpandIcon => IsExpanded ? MaterialIconKind.ChevronUp : MaterialIconKind.ChevronDown;

    public async Task LoadAsync(HubChild child)
    {
        _child = child;
        _mainUrl = child.PhotoUrl;
        // AddTooltip is built from ChildName, so both are raised as soon as the child changes,
        // before any data arrives.
        OnPropertyChanged(nameof(ChildName));
        OnPropertyChanged(nameof(AddTooltip));

        // Design mode: render sample data instead of the network.
        if (PageViewModel.DesignMode)
        {
            PhotosDesignData.Apply(this, child);
            return;
        }
        await ReloadAsync();
    }

    [RelayCommand]
    private Task Retry() => ReloadAsync();

    private async Task ReloadAsync()
    {
        // Does nothing until LoadAsync has set a child.
        if (_child is null) return;
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var rows = new List<ChildPhotoRow>();
            // An Id that does not parse as a Guid skips the request and shows the load error, but
            // SetPhotos still runs with no rows, so the main tile still appears.
            if (Guid.TryParse(_child.Id, out _))
            {
                var res = await ChildPhotosApi.ListAsync(_child.Id);
                // An Ok result with a null value counts as an empty list; offline errors show the
                // server's own message, and other failures are logged with their status and shown
                // with the generic text.
                if (res is ApiResult<List<ChildPhotoRow>>.Ok ok)
                    rows = ok.Value ?? new List<ChildPhotoRow>();
                else if (res is ApiResult<List<ChildPhotoRow>>.Error e && e.Offline)
                    ErrorMessage = e.Message;
                else
                {
                    Log.Warn($"child-sec-photos: list failed ({(res as ApiResult<List<ChildPhotoRow>>.Error)?.Status})");
                    ErrorMessage = Loc.T("child-sec-photos.error.load");
                }
            }
            else
            {
                ErrorMessage = Loc.T("child-sec-photos.error.load");
            }
            // Runs on the error paths too, so the main photo still shows next to the error note.
            SetPhotos(_mainUrl, rows);
        }
        catch (Exception ex)
        {
            Log.Error("child-sec-photos: load failed", ex);
            ErrorMessage = Loc.T("child-sec-photos.error.load");
        }
        finally
        {
            // Runs even after an exception, so the loading state never sticks and the flags
            // derived from it are raised again.
            IsLoading = false;
            RaiseListState();
        }
    }

    // Rebuild the grid: main photo first (marked), then the gallery.
    internal void SetPhotos(string? mainPhotoUrl, IReadOnlyList<ChildPhotoRow> rows,
        Func<ChildPhotoRow, PhotoRef>? refFor = null, PhotoRef? mainRef = null)
    {
        // Tiles being thrown away cancel their pending image loads first.
        foreach (var t in _all) t.CancelLoad();
        _all.Clear();

        // A caller may supply the main tile's image directly.
        mainRef ??= string.IsNullOrWhiteSpace(mainPhotoUrl) ? null : new UrlPhotoRef(mainPhotoUrl!);
        if (mainRef is not null)
            _all.Add(new PhotoTileViewModel(mainRef, null, null, isMain: true, OpenTile));

        // Rows with an empty Id get no tile, yet _galleryCount below still counts them.
        foreach (var r in rows.Where(r => !string.IsNullOrEmpty(r.Id)))
            // A caller may decide how its rows reference their photos.
            _all.Add(new PhotoTileViewModel(refFor?.Invoke(r) ?? new GalleryPhotoRef(r), r.Caption, r.CreatedAt, false, OpenTile));

        _galleryCount = rows.Count;
        // Max over nullable values returns null for an empty sequence, so _newest is null when no
        // row has a date.
        _newest = rows.Select(r => r.CreatedAt).Where(d => d.HasValue).Max();
        _truncated = rows.Count >= ChildPhotosApi.Limit;
        // Clearing first makes SyncVisible refill from the new _all instead of keeping stale
        // tiles.
        VisibleTiles.Clear();
        SyncVisible();
        RaiseListState();
    }

    private void RaiseListState()
    {
        foreach (var p in new[] { nameof(HasTiles), nameof(IsEmpty), nameof(ShowToolbar),
            nameof(ShowGalleryEmptyNote), nameof(Summary), nameof(CanExpand), nameof(ExpandText),
            nameof(ShowTruncatedNote), nameof(AllTiles) }) OnPropertyChanged(p);
    }

    private void SyncVisible()
    {
        // Collapsed with 6 columns and 20 tiles, target is 12; expanded, it is 20. If VisibleTiles
        // is not a prefix of _all, it is cleared and refilled.
        var target = IsExpanded ? _all.Count : Math.Min(_all.Count, CollapsedCount);
        // Keep tile instances when only growing (image survives expand); rebuild on shrink/reorder.
        if (VisibleTiles.Count > _all.Count || VisibleTiles.Select((t, i) => t == _all[i]).Any(x => !x))
            VisibleTiles.Clear();
        while (VisibleTiles.Count > target) VisibleTiles.RemoveAt(VisibleTiles.Count - 1);
        while (VisibleTiles.Count < target) VisibleTiles.Add(_all[VisibleTiles.Count]);
        // CanExpand depends on Columns and the tile count, both of which can change what fits.
        OnPropertyChanged(nameof(CanExpand));
    }

    /// <summary>
    /// Expanding appends tiles to the end while keeping the existing ones; collapsing trims from
    /// the end.
    /// </summary>
    partial void OnIsExpandedChanged(bool value) => SyncVisible();
    partial void OnColumnsChanged(int value)
    {
        SyncVisible();
        // The "show more" count in ExpandText depends on CollapsedCount, which changes with
        // Columns.
        OnPropertyChanged(nameof(ExpandText));
    }

    /// <summary>
    /// A replaced or cleared viewer is abandoned, so only the current one stays live.
    /// </summary>
    partial void OnViewerChanged(PhotoViewerViewModel? oldValue, PhotoViewerViewModel? newValue) => oldValue?.Abandon();

    [RelayCommand]
    private void ToggleExpand() => IsExpanded = !IsExpanded;

    // Lifecycle: full + compact + detail modes attach/detach this one shared instance.
    public void OnViewAttached() => _attachedViews++;
    public void OnViewDetached()
    {
        // Clamped so an extra detach cannot make the count negative.
        _attachedViews = Math.Max(0, _attachedViews - 1);
        // The check is deferred at background priority, so an attach that follows a detach during
        // a mode switch raises the count before the check runs.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (_attachedViews > 0) return;       // still in at least one mode
            foreach (var t in _all) t.CancelLoad();
            Viewer = null;
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    private void OpenTile(PhotoTileViewModel tile)
    {
        // A tile that is no longer in _all, for example one from before a reload, opens nothing.
        var i = _all.IndexOf(tile);
        if (i < 0) return;
        tile.RetryIfFailed();   // opening a failed tile gets one more chance
        // The viewer gets its own copy of the list; its close callback clears Viewer, which
        // abandons it through OnViewerChanged.
        Viewer = new PhotoViewerViewModel(_all.ToList(), i, ChildName, () => Viewer = null);
    }

    // Open the viewer directly at photo `index`.
    internal void OpenAt(int index)
    {
        // Out-of-range indexes are ignored; unlike OpenTile, this does not retry a failed tile.
        if (index >= 0 && index < _all.Count)
            Viewer = new PhotoViewerViewModel(_all.ToList(), index, ChildName, () => Viewer = null);
    }

    /// <summary>
    /// IsUploading notifies AddCommand, so the command stays disabled while an upload runs.
    /// </summary>
    private bool CanRunAdd() => !IsUploading;

    [RelayCommand(CanExecute = nameof(CanRunAdd))]
    private async Task Add()
    {
        // The command's CanExecute checks only IsUploading, so permission and a loaded child are
        // checked here.
        if (_child is null || !CanAdd) return;
        // The dialog wording depends on whether an existing main photo would be replaced.
        var hadMain = !string.IsNullOrWhiteSpace(_mainUrl);
        var ok = await Svc.Dialogs.ConfirmAsync(
            Loc.T(hadMain ? "child-sec-photos.add.confirm.title_replace" : "child-sec-photos.add.confirm.title_new", ChildName),
            Loc.T(hadMain ? "child-sec-photos.add.confirm.body_replace" : "child-sec-photos.add.confirm.body_new", ChildName),
            Loc.T("child-sec-photos.add.confirm.ok"), null, false);
        if (!ok) return;

        var picked = await Svc.Files.PickImageAsync();
        // A cancelled picker returns null and ends the flow with no message.
        if (picked is null) return;
        await SetMainPhotoAsync(picked.Value.Bytes);
    }

    /// <summary>Encodes a picked image (<see cref="ChildPhoto.Encode"/>) and stores it as the child's main photo.</summary>
    public async Task SetMainPhotoAsync(byte[] bytes)
    {
        // Public entry point, so it repeats the child and permission checks on its own.
        if (_child is null || !CanAdd) return;
        IsUploading = true;
        try
        {
            // Encode for upload on a background thread.
            var encoded = await Task.Run(() => ChildPhoto.Encode(bytes));
            // Encode returns null for bytes it cannot read; the finally block still resets
            // IsUploading after this early return.
            if (encoded is null)
            {
                Svc.Toast.Show(Loc.T("child-sec-photos.add.unreadable"), ToastKind.Error);
                return;
            }
            var res = await ChildPhotosApi.SetMainPhotoAsync(_child.Id, encoded.Base64, encoded.Mime);
            // Success needs an Ok result with a non-blank URL; anything else shows the error text,
            // or the generic failure text when there is none.
            if (res is ApiResult<ChildMainPhotoResponse>.Ok done && !string.IsNullOrWhiteSpace(done.Value?.PhotoUrl))
            {
                _mainUrl = done.Value.PhotoUrl;
                ReplaceMain(_mainUrl);
                Svc.Toast.Show(Loc.T("child-sec-photos.add.done"), ToastKind.Success);
            }
            else
                Svc.Toast.Show(res.ErrorMessage ?? Loc.T("child-sec-photos.add.failed"), ToastKind.Error);
        }
        catch (Exception ex)
        {
            Log.Error("child-sec-photos: main photo upload failed", ex);
            Svc.Toast.Show(Loc.T("child-sec-photos.add.failed"), ToastKind.Error);
        }
        finally { IsUploading = false; }
    }

    // Push (or replace) the server-authoritative main photo tile, in place.
    private void ReplaceMain(string url)
    {
        var tile = new PhotoTileViewModel(new UrlPhotoRef(url), null, null, isMain: true, OpenTile);
        // Replaces the first tile if it is the main one, otherwise inserts at the front; gallery
        // tiles and _galleryCount are left unchanged.
        if (_all.Count > 0 && _all[0].IsMain) { _all[0].CancelLoad(); _all[0] = tile; }
        else _all.Insert(0, tile);
        // Index 0 changed, so the visible list is rebuilt rather than extended.
        VisibleTiles.Clear();
        SyncVisible();
        RaiseListState();
    }

    // Design-mode: apply a forced state to the card (error note, expanded).
    internal void ApplyDesignState(string? error, bool expanded)
    {
        // Sets both values directly, so the design preview can show the error note and the
        // expanded grid without loading anything.
        ErrorMessage = error;
        IsExpanded = expanded;
        RaiseListState();
    }
}
