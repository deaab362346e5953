using System.IO;
using System.Linq;
using System.Threading;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Photos;

/// <summary>
/// Pages through the child's photos: the primary profile photo plus every gallery
/// entry, each labelled, with toolbar navigation. The set is handed in at
/// construction as an ordered list and <c>index</c> marks the current position.
///
/// The full-resolution image (<see cref="Image"/>) is loaded for the current item
/// only, with the thumbnail shown until it arrives.
/// </summary>
public sealed partial class PhotoViewerViewModel : ViewModelBase
{
    private readonly IReadOnlyList<PhotoTileViewModel> _items;
    private readonly string _childName;
    private readonly Action _close;

    /// <summary>The current full-image load, cancelled when the user moves on. Each
    /// load gets its own source, so a superseded download can't keep running.</summary>
    private CancellationTokenSource? _loadCts;

    /// <remarks>Changing it clears the save banners and loads the new item through
    /// <c>OnIndexChanged</c>.</remarks>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Current), nameof(CounterText), nameof(Title), nameof(MetaText), nameof(HasMeta), nameof(CanPrev), nameof(CanNext))]
    [NotifyCanExecuteChangedFor(nameof(PrevCommand), nameof(NextCommand), nameof(FirstCommand), nameof(LastCommand), nameof(SaveCommand))]
    private int _index;

    /// <summary>The current photo's texture — low-res thumbnail first, upgraded to
    /// the full-resolution image once <see cref="IsImageLoading"/> clears. Null only
    /// while there is no thumbnail either (spinner instead).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasImage), nameof(ShowSpinner), nameof(ShowTopBar))]
    private Bitmap? _image;

    /// <summary>True while the full-resolution image of the current item is still
    /// loading. Drives the centre spinner and the top bar.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSpinner), nameof(ShowTopBar), nameof(ShowFailed))]
    private bool _isImageLoading;

