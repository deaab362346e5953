using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Photos;

/// <summary>One cell in the photo grid. Owns its own background load of the
/// thumbnail and the failure/state flags the view binds against.</summary>
public sealed partial class PhotoTileViewModel : ViewModelBase, ILazyLoad
{
  private readonly Action<PhotoTileViewModel> _open;
  private CancellationTokenSource? _cts;

  public PhotoTileViewModel(PhotoRef photo, string? caption, DateTimeOffset? createdAt,
      bool isMain, Action<PhotoTileViewModel> open)
  {
    Photo = photo;
    Caption = string.IsNullOrWhiteSpace(caption) ? null : caption.Trim();
    CreatedAt = createdAt;
    IsMain = isMain;
    _open = open;
    // A NoSource tile never loads, because EnsureLoaded requires NotStarted.
    if (!photo.HasSource)
    {
      State = ThumbState.NoSource;
      return;
    }
    // Already decoded earlier: reuse it so a revisit needs no load.
    var cached = PhotoLoader.PeekThumb(photo);
    if (cached is not null)
    {
      Thumb = cached;
      State = ThumbState.Loaded;
    }
  }

  public PhotoRef Photo { get; }
  public string? Caption { get; }
  public DateTimeOffset? CreatedAt { get; }
  public bool IsMain { get; }

  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(HasThumb))]
  private Bitmap? _thumb;

  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(IsThumbLoading), nameof(IsThumbFailed), nameof(IsNoSource))]
  private ThumbState _state;

  public bool HasThumb => Thumb is not null;
  /// <summary>
  /// NotStarted counts as loading, so a tile shows as pending before its first request.
  /// </summary>
  public bool IsThumbLoading => State is ThumbState.NotStarted or ThumbState.Loading;
  public bool IsThumbFailed => State == ThumbState.Failed;
  public bool IsNoSource => State == ThumbState.NoSource;

  /// <summary>What goes under the thumbnail: the caption if there is one;
  /// otherwise “Main” for the main photo or a generic photo label.</summary>
  public string Title => Caption ?? Loc.T(IsMain ? "child-sec-photos.main" : "child-sec-photos.tile.photo");

  /// <summary>The date line under the title: the short date for a personal
  /// photo, or "" without one; the main photo reads as “Main”.</summary>
  public string DateText => IsMain ? Loc.T("child-sec-photos.main")
      : CreatedAt is { } d ? Formats.Date(d) : "";

  /// <summary>The long date and time ("June 9, 2024, 14:30") for the
  /// lightbox footer, or "" for a photo with no stored time.</summary>
  public string LongDateText => CreatedAt is { } d ? $"{Formats.LongDate(d)}, {Formats.Time(d)}" : "";

  /// <summary>
  /// A caption "Beach" with a date gives "Beach · &lt;short date&gt;". With neither, the generic
  /// photo label is used.
  /// </summary>
  public string Tooltip =>
      IsMain ? Loc.T("child-sec-photos.tile.main_tip")
          : string.Join(" · ", new[] { Caption, CreatedAt is { } d ? Formats.Date(d) : null }
              .Where(static s => !string.IsNullOrEmpty(s)))
      is { Length: > 0 } t ? t : Loc.T("child-sec-photos.tile.photo");

  [RelayCommand]
  private void Open() => _open(this);

  public void EnsureLoaded()
  {
    // Only the first request starts a load. Loading, Loaded, Failed and NoSource tiles are left as
    // they are.
    if (State is not ThumbState.NotStarted) return;
    State = ThumbState.Loading;
    _cts = new CancellationTokenSource();
    // LoadAsync catches its own exceptions, so the task is not awaited.
    _ = LoadAsync(_cts.Token);
  }

  /// <summary>The "Retry" overlay on a tile whose thumbnail failed: starts
  /// the load again. A tile in any other state is left alone.</summary>
  public void RetryIfFailed()
  {
    if (State != ThumbState.Failed) return;
    // EnsureLoaded only starts from NotStarted, so Failed must be reset first.
    State = ThumbState.NotStarted;
    EnsureLoaded();
  }

  /// <summary>Abandons a running thumbnail load; a tile that was still
  /// Loading goes back to NotStarted so the next request reads it fresh.
  /// Completed loads keep their thumbnail.</summary>
  public void CancelLoad()
  {
    _cts?.Cancel();
    _cts = null;
    if (State == ThumbState.Loading) State = ThumbState.NotStarted;
  }

  private async Task LoadAsync(CancellationToken ct)
  {
    Avalonia.Media.Imaging.Bitmap? bmp = null;
    try { bmp = await PhotoLoader.ThumbAsync(Photo, ct); }
    catch (OperationCanceledException) { return; }
    catch (Exception ex) { Log.Warn($"child-sec-photos: thumbnail failed ({ex.GetType().Name})"); }
    // ThumbAsync may return normally after cancellation; without this check, a load abandoned by
    // CancelLoad would still overwrite the tile's state.
    if (ct.IsCancellationRequested) return;
    var ui = Avalonia.Threading.Dispatcher.UIThread;
    // Thumb and State raise change notifications that the view binds to, so they are set on the UI
    // thread. If the load already ended there, they are set inline.
    if (ui.CheckAccess()) Apply();
    else ui.Post(Apply);

    void Apply()
    {
      // Re-checked because a posted Apply runs later, and CancelLoad may run in between.
      if (ct.IsCancellationRequested) return;
      Thumb = bmp;
      State = bmp is null ? ThumbState.Failed : ThumbState.Loaded;
    }
  }
}
