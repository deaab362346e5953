using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Features.Children.Record;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Children.AboutMe;

/// <summary>
/// About Me in the Child Record - the one-glance care card for a child: care and personal
/// items, the emergency contact, and a PDF export of the sheet.
///
/// It shows the locally stored sheet first, then refreshes it from the server and stores
/// the fresh copy.
/// </summary>
[ChildRecordSection("about-me-card", Order = 10, SideColumn = true)]
public sealed partial class AboutMeCardViewModel : ViewModelBase, IChildRecordSection
{
    public string TitleKey => "about-me.card.title";

    /// <summary>
    /// Every property named here is derived from the sheet. A new derived property must be added to
    /// this list, or the card will not refresh it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Items), nameof(HasItems), nameof(HasEmergency),
        nameof(EmergencyLine), nameof(IsBare), nameof(EmptyText))]
    private AboutMeSheet? _sheet;

    /// <summary>
    /// This re-queries SavePdfCommand, so the export button is disabled while an export runs.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SavePdfCommand))]
    private bool _isSaving;

    /// <summary>The care items followed by the personal items, in one list. The emergency
    /// contact is its own line, never in here.</summary>
    public IReadOnlyList<AboutMeItem> Items
        => _sheet is { } s ? [.. s.CareItems, .. s.PersonItems] : [];

    /// <summary>
    /// The full list is built again on every read.
    /// </summary>
    public bool HasItems => Items.Count > 0;

    public bool HasEmergency => Sheet?.HasEmergencyContact == true;

    /// <summary>"phone · name" - phone first.</summary>
    public string EmergencyLine
        => string.Join(" · ", new[] { Sheet?.EmergencyPhone, Sheet?.EmergencyName }
            .Where(x => x is not null));

    /// <summary>Nothing on the sheet at all, so the card shows a prompt instead of sitting
    /// empty.</summary>
    public bool IsBare => _sheet is { CareItems.Count: 0, PersonItems.Count: 0 };

    /// <summary>The prompt shown on a bare card, with the child's possessive first name.</summary>
    public string EmptyText
        => _sheet is null ? "" : Loc.T("about-me.card.empty", AboutMeFormat.Possessive(_sheet.FirstName));

    /// <summary>Show the stored sheet, then refresh it from the server quietly.</summary>
    public async Task LoadAsync(HubChild child)
    {
        var hostRow = AboutMeChildRow.FromHubChild(child);

        // Without photo consent the stored sheet loses its photo.
        var have = AboutMeStore.Get(child.Id);
        // A consent of null counts as no consent, the same as false.
        if (have?.PhotoUrl is not null && child.ConsentPhotos != true)
        {
            have = have.WithoutPhoto();
            // The copy without the photo replaces the stored one. Design mode never writes to the
            // store.
            if (!PageViewModel.DesignMode) AboutMeStore.Put(have);
        }
        // The child's own care details, or no stored sheet yet, give the projection of the
        // child; otherwise the stored sheet is shown.
        Sheet = child.HasCareDetails || have is null
            ? AboutMeSheet.From(hostRow, have?.PlaceName, System.DateTimeOffset.UtcNow)
            : have;

        // Design mode stops here, before any server call.
        if (PageViewModel.DesignMode) return;

        try
        {
            var fetched = await AboutMeApi.Child(child.Id);
            if (fetched is ApiResult<AboutMeChildRow>.Ok ok)
            {
                var name = await AboutMeApi.PlaceName(ok.Value.LocationId);
                var next = AboutMeSheet.From(ok.Value, name, System.DateTimeOffset.UtcNow);
                // The fresh sheet is stored before it is shown. The return skips the 404 handling
                // below.
                AboutMeStore.Put(next);
                Sheet = next;
                return;
            }

            // A 404 from the server (not while offline) means the sheet is gone: forget it.
            if (fetched is ApiResult<AboutMeChildRow>.Error e && e.Status == 404 && !e.Offline)
            {
                AboutMeStore.Forget(child.Id);
                // The sheet is rebuilt from the host child with no place name, since the stored
                // sheet is gone.
                Sheet = AboutMeSheet.From(hostRow, null, System.DateTimeOffset.UtcNow);
            }
        }
        catch (System.Exception ex)
        {
            // Only the exception type is logged. A failed refresh leaves the shown sheet in place,
            // as any error other than an online 404 does.
            Log.Warn("about-me card: refresh failed: " + ex.GetType().Name);
        }
    }

    [RelayCommand]
    private void Open()
    {
        // This does nothing while no sheet is loaded.
        if (_sheet is { } s) Nav.Open("about-me", s.ChildId);
    }

    /// <summary>Opens the page of sheets saved on this device.</summary>
    [RelayCommand]
    private void OpenSaved() => Nav.Open("about-me-offline", null);

    private bool CanSavePdf() => !IsSaving;

    /// <summary>Build the PDF with <see cref="AboutMePdf.Build"/> and let the user save it.</summary>
    [RelayCommand(CanExecute = nameof(CanSavePdf))]
    private async Task SavePdf()
    {
        // The sheet is taken once, so a refresh finishing during the awaits cannot change which
        // sheet is exported.
        var s = Sheet;
        if (s is null) return;
        // The finally block clears this flag on success and on failure alike.
        IsSaving = true;
        try
        {
            var photo = await AboutMeStore.PhotoAsync(s, true);
            // The PDF is built on a thread-pool thread, off the UI thread.
            var bytes = await System.Threading.Tasks.Task.Run(() => AboutMePdf.Build(s, photo));
            var path = await Files.SaveAsync(AboutMeFormat.PdfFileName(s.Name), bytes,
                Loc.T("about-me.pdf.type"), "*.pdf");
            // Nothing is shown when no path comes back.
            if (path is not null)
                Toast.Show(Loc.T("about-me.pdf.saved", Path.GetFileName(path)), ToastKind.Success);
        }
        catch (System.Exception e)
        {
            Log.Error("about-me card: PDF failed", e);
            Toast.Show(Loc.T("about-me.pdf.failed"), ToastKind.Error);
        }
        finally { IsSaving = false; }
    }

    /// <summary>Replace the whole sheet.</summary>
    internal void ApplyDesign(AboutMeSheet sheet) => Sheet = sheet;
}