    /// <summary>The full-resolution texture didn't load — show the retry instead of
    /// a dead spinner.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFailed))]
    private bool _imageFailed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SaveText))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _isSaving;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSaved), nameof(SavedText))]
    private string? _savedPath;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSaveError))]
    private string? _saveError;

    /// <summary>
    /// True only during the re-confirmation prompt in Save.
    /// </summary>
    [ObservableProperty] private bool _isSuspended;

    public PhotoViewerViewModel(IReadOnlyList<PhotoTileViewModel> items, int index, string childName, Action close)
    {
        _items = items;
        _childName = childName;
        _close = close;
        // Math.Clamp throws when min exceeds max, so the upper bound is held at 0 for an empty
        // list. For example, 5 items and index 9 gives 4, and 0 items gives 0.
        _index = Math.Clamp(index, 0, Math.Max(0, items.Count - 1));
        if (PageViewModel.DesignMode && Environment.GetEnvironmentVariable("PHOTOS_DESIGN_STATE") is "viewer-loading" or "viewer-cold")
        {
            // The design states show the thumbnail-first flow: the low-res texture
            // with the full image still loading.
            Image = Current?.Thumb;
            IsImageLoading = true;
        }
        else
        {
            ShowCurrent();
        }
    }

    /// <summary>The tile currently shown, or null when the (filtered) set is empty.</summary>
    public PhotoTileViewModel? Current => _items.Count > 0 ? _items[Index] : null;

    public int Count => _items.Count;

    public string CounterText => Loc.T("child-sec-photos.viewer.counter", Index + 1, Count);
    public string Title => Current?.Title ?? "";

    /// <summary>Subtitle under the name — the upload date, or the main-photo hint
    /// for the primary item.</summary>
    public string MetaText => Current is { IsMain: true } ? Loc.T("child-sec-photos.viewer.main_meta", _childName)
                            : Current?.LongDateText ?? "";
    public bool HasMeta => MetaText.Length > 0;

    public bool HasImage => Image is not null;

    /// <summary>True while there is *nothing* to show — centre spinner for a cold
    /// first paint. Once a thumbnail is up this goes false and <see cref="ShowTopBar"/>
    /// takes over, so the photo stays visible while the full image loads.</summary>
    public bool ShowSpinner => IsImageLoading && Image is null;

    /// <summary>True while a texture is up but the full-res copy is still in
    /// flight — a top status bar over the visible photo.</summary>
    public bool ShowTopBar => IsImageLoading && Image is not null;

    /// <summary>True when the full-resolution image gave up — the retry shows
    /// instead of spinning forever.</summary>
    public bool ShowFailed => ImageFailed && !IsImageLoading;

    /// <summary>True when the current item has no server file at all: nothing to
    /// preview or save.</summary>
    public bool NoSource => Current?.Photo is { HasSource: false };

    public bool CanPrev => Index > 0;
    public bool CanNext => Index < Count - 1;

    public string SaveText => Loc.T(IsSaving ? "child-sec-photos.viewer.saving" : "child-sec-photos.viewer.save");
    public bool HasSaved => SavedPath is not null;
    public string SavedText => SavedPath is null ? "" : Loc.T("child-sec-photos.viewer.saved", Path.GetFileName(SavedPath));
    public bool HasSaveError => SaveError is not null;

    // ---- navigation ----

    partial void OnIndexChanged(int value)
    {
        // The saved/error banners belong to the photo they describe — moving on
        // clears them so the sheet never names the wrong file.
        SavedPath = null;
        SaveError = null;
        // NoSource isn't in the Index notification list, so it is raised here.
        OnPropertyChanged(nameof(NoSource));
        ShowCurrent();
    }

    [RelayCommand(CanExecute = nameof(CanPrev))] private void Prev() => Index--;
    [RelayCommand(CanExecute = nameof(CanNext))] private void Next() => Index++;
    /// <summary>
    /// First shares CanPrev, and Last shares CanNext. Each is disabled when already at that end.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPrev))] private void First() => Index = 0;
    [RelayCommand(CanExecute = nameof(CanNext))] private void Last() => Index = Count - 1;

    [RelayCommand]
    private void Close()
    {
        Abandon(); // drop any in-flight load before leaving
        _close();
    }

    /// <summary>Cancel any in-flight image load when the viewer is leaving.</summary>
    public void Abandon() => _loadCts?.Cancel();

    /// <summary>Re-attempt the full-resolution image for the current item — the
    /// retry button.</summary>
    [RelayCommand]
    private void RetryImage() => ShowCurrent();

    /// <summary>
    /// Shows the current item. If the full-resolution image is already cached we
    /// show it with no spinner; otherwise we show the thumbnail and load the full
    /// image in the background.
    /// </summary>
    private void ShowCurrent()
    {
        _loadCts?.Cancel();
        var tile = Current;
        ImageFailed = false; // fresh load gets a fresh chance per item
        if (tile is null) { Image = null; return; }   // empty (filtered) set

        if (!tile.Photo.HasSource)
        {
            // Nothing to show, never a download attempt.
            Image = null;
            IsImageLoading = false;
            return;
        }

        // On a cache hit, neighbours are warmed at once. On a download, Prefetch waits until the
        // full image lands, so neighbours don't compete with the current item.
        if (PhotoLoader.PeekFull(tile.Photo) is { } cached)
        {
            Image = cached;
            IsImageLoading = false;
            Prefetch();
            return;
        }

        Image = tile.Thumb;
        IsImageLoading = true;
        // The local copy of the source ties this load to its own token. A later ShowCurrent
        // replaces _loadCts, but this load still sees its own cancellation.
        var cts = _loadCts = new CancellationTokenSource();
        _ = LoadFullAsync(tile, cts.Token);
    }

    private async Task LoadFullAsync(PhotoTileViewModel tile, CancellationToken ct)
    {
        Bitmap? bmp = null;
        try
        {
            bmp = await PhotoLoader.FullAsync(tile.Photo, ct);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) { Log.Warn($"child-sec-photos: full photo failed ({ex.GetType().Name})"); }

        void Apply()
        {
            // Stale if the user has paged away (and a new load owns the spinner).
            if (ct.IsCancellationRequested || !ReferenceEquals(tile, Current)) return;
            IsImageLoading = false;
            if (bmp is not null)
            {
                Image = bmp;
                Prefetch();
            }
            else
            {
                ImageFailed = true;
                // On failure, whatever is already shown stays. The thumbnail fills in only when
                // nothing is up, and it may itself be null.
                Image ??= tile.Thumb;
            }
        }
        // Apply updates bound properties, so it runs on the UI thread. It runs inline when the
        // load already resumed there, and is posted otherwise.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) Apply();
        else Avalonia.Threading.Dispatcher.UIThread.Post(Apply);
    }

    /// <summary>Warm the adjacent items' full-resolution images in the background
    /// so paging lands on a cache hit.</summary>
    private void Prefetch()
    {
        foreach (var i in new[] { Index + 1, Index - 1 })
        {
            if (i < 0 || i >= Count) continue;
            if (!_items[i].Photo.HasSource || PhotoLoader.PeekFull(_items[i].Photo) is not null) continue;
            var photo = _items[i].Photo; // capture, don't poll Current
            // The warm-up runs with no token, so neither paging nor Abandon stops it. It only
            // fills PhotoLoader's cache.
            Task.Run(async () =>
            {
                // Failures are swallowed so a faulted background task never surfaces. The
                // neighbour simply loads normally when reached.
                try { await PhotoLoader.FullAsync(photo, CancellationToken.None); } catch { /* best-effort warm */ }
            });
        }
    }

    // ---- save to disk ----

    /// <summary>Save needs an idle viewer and a current item with a server file.</summary>
    private bool CanSave() => !IsSaving && Current?.Photo?.HasSource == true;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task Save()
    {
        // The tile is captured up front because navigation stays enabled during a save. The file
        // written is the one current when Save was pressed.
        var tile = Current;
        if (tile is null) return;
        // Setting IsSaving first disables SaveCommand through CanSave, so a second click can't
        // start a parallel save.
        IsSaving = true;
        SaveError = null;
        SavedPath = null;
        try
        {
            // step-up for the original: confirm who's at the keyboard first.
            IsSuspended = true;
            bool ok;
            try
            {
                ok = await Reauth.RequireAsync("child-photo-save", Loc.T("child-sec-photos.reauth.save", _childName), true);
            }
            finally { IsSuspended = false; }
            if (!ok) return; // user cancelled — nothing fetched, nothing to clean up

            // the original, not the display texture; any failure ends in one
            // retryable error so this never stays stuck on "Saving…"
            var bytes = await PhotoLoader.OriginalAsync(tile.Photo, CancellationToken.None);
            if (bytes is null) { SaveError = Loc.T("child-sec-photos.viewer.fetch_failed"); return; }

            // The extension and file-type filter come from the bytes themselves, so the suggested
            // name matches the real format.
            var (ext, filterKey) = PhotoCodec.Sniff(bytes);
            var path = await Files.SaveAsync(SuggestedName(tile, ext), bytes, Loc.T(filterKey), "*." + ext);
            if (path is not null) SavedPath = path; // null = native sheet cancelled
        }
        catch (Exception ex)
        {
            Log.Error("child-sec-photos: save failed", ex);
            SaveError = Loc.T("child-sec-photos.viewer.save_failed");
        }
        finally { IsSaving = false; }
    }

    [RelayCommand]
    private void ShowInFolder()
    {
        if (SavedPath is { } p) Core.Platform.Browser.Reveal(p);
    }

    /// <summary>The save's suggested filename — the child, then the upload date
    /// (main: "Main"), then the position — never a raw UUID.</summary>
    private string SuggestedName(PhotoTileViewModel tile, string ext)
    {
        var name = string.IsNullOrWhiteSpace(_childName) ? Loc.T("child-sec-photos.tile.photo") : _childName;
        // The date uses a fixed invariant format, so the name doesn't change with the UI culture.
        var stamp = tile.IsMain ? Loc.T("child-sec-photos.main")
                  : tile.CreatedAt is { } c ? Formats.ToLocal(c).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                  : "";
        // Empty parts are skipped. A photo that is neither main nor dated gets just the name and
        // position, such as the name then "3" for index 2.
        var stem = string.Join(' ', new[] { name, stamp, (Index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) }.Where(s => s.Length > 0));
        // On Unix, GetInvalidFileNameChars lists only a few characters. The Windows-reserved ones
        // are added so the suggested name is valid on either platform.
        var invalid = new HashSet<char>(Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }));
        var sb = new System.Text.StringBuilder(stem.Length);
        foreach (var ch in stem) sb.Append(invalid.Contains(ch) || char.IsControl(ch) ? '_' : ch);
        // Trailing dots and spaces are removed, since Windows drops them from file names. The
        // position is always in the stem, so the name is never just the extension.
        return sb.ToString().Trim().TrimEnd('.') + "." + ext;
    }

    /// <summary>Design-time helper: shows the saved banner for the given file name
    /// in the temp folder.</summary>
    internal void ApplyDesignSaved(string fileName) => SavedPath = Path.Combine(Path.GetTempPath(), fileName);
}
