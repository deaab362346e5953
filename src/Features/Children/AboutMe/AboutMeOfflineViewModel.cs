using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Platform.Desktop;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Children.AboutMe;

/// <summary>
/// The parent's saved-sheet library: one row per child for every page
/// captured offline on this device. Behind the same
/// device hold as the page itself: the library holds full sheets and
/// medication, so a fresh sign-in is needed to read it.
/// </summary>
[NavFeature("about-me-offline", TitleKey = "about-me.offline.title", Icon = "CloudOffOutline",
            Section = NavSection.Children, Hidden = true)]
public sealed partial class AboutMeOfflineViewModel : PageViewModel
{
    private List<AboutMeSavedRow> _all = new();

    public ObservableCollection<AboutMeSavedRow> Rows { get; } = new();

    [ObservableProperty]
    private AboutMeSavedRow? _selected;

    protected override string TitleKey => "about-me.offline.title";
    public override string Subtitle => Loc.T("about-me.offline.subtitle");

    /// <summary>The opened sheet in its own shield, same controls as the page.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDetail))] private AboutMeViewModel? _detail;
    public bool HasDetail => Detail != null;

    [ObservableProperty] private bool _isLocked;

    public bool HasRows => _all.Count > 0;
    /// <summary>The rows are dimmed while the shield is up.</summary>
    public bool ShowList => HasRows && !IsLocked;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveAllCommand)),
     NotifyPropertyChangedFor(nameof(ShowProgress))] private bool _isSavingAll;
    [ObservableProperty] private string? _progress;
    public bool ShowProgress => IsSavingAll && Progress != null;

    [ObservableProperty] private string _search = "";

    public string CountText => _all.Count == 1
                                 ? Loc.T("about-me.offline.count_one")
                                 : Loc.T("about-me.offline.count", _all.Count);
    /// <summary>
    /// Shown only when sheets exist but the search hides all of them.
    /// </summary>
    public string? NoMatchText =>
        HasRows && Rows.Count == 0 ? Loc.T("about-me.offline.no_match", Search.Trim()) : null;

    partial void OnSearchChanged(string value)
    {
        ApplyFilter();
        // The selection survives a search only while it is still visible. Otherwise the first
        // match opens, or nothing if none match, which clears the detail.
        if (Selected == null || !Rows.Contains(Selected))
            Selected = Rows.FirstOrDefault();
        OnPropertyChanged(nameof(NoMatchText));
    }

    partial void OnSelectedChanged(AboutMeSavedRow? value)
    {
        if (value == null)
        {
            Detail = null;
            return;
        }
        var detail = new AboutMeViewModel(value.Sheet, true);
        Detail = detail;
        _ = detail.EnsureLoadedAsync();
    }

    protected override async Task LoadAsync()
    {
        // The signed-out switch opens the page expecting this. The digits
        // reopen every saved sheet (medication included), so the same
        // one-shot grant the page request takes is needed to read anything.
        if (!await Reauth.RequireAsync("about-me", Loc.T("about-me.reauth")))
        {
            // The rows are left unfilled, and Refresh makes ShowList false.
            IsLocked = true;
            Refresh();
            return;
        }
        IsLocked = false;
        Fill(AboutMeStore.All());
        // Not awaited, so the list shows before the reachability check returns.
        if (!DesignMode && _all.Count > 0) _ = PruneUnreachableAsync();
    }

    /// <summary>
    /// Drops saved sheets for children no longer reachable.
    /// Only on a fresh load, never during bulk save.
    /// </summary>
    private async Task PruneUnreachableAsync()
    {
        try
        {
            // Any result other than Ok leaves the saved sheets as they are.
            if (await AboutMeApi.ReachableIds(CancellationToken.None) is not ApiResult<List<AboutMeIdRow>>.Ok ok)
                return;
            // The check runs after the network wait because a bulk save may have started
            // meanwhile, and its freshly written store must not be reconciled against this older
            // reachable list.
            if (IsSavingAll) return; // never reconcile mid bulk save
            if (AboutMeStore.Reconcile(ok.Value)) Fill(AboutMeStore.All());
        }
        catch (Exception ex)
        {
            // Best effort: the page is already usable.
            Log.Warn("about-me: saved-sheet check failed: " + ex.GetType().Name);
        }
    }

    private void Fill(IEnumerable<AboutMeSheet> sheets)
    {
        // Kept by child id, not by row, because Fill builds new row objects. The same child stays
        // open, or the first row is opened.
        var keep = Selected?.ChildId;
        _all = sheets.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
                     .Select(s => new AboutMeSavedRow(s)).ToList();
        ApplyFilter();
        Selected = Rows.FirstOrDefault(r => r.ChildId == keep) ?? Rows.FirstOrDefault();
        // A locked library shows the shield, not the empty state.
        IsEmpty = _all.Count == 0 && !IsLocked;
        Refresh();
        _ = LoadThumbnailsAsync(_all);
    }

    /// <summary>Raises every computed label after a row is replaced.</summary>
    private void Refresh()
    {
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(ShowList));
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(NoMatchText));
    }

    private void ApplyFilter()
    {
        var q = Search.Trim();
        Rows.Clear();
        foreach (var r in _all.Where(r => q.Length == 0
                                          || r.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                                          || (r.Room?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false)))
            Rows.Add(r);
    }

    /// <summary>Photos load after the list paints, one at a time.</summary>
    private static async Task LoadThumbnailsAsync(IEnumerable<AboutMeSavedRow> rows)
    {
        // Sequential on purpose. A later Fill starts a new run on new rows, and this run keeps
        // setting photos on the replaced ones.
        foreach (var r in rows.Where(r => r.Sheet.PhotoUrl != null).ToList())
        {
            var file = await AboutMeStore.PhotoAsync(r.Sheet, false);
            r.Photo = AboutMeStore.ToBitmap(file, 72);
        }
    }

    /// <summary>The selected child's own page, which already works offline.</summary>
    [RelayCommand] private void OpenPage()
    {
        if (Selected is { } r) Nav.Open("about-me", r.ChildId);
    }

    /// <summary>
    /// Saves every reachable child at once, then fetches their photos
    /// four at a time.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSaveAll))]
    private async Task SaveAll()
    {
        IsSavingAll = true;
        ErrorMessage = null;
        try
        {
            var list = await AboutMeApi.Reachable();
            if (list is ApiResult<List<AboutMeChildRow>>.Error le)
            {
                ErrorMessage = le.Message;
                return;
            }
            var rows = list.ValueOrDefault ?? new List<AboutMeChildRow>();
            if (rows.Count == 0)
            {
                // No reachable children wipes every saved sheet on this device.
                AboutMeStore.ReplaceAll([]);
                Fill(AboutMeStore.All());
                Toast.Show(Loc.T("about-me.offline.saved_none"), ToastKind.Info);
                return;
            }

            var places = await AboutMeApi.PlaceNames(rows.Select(x => x.LocationId), CancellationToken.None);
            // One timestamp for the whole run, so every sheet shows the same saved time.
            var capturedAt = DateTimeOffset.UtcNow;
            var sheets = rows.Select(x =>
                AboutMeSheet.From(x, x.LocationId is { } id
                                         ? places.GetValueOrDefault(id) : null, capturedAt)).ToList();

            AboutMeStore.ReplaceAll(sheets);
            // Filled before the photos so the new sheets list straight away. The second Fill below
            // picks up the downloaded photos.
            Fill(AboutMeStore.All());

            var done = 0;
            // At most four photo downloads run at once.
            using var gate = new SemaphoreSlim(4);
            // A failed photo makes WhenAll throw into the catch below. By then the sheets
            // themselves are already stored.
            await Task.WhenAll(sheets.Select(async s =>
            {
                await gate.WaitAsync();
                try
                {
                    if (s.PhotoUrl != null) await AboutMeStore.PhotoAsync(s, allowNetwork: true);
                }
                finally
                {
                    // Counted in finally so a child without a photo, or a failed download, still
                    // advances the progress. Each task posts its own count to the UI thread,
                    // because the continuation may run elsewhere.
                    gate.Release();
                    var n = Interlocked.Increment(ref done);
                    Dispatcher.UIThread.Post(() => Progress = Loc.T("about-me.offline.saving", n, sheets.Count));
                }
            }));

            Fill(AboutMeStore.All());
            Toast.Show(Loc.T("about-me.offline.saved_all", sheets.Count), ToastKind.Success);
        }
        catch (Exception ex)
        {
            Log.Error("about-me: save all failed", ex);
            ErrorMessage = Loc.T("common.load_failed");
        }
        finally
        {
            // Reset on every exit, early returns included, so the save command is enabled again.
            IsSavingAll = false;
            Progress = null;
        }
    }

    private bool CanSaveAll() => !IsSavingAll;

    // The capture shield stays up for the whole library: the rows carry the
    // child's full name, and the opened sheet beneath holds contacts too.
    private IDisposable? _captureShield;
    public override void OnActivated()
    {
        // ??= keeps a repeated activation from taking a second shield.
        if (!DesignMode) _captureShield ??= CaptureProtection.Request();
    }

    public override void OnDeactivated()
    {
        // Cleared so the next activation requests a fresh shield.
        _captureShield?.Dispose();
        _captureShield = null;
    }

    // ─── design preview ──────────────────────────────────────────────────
    public override void ApplyDesignData()
    {
        switch (AboutMeDesign.State)
        {
            case "loading": IsLoading = true; return;
            case "empty": IsEmpty = true; Refresh(); return;
            case "locked": IsLocked = true; Refresh(); return;
        }

        var sheets = AboutMeDesign.Saved();
        AboutMeStore.DesignSheets = sheets;
        // The key matches the child id selected below, so the opened design row has a photo.
        AboutMeStore.DesignPhotos["design-oliver"] = AboutMeDesign.Photo();
        Fill(sheets);
        // One opened row so the inspector reads too.
        Selected = Rows.FirstOrDefault(r => r.ChildId == "design-oliver") ?? Selected;
        if (AboutMeDesign.State == "error")
            ErrorMessage = Loc.T("home.design.offline");
    }
}

