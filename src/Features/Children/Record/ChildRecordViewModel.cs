/*
 * Loads one child's record and the brands and locations side by side, then turns any load failure
 * into a single state: not found, locked out or error. On success it loads the family (guardians
 * and siblings) and then fills the header, alert, attendance and guardian properties from the
 * child. After that the photo loads in the background, and the record sections are built from the
 * catalog and load themselves. A section that raises Dropped is taken out of its column. Photo
 * changes and saved edits raise ChildrenChanged, and a saved edit runs RefreshCommand again.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Children.Record;

/// <summary>
/// One child's record, opened with the child's id from the list, the dashboards and the parent's
/// pages: the header (photo, consent, group, birthday, timetable, siblings, alerts), the days
/// attended, the guardians, and the sections found by <see cref="RecordSectionCatalog"/>, split
/// into the main and the side column. Editing opens <see cref="ChildEditViewModel"/> over it.
/// </summary>
[NavFeature("child-record", TitleKey = "child-record.title", Icon = "HumanChild",
    Section = NavSection.Children, Hidden = true)]
public sealed partial class ChildRecordViewModel : PageViewModel, IDisposable
{
    /// <summary>
    /// Fixed at construction; every load fetches this id, so the page stays tied to one child.
    /// </summary>
    private readonly string _childId;
    /// <summary>
    /// Set only after a successful load and then changed in place (Name, Guardians, PhotoUrl).
    /// Title, the photo permissions and the photo and edit commands all read it and do nothing
    /// useful while it is null.
    /// </summary>
    private HubChild? _child;
    /// <summary>
    /// Kept from the last load so Apply can name the group and the editor gets the same lists.
    /// </summary>
    private IReadOnlyList<HubBrand> _brands = [];
    private IReadOnlyList<HubLocation> _locations = [];

    public ChildRecordViewModel(string childId) => _childId = childId;

    protected override string TitleKey => "child-record.title";
    /// <summary>
    /// Until the child has loaded, the localized base title is shown.
    /// </summary>
    public override string Title => _child is { } c ? NameOf(c) : base.Title;

    /// <summary>The child on show; null until it has loaded.</summary>
    public HubChild? Child => _child;

    // ---- state ----
    [ObservableProperty] private string? _error;
    /// <summary>
    /// Set when the child load reports Forbidden; IsNotFound is set on NotFound, with the server's
    /// message or a localized fallback.
    /// </summary>
    [ObservableProperty] private bool _isLockedOut;
    [ObservableProperty] private bool _isNotFound;
    [ObservableProperty] private string? _notFoundMessage;
    /// <summary>
    /// True only once a load has finished Apply. It also drives CanEdit, HasNoSections and the Edit
    /// command's CanExecute.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEdit), nameof(HasNoSections))]
    [NotifyCanExecuteChangedFor(nameof(EditCommand))]
    private bool _hasRecord;

    // ---- photo ----
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPhoto))] private Bitmap? _photo;
    /// <summary>
    /// While busy, CanEditPhoto is false, and so is CanRemovePhoto, which blocks a second change or
    /// removal during a request.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEditPhoto), nameof(CanRemovePhoto))]
    private bool _isPhotoBusy;
    [ObservableProperty] private string _initials = "";
    public bool HasPhoto => Photo is not null;

    /// <summary>Managers set the photo, unless the family refused photo consent.</summary>
    public bool CanEditPhoto => !IsPhotoBusy && _child is { ConsentPhotos: not false } && Auth.Can("canManageChildren");
    /// <summary>
    /// Removal also needs a stored photo URL; an empty or null URL leaves nothing to remove.
    /// </summary>
    public bool CanRemovePhoto => CanEditPhoto && !string.IsNullOrEmpty(_child?.PhotoUrl);
    /// <summary>
    /// The edit hint appears only when the photo can be edited; otherwise the tip is the child's
    /// name.
    /// </summary>
    public string PhotoTip => CanEditPhoto ? Loc.T("child-record.photo.tip") : Title;

    // ---- header tags ----
    [ObservableProperty] private bool _consentOk;
    [ObservableProperty] private string _consentLabel = "";
    [ObservableProperty] private string _groupName = "";
    [ObservableProperty] private bool _hasGroup;
    [ObservableProperty] private IBrush? _groupBrush;
    [ObservableProperty] private bool _hasGroupColor;
    [ObservableProperty] private string _ageLabel = "";
    [ObservableProperty] private string _scheduleLabel = "";
    [ObservableProperty] private bool _hasSchedule;
    [ObservableProperty] private bool _isSibling;
    [ObservableProperty] private string _siblingText = "";

    /// <summary>
    /// CanEdit is false while no record is loaded, whatever the user's rights.
    /// </summary>
    public bool CanEdit => HasRecord && Auth.Can("canManageChildren");

    // ---- alerts ----
    [ObservableProperty] private string _allergyText = "";
    [ObservableProperty] private bool _hasAllergy;
    [ObservableProperty] private string _medText = "";
    [ObservableProperty] private bool _hasMedication;
    /// <summary>
    /// These have no backing field, so the change hooks below raise them by hand whenever
    /// HasAllergy or HasMedication changes.
    /// </summary>
    public bool HasAlerts => HasAllergy || HasMedication;
    public bool HasNoAlerts => !HasAlerts;

    // ---- facts ----
    [ObservableProperty] private IReadOnlyList<DaySlots> _attendsDays = [];
    [ObservableProperty] private string _attendsNote = "";
    [ObservableProperty] private bool _canSeeGuardians;
    [ObservableProperty] private IReadOnlyList<GuardianRow> _guardians = [];
    public bool HasGuardians => Guardians.Count > 0;
    public bool HasNoGuardians => !HasGuardians;

    // ---- sections ----
    public ObservableCollection<RecordSectionSlot> MainSections { get; } = new();
    public ObservableCollection<RecordSectionSlot> SideSections { get; } = new();
    public bool HasMainSections => MainSections.Count > 0;
    public bool HasSideSections => SideSections.Count > 0;
    public bool HasSections => HasMainSections || HasSideSections;
    public bool HasNoSections => HasRecord && !HasSections;

    // ---- editor ----
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEditing))] private ChildEditViewModel? _editor;
    public bool IsEditing => Editor is not null;

    partial void OnHasAllergyChanged(bool value) => RaiseAlerts();
    partial void OnHasMedicationChanged(bool value) => RaiseAlerts();
    partial void OnGuardiansChanged(IReadOnlyList<GuardianRow> value)
    {
        OnPropertyChanged(nameof(HasGuardians));
        OnPropertyChanged(nameof(HasNoGuardians));
    }

    private void RaiseAlerts()
    {
        OnPropertyChanged(nameof(HasAlerts));
        OnPropertyChanged(nameof(HasNoAlerts));
    }

    // ---- load ----
    protected override async Task LoadAsync()
    {
        // The flags are reset first so a retry after a failure does not keep the old failure on
        // screen, and the record hides while it reloads.
        Error = null; IsLockedOut = false; IsNotFound = false; HasRecord = false;
        // Both requests start before either is awaited, so they run at the same time. Brands and
        // locations are stored even when the child itself fails.
        var childTask = ChildRecordApi.LoadChildAsync(_childId);
        var placesTask = ChildRecordApi.LoadPlacesAsync();
        await Task.WhenAll(childTask, placesTask);
        (var brands, var locations) = placesTask.Result;
        _brands = brands; _locations = locations;

        var load = childTask.Result;
        // A failure value not listed here falls through, and the child is then taken as present.
        switch (load.Failure)
        {
            case ChildRecordApi.LoadFailure.NotFound:
                NotFoundMessage = load.Message ?? Loc.T("child-record.not_found.body");
                IsNotFound = true;
                return;
            case ChildRecordApi.LoadFailure.Forbidden:
                IsLockedOut = true;
                return;
            case ChildRecordApi.LoadFailure.Other:
                Error = load.Message ?? Loc.T("common.load_failed");
                return;
        }

        var child = load.Child!;
        // Sections and the editor name the child; a row read straight from the table has no name.
        child.Name ??= NameOf(child);
        _child = child;
        // Runs before Apply because Apply builds guardian rows from child.Guardians, which
        // LoadFamilyAsync may fill in.
        await LoadFamilyAsync(child);
        Apply(child);
        HasRecord = true;
        // Child has no observable field behind it, so its change is raised here. The title is
        // refreshed after _child is set, so it switches to the child's name.
        OnPropertyChanged(nameof(Child));
        RefreshTitle();
        // Not awaited: the sections are built without waiting for the photo.
        _ = LoadPhotoAsync();
        BuildSections(child);
    }

    [RelayCommand]
    private Task Retry() => RefreshCommand.ExecuteAsync(null);

    [RelayCommand]
    private void Back() => Nav?.Back();

    /// <summary>
    /// The display name wins, then the name, then a name composed from the parts, with the mode
    /// defaulting to "full". For example, a DisplayName of "  Ana " gives "Ana".
    /// </summary>
    private static string NameOf(HubChild c) =>
        !string.IsNullOrWhiteSpace(c.DisplayName) ? c.DisplayName.Trim()
        : !string.IsNullOrWhiteSpace(c.Name) ? c.Name.Trim()
        : ChildNames.Compose(c.NameMode ?? "full", c.FirstName ?? "", c.MiddleName ?? "", c.LastName ?? "",
            c.DoubleName ?? "", c.FirstInitials ?? "", c.MiddleInitials ?? "", c.LastInitials ?? "");

    private void Apply(HubChild child)
    {
        Initials = NameInitials.Of(NameOf(child));
        ConsentOk = child.ConsentPhotos == true;
        ConsentLabel = Loc.T(child.ConsentPhotos switch
        {
            true => "child-record.consent.yes",
            false => "child-record.consent.no",
            _ => "child-record.consent.unknown",
        });

        // Brand and location are matched by id, and either may be missing. A brand "Oak" with a
        // location that has no DisplayName but the Name "North" gives "Oak · North". With neither,
        // the text is empty and HasGroup is false.
        var brand = _brands.FirstOrDefault(b => b.Id == child.BrandId);
        var location = _locations.FirstOrDefault(l => l.Id == child.LocationId);
        GroupName = string.Join(" · ", new[] { brand?.Name, location?.DisplayName ?? location?.Name }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        HasGroup = GroupName.Length > 0;
        // A missing or unparseable background colour leaves no brush, and HasGroupColor is false.
        HasGroupColor = Color.TryParse(brand?.BackgroundColour ?? "", out var colour);
        GroupBrush = HasGroupColor ? new SolidColorBrush(colour) : null;

        // Only day and month are known, and the year 2000 is used just to check and format the
        // date. Since 2000 is a leap year, 29 February passes. Day 31 of month 4 fails because
        // April has 30 days, so the unknown label is shown.
        AgeLabel = child is { BirthDay: int d and >= 1 and <= 31, BirthMonth: int m and >= 1 and <= 12 }
                   && d <= DateTime.DaysInMonth(2000, m)
            ? Loc.T("child-record.birthday", new DateTime(2000, m, d).ToString("d MMMM", Formats.Culture))
            : Loc.T("child-record.birthday.unknown");

        var week = WeekSchedule.From(child.Schedule);
        HasSchedule = !week.IsEmpty;
        ScheduleLabel = week.Summary();
        // One row per weekday index 0–4 into WeekSchedule.Days, each carrying that day's Am and Pm
        // flags.
        AttendsDays = Enumerable.Range(0, 5)
            .Select(i => new DaySlots(Loc.T("child-record.day." + WeekSchedule.Days[i]), week.Am(i), week.Pm(i)))
            .ToList();
        // The singular key is used when Sessions is exactly 1; a timetable with nothing in it gets
        // the no-schedule text.
        AttendsNote = HasSchedule
            ? Loc.T(week.Sessions == 1 ? "child-record.attends.one" : "child-record.attends.many", week.Sessions)
            : Loc.T("child-record.schedule.none");

        AllergyText = child.Allergies?.Trim() ?? "";
        HasAllergy = AllergyText.Length > 0;
        MedText = child.Medication?.Trim() ?? "";
        HasMedication = MedText.Length > 0;

        // A null guardian list makes this false. An empty list keeps it true but shows no rows.
        CanSeeGuardians = child.Guardians is not null;
        // Blank names get the localized "unnamed" text. The flag marks a relation of "external" in
        // any letter case.
        Guardians = (child.Guardians ?? [])
            .Select(g => new GuardianRow(string.IsNullOrWhiteSpace(g.Name) ? Loc.T("child-record.guardian.unnamed") : g.Name.Trim(),
                string.Equals(g.Relation, "external", StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // These depend on _child and its consent, which raise no notifications of their own.
        foreach (var p in new[] { nameof(CanEditPhoto), nameof(CanRemovePhoto), nameof(PhotoTip) }) OnPropertyChanged(p);
    }

    /// <summary>Guardians (when the record came without them) and siblings: children who share a
    /// guardian, from the managers' list; for a parent, their other children.</summary>
    private async Task LoadFamilyAsync(HubChild child)
    {
        // Stays null if neither branch applies or the request fails, and no sibling text is then
        // shown.
        List<HubChild>? siblings = null;
        if (Auth.Can("canManageChildren"))
        {
            // Managers fetch the whole children list. Guardians are copied from it only when the
            // record arrived without them.
            if (await People.CallAsync<ChildrenListResponse>("children.list") is ApiResult<ChildrenListResponse>.Ok ok)
            {
                var all = ok.Value.Children ?? [];
                child.Guardians ??= all.FirstOrDefault(c => c.Id == child.Id)?.Guardians;
                // Brothers and sisters share a parent; a professional linked to several children doesn't make them so.
                static IEnumerable<string> Parents(HubChild c) => (c.Guardians ?? [])
                    .Where(g => !string.Equals(g.Relation, "external", StringComparison.OrdinalIgnoreCase)).Select(g => g.UserId);
                // For example, if the child has guardian A as a parent and P as external, mine is
                // {A}. Another child linked only to P is not a sibling; one linked to A is.
                var mine = Parents(child).ToHashSet();
                siblings = all.Where(c => c.Id != child.Id && Parents(c).Any(mine.Contains)).ToList();
            }
        }
        else if (Auth.IsParent)
        {
            // Asks for the id and display name of every child whose id differs from this one; the
            // id is URL-escaped. On failure ValueOrDefault yields null, which counts as no
            // siblings.
            siblings = (await Api.GetAsync<List<HubChild>>(
                $"children?select=id,display_name&id=neq.{Uri.EscapeDataString(child.Id)}")).ValueOrDefault;
        }
        // Empty names are dropped and the rest are sorted by the current culture. For example,
        // ["Zoe", "Ana"] becomes "Ana, Zoe" in the "many" message.
        var names = (siblings ?? []).Select(NameOf).Where(n => n.Length > 0).OrderBy(n => n, StringComparer.CurrentCulture).ToList();
        IsSibling = names.Count > 0;
        SiblingText = names.Count switch
        {
            0 => "",
            1 => Loc.T("child-record.sibling.one", names[0]),
            _ => Loc.T("child-record.sibling.many", string.Join(", ", names)),
        };
    }

    // ---- sections ----
    private void BuildSections(HubChild child)
    {
        // Clears the old slots and their handlers first, so a reload does not stack sections.
        DropSections();
        foreach (var entry in RecordSectionCatalog.Entries)
        {
            // Create returns null for an entry that does not apply to this child, and that entry
            // is skipped.
            if (RecordSectionSlot.Create(entry, child) is not { } slot) continue;
            slot.Dropped += OnSlotDropped;
            (slot.SideColumn ? SideSections : MainSections).Add(slot);
        }
        RaiseSections();
        // Iterates over a copy because a slot's load may raise Dropped and remove it from its
        // collection during the loop.
        foreach (var slot in MainSections.Concat(SideSections).ToList()) _ = slot.LoadAsync();
    }

    /// <summary>
    /// Unhooks the slot and removes it from whichever column holds it; removing from the other
    /// column does nothing.
    /// </summary>
    private void OnSlotDropped(RecordSectionSlot slot)
    {
        slot.Dropped -= OnSlotDropped;
        MainSections.Remove(slot);
        SideSections.Remove(slot);
        RaiseSections();
    }

    /// <summary>
    /// Also serves as Dispose: it unhooks every slot and disposes any disposable content before
    /// clearing both columns.
    /// </summary>
    private void DropSections()
    {
        foreach (var slot in MainSections.Concat(SideSections))
        {
            slot.Dropped -= OnSlotDropped;
            (slot.Content as IDisposable)?.Dispose();
        }
        MainSections.Clear();
        SideSections.Clear();
        RaiseSections();
    }

    private void RaiseSections()
    {
        foreach (var p in new[] { nameof(HasMainSections), nameof(HasSideSections), nameof(HasSections), nameof(HasNoSections) })
            OnPropertyChanged(p);
    }

    public void Dispose() => DropSections();

    // ---- photo ----
    private async Task LoadPhotoAsync()
    {
        // Refused consent (false) clears the photo even when a URL is stored; unknown consent
        // (null) still loads it.
        var url = _child is { ConsentPhotos: not false } c ? c.PhotoUrl : null;
        if (string.IsNullOrEmpty(url)) { Photo = null; return; }
        var bmp = await ChildPhoto.LoadAsync(url);
        // A newer photo may have been set while this one loaded.
        if (url == _child?.PhotoUrl) Photo = bmp;
    }

    [RelayCommand]
    private async Task ChangePhoto()
    {
        // The command has no CanExecute, so the permission is checked here.
        if (!CanEditPhoto) return;
        if (await Files.PickImageAsync() is { } picked) await SetPhotoBytesAsync(picked.Bytes);
    }

    /// <summary>Encodes a picked image (<see cref="ChildPhoto.Encode"/>) and stores it as the child's photo.</summary>
    public async Task SetPhotoBytesAsync(byte[] bytes)
    {
        // Being public, it checks for the child and the permission itself.
        if (_child is not { } child || !CanEditPhoto) return;
        // Encode returns null for an image it cannot read; the user gets a warning and no request
        // is sent.
        if (ChildPhoto.Encode(bytes) is not { } encoded)
        {
            Toast?.Show(Loc.T("child-record.photo.unreadable"), ToastKind.Warning);
            return;
        }
        // The finally block clears the busy flag even if the request throws.
        IsPhotoBusy = true;
        try
        {
            var r = await ChildRecordApi.SetPhotoAsync(child.Id, encoded.Base64, encoded.Mime);
            // Counts as success only when the server reports Ok and returns a non-empty URL.
            // Otherwise the result's error message, or a generic one, is shown.
            if (r is ApiResult<ChildPhotoResponse>.Ok { Value: { Ok: true, PhotoUrl: { Length: > 0 } url } })
            {
                // Set before LoadPhotoAsync, whose check compares against this URL, so the new
                // bitmap is accepted.
                child.PhotoUrl = url;
                await LoadPhotoAsync();
                Events.Raise(AppEvents.ChildrenChanged);
                Toast?.Show(Loc.T("child-record.photo.saved"), ToastKind.Success);
            }
            else Toast?.Show(r.ErrorMessage ?? Loc.T("child-record.photo.failed"), ToastKind.Error);
        }
        finally { IsPhotoBusy = false; }
    }

    [RelayCommand]
    private async Task RemovePhoto()
    {
        if (_child is not { } child || !CanRemovePhoto) return;
        // Cancelling returns before the busy flag is touched.
        if (!await Dialogs.ConfirmAsync(Loc.T("child-record.photo.remove_title"),
                Loc.T("child-record.photo.remove_body", NameOf(child)), Loc.T("child-record.photo.remove"),
                Loc.T("common.cancel"), destructive: true))
            return;
        IsPhotoBusy = true;
        try
        {
            var r = await ChildRecordApi.RemovePhotoAsync(child.Id);
            if (r is ApiResult<ChildPhotoResponse>.Ok { Value.Ok: true })
            {
                // The photo is cleared locally; no reload follows.
                child.PhotoUrl = null;
                Photo = null;
                Events.Raise(AppEvents.ChildrenChanged);
                Toast?.Show(Loc.T("child-record.photo.removed"), ToastKind.Success);
            }
            else Toast?.Show(r.ErrorMessage ?? Loc.T("child-record.photo.failed"), ToastKind.Error);
        }
        finally { IsPhotoBusy = false; }
    }

    // ---- edit ----
    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void Edit()
    {
        // The Editor check stops a second editor from opening over the first.
        if (_child is null || !CanEdit || Editor is not null) return;
        // The editor reports whether it saved; closing is started but not awaited.
        Editor = new ChildEditViewModel(_child, _brands, _locations, saved => _ = CloseEditorAsync(saved));
    }

    private async Task CloseEditorAsync(bool saved)
    {
        // The editor closes whether or not it saved; an unsaved close ends here with no toast.
        Editor = null;
        if (!saved) return;
        Toast?.Show(Loc.T("child-record.edit.saved"), ToastKind.Success);
        Events.Raise(AppEvents.ChildrenChanged);
        // After a save the whole record reloads, so the header and the sections show the saved
        // values.
        await RefreshCommand.ExecuteAsync(null);
    }
}
