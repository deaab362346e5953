using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;

public sealed partial class ObservationDetailPageViewModel : PageViewModel
{
    private readonly HubChild _child;
    private IReadOnlyList<ObservationRow> _all;
    private ChildObservationData _data;
    private IReadOnlyDictionary<string, string> _authors;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NewerCommand), nameof(OlderCommand))]
    private int _index;

    [ObservableProperty] private bool _isViewerOpen;

    [ObservableProperty] private string _viewerPosition = "";

    [ObservableProperty] private Bitmap? _viewerImage;

    [ObservableProperty] private bool _viewerLoading;

    /// <summary>The full-size view's own caption line (the same words the thumb's tooltip uses, built once).</summary>
    [ObservableProperty] private string? _viewerCaption;

    /// <summary>Which of <see cref="Photos"/> the full-size view is showing (the next/previous arrows move it).</summary>
    private int _viewerIndex;

    public ObservationDetailPageViewModel(HubChild child,
                                          IReadOnlyList<ObservationRow> all,
                                          int index,
                                          ChildObservationData data,
                                          IReadOnlyDictionary<string, string> authors)
    {
        _child = child;
        // An empty list becomes one blank row, so Current, Index and the clamp below always have a
        // row to work with; the page then reads "1" of "1" with every field not recorded.
        _all = all.Count > 0 ? all : [new ObservationRow()];
        _data = data;
        _authors = authors;
        _index = Math.Clamp(index, 0, _all.Count - 1);
        Show();
    }

    protected override string TitleKey => "child-sec-observations.detail.title";

    // Read on demand so a reload that changes the selection lands without more glue.

    public override string Subtitle
        => Day is { } d ? Loc.T("child-sec-observations.pair", _child.Name, ObsDates.LongDate(d)) : _child.Name;

    public ObservationRow Current => _all[Index];

    public DateOnly? Day => Current.Day;

    public string? Content => Current.Content;

    public bool HasContent => !string.IsNullOrWhiteSpace(Current.Content);

    /// <summary>"Tranquilo/-a 😌 · 1" - the chosen label when it still matches the number,
    /// the number's own label when the wording drifted (or the observation has no label at all).</summary>
    public string? MoodPill => Current.Score is { } n
        ? Loc.T("child-sec-observations.detail.mood_pill",
                string.IsNullOrWhiteSpace(Current.MoodLabel) ? Moods.LabelFor(n) : Current.MoodLabel!.Trim(), n)
        : null;

    public bool HasMood => MoodPill is not null;

    // The mood keeps its colour even with the number hidden - it is a feeling, not a score.

    private ObsTone MoodTone => Moods.ToneFor(Current.Score);

    /// <summary>
    /// One flag per tone lets the view bind a separate style to each.
    /// </summary>
    public bool MoodIsTeal => MoodTone == ObsTone.Teal;
    public bool MoodIsOk => MoodTone == ObsTone.Ok;
    public bool MoodIsWarn => MoodTone == ObsTone.Warn;
    public bool MoodIsErr => MoodTone == ObsTone.Err;

    public string? ZoneLabel => Zones.Label(Current.Zone);

    public bool HasZone => ZoneLabel is not null;

    private ObsTone ZoneTone => Zones.Tone(Current.Zone);

    public bool ZoneIsTeal => ZoneTone == ObsTone.Teal;
    public bool ZoneIsOk => ZoneTone == ObsTone.Ok;
    public bool ZoneIsWarn => ZoneTone == ObsTone.Warn;
    public bool ZoneIsErr => ZoneTone == ObsTone.Err;

    /// <summary>The learning area, in the note's own words.</summary>
    public string? Area => string.IsNullOrWhiteSpace(Current.Curriculum) ? null : Current.Curriculum!.Trim();

    public bool HasArea => Area is not null;

    /// <summary>The learning objective - the goal the area's ladder is climbing toward.</summary>
    public string? Objective => string.IsNullOrWhiteSpace(Current.LearningObjective)
        ? null
        : Current.LearningObjective!.Trim();

    public bool HasObjective => Objective is not null;

    public string DateText => Day is { } d ? ObsDates.Date(d) : Loc.T("child-sec-observations.detail.not_recorded");

    public string WeekdayText => Day is { } d ? d.ToString("dddd", Formats.Culture) : "";

    public string WrittenAt => Current.CreatedAt is { } t ? Formats.DateAndTime(t) : "";

    public string Author => AuthorDirectory.NameFor(Current.StaffId, _authors);

    public string AreaText => Area ?? Loc.T("child-sec-observations.detail.not_recorded");

    public string ZoneText => ZoneLabel ?? Loc.T("child-sec-observations.detail.not_recorded");

    public string MoodText => Current.Score is { } n
        ? Loc.T("child-sec-observations.detail.mood_value", n, Moods.LabelFor(n))
        : Loc.T("child-sec-observations.detail.not_recorded");

    public string? Food => string.IsNullOrWhiteSpace(Current.Food) ? null : Current.Food!.Trim();

    public string? Drink => string.IsNullOrWhiteSpace(Current.Drink) ? null : Current.Drink!.Trim();

    public bool HasFood => Food is not null;
    public bool HasDrink => Drink is not null;
    public bool HasFoodOrDrink => HasFood || HasDrink;

    public string PositionText => Loc.T("child-sec-observations.detail.position", Index + 1, _all.Count);

    public bool HasSiblings => _all.Count > 1;

    // ---------------------------------------------------------- other observations ---

    private bool CanNewer() => Index > 0;

    private bool CanOlder() => Index < _all.Count - 1;

    [RelayCommand(CanExecute = nameof(CanNewer))]
    private void Newer()
    {
        // The guard repeats CanExecute, because the method can still be reached when the command
        // is executed directly.
        if (!CanNewer()) return;
        Index--;
        Show();
    }

    [RelayCommand(CanExecute = nameof(CanOlder))]
    private void Older()
    {
        if (!CanOlder()) return;
        Index++;
        Show();
    }

    // ------------------------------------------------------------------ photos ---

    public ObservableCollection<PhotoThumb> Photos { get; } = [];

    public bool HasPhotos => Photos.Count > 0;

    public string PhotosHeading => Photos.Count == 0
        ? Loc.T("child-sec-observations.detail.photos")
        : Loc.T("child-sec-observations.detail.photos_count", Photos.Count);

    public string PhotosEmptyText => _data.PhotosFailed
        ? Loc.T("child-sec-observations.photos.unavailable")
        : Loc.T("child-sec-observations.detail.photos_none");

    /// <summary>Rebuild the strip for the observation on screen.</summary>
    private void Show()
    {
        Photos.Clear();
        foreach (var p in _data.PhotosOn(Day))
        {
            // Outside design mode the seed is -1 and the thumb loads itself.
            var thumb = new PhotoThumb(p, DesignMode ? ObservationsDesign.SeedFor(p) : -1);
            if (!DesignMode) thumb.EnsureLoaded();
            Photos.Add(thumb);
        }

        // The strip was just rebuilt for another day, so a viewer left open would point into
        // photos that are gone.
        CloseViewer();
        // An empty property name tells bindings that every property changed. Nearly every getter
        // here reads Current, so one call refreshes the whole page after Index or _data moves.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>Re-read the child's notes and pick up where he was, when the details page is reopened.</summary>
    protected override async Task LoadAsync()
    {
        // The page is shown as soon as it is built, and loading starts in the same breath:
        // skip that first pass, or opening a note would refetch all of his notes for the list
        // it was opened from and then snap the carousel back to the head of that list.
        if (!_shownOnce) { _shownOnce = true; return; }

        // The id is kept because the refetched list may be reordered, so the same note has to be
        // found again by id.
        var keep = Current.Id;
        var data = await ObservationStore.GetAsync(_child.Id, force: true);
        if (data.Error is { } failed) { ErrorMessage = failed; return; }

        _data = data;
        _authors = await AuthorDirectory.GetAsync();

        // Newest day first, with undated notes last (MinValue) and same-day ties newest written
        // first. Index 0 is the newest, which is why Newer steps down.
        var all = data.Observations
            .OrderByDescending(o => o.Day ?? DateOnly.MinValue)
            .ThenByDescending(o => o.CreatedAt)
            .ToList();
        // With no notes left, _all and Index are left as they were.
        if (all.Count == 0) { IsEmpty = true; return; }

        var at = all.FindIndex(o => o.Id == keep);
        _all = all;
        // If the note is gone, the same position is kept, clamped to the new length.
        Index = at >= 0 ? at : Math.Min(Index, all.Count - 1);
        Show();
    }

    public override void ApplyDesignData()
    {
        // The design page is the note's own screen, opened from the list beside it.
    }

    /// <summary>Set once the first load pass, which is skipped, has gone by.</summary>
    private bool _shownOnce;

    // ---------------------------------------------------------------- full view ---

    [RelayCommand]
    private async Task OpenPhoto(PhotoThumb? thumb)
    {
        if (thumb is null) return;
        // A thumb that is not in the strip gives -1 from IndexOf, which falls back to the first
        // photo.
        _viewerIndex = Math.Max(0, Photos.IndexOf(thumb));
        IsViewerOpen = true;
        await ShowViewerAsync();
    }

    /// <summary>The design page asks for the full-size view (the list card's open).</summary>
    public void OpenPhotoById(string photoId)
    {
        // An unknown id does nothing.
        if (Photos.FirstOrDefault(p => p.Row.Id == photoId) is { } thumb) _ = OpenPhoto(thumb);
    }

    [RelayCommand]
    private void CloseViewer()
    {
        IsViewerOpen = false;
        ViewerImage = null;
    }

    /// <summary>The next arrow - the last one goes back to the first.</summary>
    [RelayCommand]
    private async Task NextPhoto()
    {
        if (!IsViewerOpen || Photos.Count < 2) return;
        // With 3 photos, index 2 gives (2 + 1) % 3 = 0.
        _viewerIndex = (_viewerIndex + 1) % Photos.Count;
        await ShowViewerAsync();
    }

    /// <summary>The previous arrow - the first one wraps to the last.</summary>
    [RelayCommand]
    private async Task PreviousPhoto()
    {
        if (!IsViewerOpen || Photos.Count < 2) return;
        // Adding Count keeps the left side non-negative, because C#'s % keeps the dividend's sign.
        // With 3 photos, index 0 gives (0 - 1 + 3) % 3 = 2.
        _viewerIndex = (_viewerIndex - 1 + Photos.Count) % Photos.Count;
        await ShowViewerAsync();
    }

    /// <summary>Fill the full-size view for <see cref="_viewerIndex"/>: the thumb's caption and
    /// counter first, then the picture - large if it downloads, else the thumb already in hand.</summary>
    private async Task ShowViewerAsync()
    {
        var thumb = Photos[_viewerIndex];
        ViewerCaption = thumb.Caption is { } c
            ? Loc.T("child-sec-observations.pair", c, thumb.TimeText)
            : Loc.T("child-sec-observations.photo.tooltip", thumb.TimeText);
        ViewerPosition = Loc.T("child-sec-observations.detail.position", _viewerIndex + 1, Photos.Count);

        // The thumb already in hand shows at once, so the view is never blank while the large copy
        // loads.
        ViewerImage = thumb.Image;
        ViewerLoading = true;
        try
        {
            // The large download can finish after the user has stepped on, closed the view or
            // moved to another note. The picture is only shown if the same thumb is still at the
            // same place, so a late result never covers a newer one.
            if (await thumb.LoadLargeAsync() is { } img
                && IsViewerOpen && Photos.ElementAtOrDefault(_viewerIndex) == thumb)
                ViewerImage = img;
        }
        finally
        {
            ViewerLoading = false;
        }
    }

    [RelayCommand]
    private async Task SavePhoto()
    {
        // Photos may have been rebuilt since the view opened, so the index is checked before use.
        if (!IsViewerOpen || _viewerIndex >= Photos.Count || DesignMode) return;
        try
        {
            var thumb = Photos[_viewerIndex];
            var bytes = thumb.Row.Url is { } u ? await PhotoImages.BytesAsync(u) : null;
            if (bytes is null) { Svc.Toast?.Show(Loc.T("child-sec-observations.photo.save_failed"), ToastKind.Error); return; }

            // Only the path before any query string is tested, without regard to case. "x.PNG?a=1"
            // saves as png, and anything else saves as jpg.
            var ext = (thumb.Row.Url!.Split('?')[0].EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                ? "png" : "jpg";
            var name = $"{Loc.T("child-sec-observations.photo.file_name",
                                _child.Name, Day is { } d ? ObsDates.Iso(d) : "", _viewerIndex + 1)}.{ext}";
            // A null result from SaveAsync shows no toast.
            if (await Svc.Files.SaveAsync(name, bytes, Loc.T("child-sec-observations.photo.file_type"), "*." + ext) is not null)
                Svc.Toast?.Show(Loc.T("child-sec-observations.photo.saved"), ToastKind.Success);
        }
        catch (Exception ex)
        {
            // Only the exception's type name goes to the log.
            Log.Warn("child-sec-observations: saving a photo failed: " + ex.GetType().Name);
            Svc.Toast?.Show(Loc.T("common.file.save_failed"), ToastKind.Error);
        }
    }
}

/// <summary>
/// Tone→brush for the chips the observations screens draw - both fronts bind the same
/// named pairs, so one note reads as one note wherever it is.
/// </summary>
public abstract class Toned
{
    /// <summary>
    /// Subclasses supply the tone, and the four flags below are derived from it.
    /// </summary>
    protected abstract ObsTone ToneValue { get; }

    public bool IsTeal => ToneValue == ObsTone.Teal;
    public bool IsOk => ToneValue == ObsTone.Ok;
    public bool IsWarn => ToneValue == ObsTone.Warn;
    public bool IsErr => ToneValue == ObsTone.Err;
}
