using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Platform;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Children.AboutMe;

[NavFeature("about-me", TitleKey = "about-me.title",
    Icon = "AccountHeartOutline", Section = NavSection.Children, Hidden = true)]
public sealed partial class AboutMeViewModel : PageViewModel
{
    public string ChildId { get; }
    public bool Embedded { get; }                                      // in the child record, no back/rail
    public bool ShowRail => !Embedded;

    protected override string? TitleKey => "about-me.title";
    public override string? Subtitle =>
        Sheet is { } s ? Loc.T("about-me.subtitle", s.FirstName) : null;

    /// <summary>A specific saved copy (the offline screen), so no fetch of our own - just that copy.</summary>
    internal AboutMeViewModel(AboutMeSheet saved, bool embedded) : this(saved.ChildId)
    {
        Embedded = embedded;
        _savedCopyOnly = true;
        _initial = saved;
    }

    private readonly bool _savedCopyOnly;

    public AboutMeViewModel(string childId)
    {
        // A null id becomes an empty one, so ChildId is never null.
        ChildId = childId ?? "";
        // IsLoading lives in the base class, so ShowSkeleton is re-raised by hand whenever it
        // changes.
        PropertyChanged += (_, e) => { if (e.PropertyName == nameof(IsLoading)) OnPropertyChanged(nameof(ShowSkeleton)); };
    }