/// <summary>
/// One saved sheet as a row in the library, with a chip per sensitive section kept.
/// </summary>
public sealed partial class AboutMeSavedRow : ObservableObject
{
    public AboutMeSavedRow(AboutMeSheet sheet) => Sheet = sheet;

    public AboutMeSheet Sheet { get; }
    public string ChildId => Sheet.ChildId;
    public string Name => Sheet.Name;
    public string? Room => Sheet.PlaceName;
    public string Initials => Sheet.Initials;

    /// <summary>
    /// Room (when known) and when the backup was written, hanging under the
    /// name.
    /// </summary>
    public string Meta => Room is { } room
        ? $"{room} · {Loc.T("about-me.offline.saved_at", Saved)}"
        : Loc.T("about-me.offline.saved_at", Saved);

    /// <summary>
    /// A sheet saved today shows only the time, and an older one shows day, month and year.
    /// </summary>
    private string Saved => Formats.Today == Formats.ToLocal(Sheet.CapturedAt).Date
                                ? Formats.Time(Sheet.CapturedAt)
                                : AboutMeFormat.DayMonthYear(Sheet.CapturedAt);

    /// <summary>
    /// The chip follows whether the section is non-null, not whether it has content.
    /// </summary>
    public bool HasAllergies => Sheet.Allergies != null;
    public bool HasMedication => Sheet.Medication != null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPhoto))] private Bitmap? _photo;
    public bool HasPhoto => Photo != null;
}