    // ---- state ----------------------------------------------------------------

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSheet), nameof(ShowSkeleton), nameof(Greeting),
        nameof(FullName), nameof(ShowFullName), nameof(Initials), nameof(Chips), nameof(CareItems), nameof(PersonItems),
        nameof(HasCare), nameof(HasPerson), nameof(HasEmergency), nameof(EmergencyPhone), nameof(EmergencyName),
        nameof(HasEmergencyPhone), nameof(HasEmergencyName),
        nameof(IsBare), nameof(BareTitle), nameof(CapturedText), nameof(SavedText), nameof(PhotoAlt))]
    private AboutMeSheet? _sheet;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPhoto))] private Bitmap? _photo;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPreview))] private Bitmap? _preview;
    /// <summary>
    /// Starts at 1 so the pages text reads as one page before any render.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PagesText))] private int _pageCount = 1;

    [ObservableProperty] private string? _staleNote;                   // the offline line
    [ObservableProperty] private bool _isLocked;                       // the fresh sign-in failed

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SavePdfCommand))] private bool _isSaving;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSavedPath))] private string? _lastSavedPath;

    private readonly AboutMeSheet? _initial;
    private byte[]? _photoBytes;
    private IDisposable? _live;
    private DispatcherTimer? _debounce;
    private IDisposable? _captureShield;  // so a screenshot does not get a child's number

    public bool HasSheet => Sheet is not null;
    public bool ShowSkeleton => IsLoading && Sheet is null && !IsLocked;
    public bool HasPhoto => Photo is not null;
    public bool HasPreview => Preview is not null;
    public bool HasSavedPath => LastSavedPath is not null;

    // ---- what is on the sheet -------------------------------------------------

    public string Greeting => Sheet is { } s ? Loc.T("about-me.hi", s.FirstName) : "";
    public string FullName => Sheet?.Name ?? "";
    // The "hi" greeting already holds the first name, so repeating it in the card meant it
    // appearing twice. Show their full name only when it adds something - someone with just
    // the one is already addressed by it up top.
    public bool ShowFullName => Sheet is { } f && !string.Equals(f.Name, f.FirstName, StringComparison.Ordinal);
    public string Initials => Sheet?.Initials ?? "";
    public string PhotoAlt => Sheet is { } s ? Loc.T("about-me.photo_alt", s.Name) : "";

    public IReadOnlyList<AboutMeChip> Chips
    {
        get
        {
            // Chips keep the order place, birthday, sessions, and missing values are skipped, so
            // there may be zero to three.
            if (Sheet is not { } s) return Array.Empty<AboutMeChip>();
            var chips = new List<AboutMeChip>(3);
            if (s.PlaceName is { } loc) chips.Add(new AboutMeChip(Material.Icons.MaterialIconKind.MapMarkerOutline, loc));
            if (s.BirthdayLabel is { } bd) chips.Add(new AboutMeChip(Material.Icons.MaterialIconKind.CakeVariantOutline, Loc.T("about-me.birthday", bd)));
            if (s.SessionsLabel is { } sl) chips.Add(new AboutMeChip(Material.Icons.MaterialIconKind.CalendarClockOutline, sl));
            return chips;
        }
    }

    public IReadOnlyList<AboutMeItem> CareItems => Sheet?.CareItems ?? Array.Empty<AboutMeItem>();
    public IReadOnlyList<AboutMeItem> PersonItems => Sheet?.PersonItems ?? Array.Empty<AboutMeItem>();
    public bool HasCare => CareItems.Count > 0;
    public bool HasPerson => PersonItems.Count > 0;

    public bool HasEmergency => Sheet?.HasEmergencyContact ?? false;
    /// <summary>
    /// Upper-cased with the app's formatting culture, not the thread's.
    /// </summary>
    public string EmergencyEyebrow => Loc.T("about-me.emergency.eyebrow").ToUpper(Formats.Culture);
    public string? EmergencyPhone => Sheet?.EmergencyPhone;
    public string? EmergencyName => Sheet?.EmergencyName;
    public bool HasEmergencyPhone => EmergencyPhone is not null;
    public bool HasEmergencyName => EmergencyName is not null;
    public bool IsBare => Sheet?.IsBare ?? false;
    public string BareTitle => Sheet is { } s ? Loc.T("about-me.bare.title", AboutMeFormat.Possessive(s.FirstName)) : "";

    /// <summary>
    /// Hidden when embedded, since this is already inside the record, or when no child-record page
    /// is registered.
    /// </summary>
    public bool CanOpenRecord => !Embedded && FeatureCatalog.Find("child-record") is not null;

    public string CapturedText => Sheet is { } s ? AboutMeFormat.Captured(s.CapturedAt) : "";
    /// <summary>
    /// Any count of 1 or less, including 0, reads as one page; 3 reads as the pages text with 3.
    /// </summary>
    public string PagesText => PageCount > 1 ? Loc.T("about-me.preview.pages", PageCount) : Loc.T("about-me.preview.one_page");
    public string SavedText => Sheet is { } s
        ? Loc.T("about-me.offline_saved_at", AboutMeFormat.DayMonthYear(s.CapturedAt) + " " + Formats.Time(s.CapturedAt))
        : Loc.T("about-me.offline_saved");

    // ---- load -----------------------------------------------------------------

    protected override async Task LoadAsync()
    {
        // A failed sign-in returns before any copy is shown, so nothing of the child appears
        // without it. ShowSkeleton reads IsLocked but IsLocked does not notify it, hence the
        // manual raise.
        if (!await Reauth.RequireAsync("about-me", Loc.T("about-me.reauth"))) { IsLocked = true; OnPropertyChanged(nameof(ShowSkeleton)); return; }
        IsLocked = false;

        // A given saved copy wins over the store. The Sheet check stops a refresh from putting the
        // stored copy back over a sheet already on screen.
        var cached = _initial ?? AboutMeStore.Get(ChildId);
        if (Sheet is null && cached is not null) await ShowAsync(cached, allowNetwork: false);
        if (_savedCopyOnly) return;                                    // a PDF we hold - nothing to fetch

        var child = await AboutMeApi.Child(ChildId, default);
        switch (child)
        {
            case ApiResult<AboutMeChildRow>.Ok ok:
                var place = await AboutMeApi.PlaceName(ok.Value.LocationId, default);   // falls back to the code
                var sheet = AboutMeSheet.From(ok.Value, place, DateTimeOffset.UtcNow);
                AboutMeStore.Put(sheet);
                // The stale line is cleared only by a successful fetch; a failed one leaves or
                // sets it.
                StaleNote = null;
                await ShowAsync(sheet, allowNetwork: true);
                break;

            // Case order matters: this 404 must come before the "Sheet is not null" case, or a
            // removed child would keep showing as a stale copy.
            case ApiResult<AboutMeChildRow>.Error { Status: 404, Offline: false } gone:
                // Gone for good - whoever had it may have left. Drop it rather than keep serving it.
                AboutMeStore.Forget(ChildId); ClearSheet(); ErrorMessage = gone.Message;
                break;

            // Any other failure while a copy is on screen keeps that copy and says when it was
            // captured.
            case ApiResult<AboutMeChildRow>.Error when Sheet is not null:
                StaleNote = Loc.T("about-me.stale", AboutMeFormat.DayMonthYear(Sheet.CapturedAt) + " " + Formats.Time(Sheet.CapturedAt));
                break;

            case ApiResult<AboutMeChildRow>.Error e:
                ErrorMessage = e.Offline ? Loc.T("about-me.no_copy") : e.Message;
                break;
        }
    }

    private async Task ShowAsync(AboutMeSheet sheet, bool allowNetwork)
    {
        Sheet = sheet;
        OnPropertyChanged(nameof(Subtitle));
        // Cached loads pass allowNetwork false, so showing a stored copy makes no photo request.
        _photoBytes = await AboutMeStore.PhotoAsync(sheet, allowNetwork);
        Photo = AboutMeStore.ToBitmap(_photoBytes, 256);
        // The exact render, not a mock-up of one - see AboutMePdf. Only for the full page;
        // the embedded card never builds one.
        await RenderPreviewAsync();
    }

    private void ClearSheet()
    {
        // The photo bytes go too, so a later save or preview cannot reuse the previous child's
        // photo.
        Sheet = null;
        Photo = null;
        Preview = null;
        _photoBytes = null;
        OnPropertyChanged(nameof(Subtitle));
    }

    /// <summary>Pixels per PDF point of the preview: twice the page, so it stays sharp when scaled down.</summary>
    private const float PreviewScale = 2f;

    private async Task RenderPreviewAsync()
    {
        // The embedded card never renders a preview, and there is nothing to render without a
        // sheet.
        if (Embedded || Sheet is not { } sheet) return;
        // Taken into a local before the background render, so a later ShowAsync swapping
        // _photoBytes cannot mix one child's photo into another's page.
        var photo = _photoBytes;
        try
        {
            // Off the UI thread: it is the whole card, built fresh.
            var (png, pages) = DesignMode
                ? (AboutMePdf.RenderPng(sheet, photo, PreviewScale), AboutMePdf.PageCount(sheet))
                : await Task.Run(() => (AboutMePdf.RenderPng(sheet, photo, PreviewScale), AboutMePdf.PageCount(sheet)));
            // The render awaited, and ShowAsync or ClearSheet may have run meanwhile; a cleared
            // Sheet is null and fails this check too.
            if (!ReferenceEquals(sheet, Sheet)) return;            // a newer load has replaced it
            using var stream = new MemoryStream(png);
            Preview = new Bitmap(stream);
            PageCount = pages;
        }
        catch (Exception ex)
        {
            // Leaves the printed-look card in place rather than showing a broken image.
            Log.Warn($"about-me: preview failed: {ex.GetType().Name}: {ex.Message}");
            // Cleared so the view falls back to its own card.
            Preview = null;
        }
    }

    // ---- actions --------------------------------------------------------------

    private bool CanSavePdf() => !IsSaving;

    [RelayCommand(CanExecute = nameof(CanSavePdf))]
    private async Task SavePdf()
    {
        // Returns before IsSaving is set, so there is nothing to reset.
        if (Sheet is not { } sheet) return;
        IsSaving = true;
        try
        {
            // Same reason as in RenderPreviewAsync: the build must use the photo that matched this
            // sheet.
            var photo = _photoBytes;
            var bytes = await Task.Run(() => AboutMePdf.Build(sheet, photo));
            var suggested = AboutMeFormat.PdfFileName(sheet.Name);
            var path = await Files.SaveAsync(suggested, bytes, Loc.T("about-me.pdf.type"), "*.pdf");
            // Returning here still runs the finally, so the save command becomes usable again.
            if (path is null) return;                              // cancelled
            LastSavedPath = path;
            Toast.Show(Loc.T("about-me.pdf.saved", Path.GetFileName(path)), ToastKind.Success);
        }
        catch (Exception ex)
        {
            Log.Error("about-me: PDF failed", ex);
            Toast.Show(Loc.T("about-me.pdf.failed"), ToastKind.Error);
        }
        finally { IsSaving = false; }
    }

    [RelayCommand]
    private void ShowInFolder()
    {
        if (LastSavedPath is { } path) Browser.Reveal(path);
    }

    [RelayCommand]
    private void OpenSaved() => Nav.Open("about-me-offline");

    [RelayCommand]
    private void OpenRecord() => Nav.Open("child-record", ChildId);

    [RelayCommand]
    private Task Unlock() => RefreshCommand.ExecuteAsync(null);

    internal void NumberCopied() => Toast.Show(Loc.T("about-me.emergency.copied"), ToastKind.Success);

    // ---- realtime -------------------------------------------------------------

    public override void OnActivated()
    {
        // A number on a screen is worth the same as one on paper - keep it out of
        // screenshots and recordings while this page is showing.
        if (!DesignMode && _captureShield is null) _captureShield = Core.Platform.Desktop.CaptureProtection.Request();

        // The capture block is requested before this return, so saved copies and design runs still
        // get it.
        if (DesignMode || _savedCopyOnly) return;                  // a saved copy changes nothing
        // ??= keeps a second activation from subscribing twice; both sources feed the same
        // debounce.
        _live ??= Realtime.Subscribe("children", OnChildrenChanged);
        Events.On(AppEvents.ChildrenChanged, OnChildrenChanged);
    }

    public override void OnDeactivated()
    {
        _captureShield?.Dispose();
        _captureShield = null;
        _live?.Dispose();
        _live = null;
        Events.Off(AppEvents.ChildrenChanged, OnChildrenChanged);
        // Stopped so no refresh fires after the page is left.
        _debounce?.Stop();
    }

    // Any children change coalesces into one quiet re-fetch, so a newer emergency number
    // lands without anyone pressing refresh. Debounced - a re-run should not blank the page.
    private void OnChildrenChanged()
        => Dispatcher.UIThread.Post(() =>
        {
            // The timer is made once and reused across activations. Removing before adding keeps
            // exactly one Tick handler.
            _debounce ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            _debounce.Tick -= OnDebounceTick;
            _debounce.Tick += OnDebounceTick;
            // Restarting on every change means a burst of changes gives one refresh, 1.5 s after
            // the last one.
            _debounce.Stop();
            _debounce.Start();
        });

    private void OnDebounceTick(object? sender, EventArgs e)
    {
        ((DispatcherTimer)sender!).Stop();
        // Stopped first so each burst fires once. A tick during a load is dropped and nothing
        // re-arms the timer.
        if (!IsLoading) RefreshCommand.Execute(null);
    }

    public override void ApplyDesignData()
    {
        // A captured child is still a child - refresh would try to reach the tenant from
        // pixel tests, so hold whichever copy it was set up with.
        if (_initial is not null) { _ = ShowAsync(_initial, false); return; }
        switch (AboutMeDesign.State)
        {
            case "loading": IsLoading = true; OnPropertyChanged(nameof(ShowSkeleton)); return;
            case "error": ErrorMessage = Loc.T("about-me.no_copy"); return;
            case "locked": IsLocked = true; return;
        }
        var sheet = AboutMeDesign.Sheet(AboutMeDesign.State);
        // Registered before ShowAsync so the offline photo lookup finds it.
        if (sheet.PhotoUrl is not null) AboutMeStore.DesignPhotos[sheet.ChildId] = AboutMeDesign.Photo();
        _ = ShowAsync(sheet, allowNetwork: false);
        if (AboutMeDesign.State == "stale")
            StaleNote = Loc.T("about-me.stale", AboutMeFormat.DayMonthYear(sheet.CapturedAt) + " " + Formats.Time(sheet.CapturedAt));
        if (AboutMeDesign.State == "saved") LastSavedPath = "About Me - Jamie Rivers.pdf";
    }
}
