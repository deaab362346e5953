using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Features.Admin.Users;
using ZalvoVo.Core.Models;
using ZalvoVo.Desktop.Features.Admin;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Admin.Brands;

/// <summary>Which create/edit form the panel is presenting.</summary>
public enum BrandPanelMode
{
    Create,
    Edit,
}

/// <summary>A preset colour swatch.</summary>
public sealed class ColourSwatch
{
    public ColourSwatch(string hex, IBrush brush, string tip)
    {
        Hex = hex;
        Brush = brush;
        Tip = tip;
    }

    public string Hex { get; }

    public IBrush Brush { get; }

    public string Tip { get; }
}

/// <summary>What still references a brand that is about to be deleted.</summary>
public sealed class BrandInUse
{
    public BrandInUse(string title, bool hasCounts, string people, string children, string locations, bool countsUnknown)
    {
        Title = title;
        HasCounts = hasCounts;
        People = people;
        Children = children;
        Locations = locations;
        CountsUnknown = countsUnknown;
    }

    public string Title { get; }

    public bool HasCounts { get; }

    public string People { get; }

    public string Children { get; }

    public string Locations { get; }

    public bool CountsUnknown { get; }
}

/// <summary>
/// The result of an external SVG-file pick: the chosen file plus its original
/// file name (shown in the status line). Null from the picker means the
/// facilitator cancelled.
/// </summary>
public sealed class PickedBrandFile
{
    public PickedBrandFile(Stream stream, string fileName)
    {
        Stream = stream;
        FileName = fileName;
    }

    public Stream Stream { get; }

    public string FileName { get; }
}

/// <summary>
/// The single create/edit form for a brand, shown as the admin panel's detail.
/// It wraps the pure <see cref="BrandForm"/> draft and drives its persistence
/// commands (insert/updated/delete) over <see cref="IBrandStore"/>. Create and
/// Edit are the same state — <c>EditingId</c> selects UPDATE versus INSERT —
/// so there is no separate editor. Edit snapshots the stored row (with its
/// stored <c>CreatedAt</c>) so an updated carries unchanged columns and the
/// store can report ConcurrentChange.
/// </summary>
public partial class AdminBrandsViewModel : PageViewModel
{
    private readonly IBrandStore _store;
    private readonly IAdminAuditRecorder _audit;
    private readonly Func<CancellationToken> _panelToken;
    private readonly Func<Task<PickedBrandFile?>> _pickLogoFile;
    private readonly Func<Guid, CancellationToken, Task<IReadOnlyList<Brand>>> _loadBrands;
    private readonly Func<Guid, BrandForm, CancellationToken, Task<BrandUpdated>> _updateCallback;
    private readonly Func<Guid, BrandForm, CancellationToken, Task<BrandInserted>> _insertCallback;
    private readonly Func<Guid, CancellationToken, Task<BrandDeleted>> _deleteCallback;

    private BrandForm _form;
    private BrandForm? _cleanBaseline;
    private Brand? _editing;
    private Guid _adminUserId;
    /// <summary>
    /// This counter is bumped once per file pick and used only in log entries. It wraps instead of
    /// throwing.
    /// </summary>
    private long _loggingGeneration;
    private bool _logoEdited;
    /// <summary>
    /// This is true only while OnEditColourChanged writes its own trimmed value back. It stops the
    /// nested change notification from running the handler again.
    /// </summary>
    private bool _updating;

    private IBrush? _previewInk;
    private string _previewName = string.Empty;
    private string _previewInitial = string.Empty;
    private bool _showPreviewInitial;
    private string _logoStatus = string.Empty;
    private string _chooseText = "Choose an image...";
    private bool _showRemoveLogo;
    private bool _showUndoRemove;
    private bool _colourInvalid;
    private string _saveText = "Save";
    private bool _isEditingExisting;
    private bool _showDeleteButton;

    public AdminBrandsViewModel(
        IBrandStore store,
        Guid adminUserId,
        Func<Guid, CancellationToken, Task<IReadOnlyList<Brand>>> loadBrands,
        Func<Guid, BrandForm, CancellationToken, Task<BrandUpdated>> updateCallback,
        Func<Guid, BrandForm, CancellationToken, Task<BrandInserted>> insertCallback,
        Func<Guid, CancellationToken, Task<BrandDeleted>> deleteCallback,
        Func<Task<PickedBrandFile?>> pickLogoFile,
        IAdminAuditRecorder audit,
        Func<CancellationToken> panelToken)
    {
        _store = store;
        _adminUserId = adminUserId;
        _loadBrands = loadBrands;
        _updateCallback = updateCallback;
        _insertCallback = insertCallback;
        _deleteCallback = deleteCallback;
        _pickLogoFile = pickLogoFile;
        _audit = audit;
        _panelToken = panelToken;
        // Starts from an empty create draft, so Form is never null before any load.
        _form = BrandForm.ForCreate(_adminUserId);

        // Each hex string is both the brush source and the command parameter. An entry that
        // Color.Parse rejects would throw here, in the constructor.
        Swatches =
        [
            new ColourSwatch("#0077ff", new SolidColorBrush(Color.Parse("#0077ff")), "Blue"),
            new ColourSwatch("#28741f", new SolidColorBrush(Color.Parse("#28741f")), "Green"),
            new ColourSwatch("#9900bf", new SolidColorBrush(Color.Parse("#9900bf")), "Purple"),
            new ColourSwatch("#adad2f", new SolidColorBrush(Color.Parse("#adad2f")), "Yellow"),
            new ColourSwatch("#a30018", new SolidColorBrush(Color.Parse("#a30018")), "Red"),
            new ColourSwatch("#666666", new SolidColorBrush(Color.Parse("#666666")), "Grey"),
        ];

        // These three commands are built by hand. The [RelayCommand] methods below get generated
        // commands, such as ChooseLogoCommand and CancelCommand.
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        DeleteCommand = new AsyncRelayCommand(DeleteAsync);
        ForceDeleteCommand = new AsyncRelayCommand(ForceDeleteAsync);

        Refresh();
    }

    /// <summary>The preset colour swatches shown beneath the colour text field.</summary>
    public IReadOnlyList<ColourSwatch> Swatches { get; }

    public BrandForm Form => _form;

    /// <summary>The stored brand being edited, or null when creating.</summary>
    public Brand? EditingBrand => _editing;

    /// <summary>Saves the draft: an insert when creating, an update when editing.</summary>
    public IAsyncRelayCommand SaveCommand { get; }

    /// <summary>Deletes the open brand.</summary>
    public IAsyncRelayCommand DeleteCommand { get; }

    /// <summary>Deletes the open brand together with everything under it.</summary>
    public IAsyncRelayCommand ForceDeleteCommand { get; }

    [ObservableProperty] private string _editName = string.Empty;
    [ObservableProperty] private string _editColour = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFormError))]
    private string _formError = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasInUse))]
    private BrandInUse? _inUse;
    [ObservableProperty] private bool _forceAcknowledged;
    [ObservableProperty] private string _terminalBlockTitle = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTerminalBlock))]
    private string _terminalBlock = string.Empty;

    public IBrush? PreviewInk { get => _previewInk; private set => SetProperty(ref _previewInk, value); }

    public string PreviewName { get => _previewName; private set => SetProperty(ref _previewName, value); }

    public string PreviewInitial { get => _previewInitial; private set => SetProperty(ref _previewInitial, value); }

    public bool ShowPreviewInitial { get => _showPreviewInitial; private set => SetProperty(ref _showPreviewInitial, value); }

    public string LogoStatus { get => _logoStatus; private set => SetProperty(ref _logoStatus, value); }

    public string ChooseText { get => _chooseText; private set => SetProperty(ref _chooseText, value); }

    public bool ShowRemoveLogo { get => _showRemoveLogo; private set => SetProperty(ref _showRemoveLogo, value); }

    public bool ShowUndoRemove { get => _showUndoRemove; private set => SetProperty(ref _showUndoRemove, value); }

    public bool ColourInvalid { get => _colourInvalid; private set => SetProperty(ref _colourInvalid, value); }

    public string SaveText { get => _saveText; private set => SetProperty(ref _saveText, value); }

    public bool IsEditingExisting { get => _isEditingExisting; private set => SetProperty(ref _isEditingExisting, value); }

    public bool ShowDeleteButton { get => _showDeleteButton; private set => SetProperty(ref _showDeleteButton, value); }

    public bool HasFormError => !string.IsNullOrEmpty(FormError);

    public bool HasInUse => InUse != null;

    /// <summary>Whether a terminal save block is shown.</summary>
    public bool HasTerminalBlock => !string.IsNullOrEmpty(TerminalBlock);

    /// <summary>
    /// Refreshes the brand lists. There is usually no detail to refresh: the
    /// form's lifecycle (<see cref="SetCreateMode"/> / <see cref="LoadBrand"/> /
    /// <see cref="OpenCreate"/>) is event-driven off the navigation service,
    /// triggered by row taps and the New button.
    /// </summary>
    public override void Refresh()
    {
        IsLoading = true;
        FormError = string.Empty;
        // The load is not awaited. LoadAsync clears IsLoading when it completes without
        // cancellation.
        _ = LoadAsync();
    }

    /// <summary>
    /// Prepares the form for creating a brand (clean, no colour selected).
    /// Called by the host when the admin opens the panel in Create mode.
    /// </summary>
    public void SetCreateMode()
    {
        _form = BrandForm.ForCreate(_adminUserId);
        _editing = null;
        IsEditingExisting = false;
        ShowDeleteButton = false;
        ApplyOrientation();
        Refresh();
    }

    /// <summary>
    /// Opens the form with the brand <paramref name="brandId"/> as the admin
    /// panel switches to Edit mode.
    /// </summary>
    public void LoadBrand(int brandId)
    {
        FormError = string.Empty;
        _ = LoadBrandAsync(brandId);
    }

    /// <summary>
    /// Switches the open form to create a new brand (the panel's New button) —
    /// the panel's mode flips from Edit to Create.
    /// </summary>
    public void OpenCreate() => SetCreateMode();

    [RelayCommand]
    private void Cancel()
    {
        // Reached from Cancel, the terminal block's "Got it", or Escape.
        IsLoading = false;
        FormError = string.Empty;
        // The open state is captured before closing, so the audit names the brand only when an
        // existing one was being edited.
        var open = IsEditingExisting;
        var openTarget = _editing?.Id.ToString();
        _logoEdited = false;
        _editing = null;
        _audit.Record(new AdminAuditEvent
        {
            Source = AdminAuditSource.BrandsPanel,
            ActionTaken = AdminAuditAction.Cancelled,
            OpenTargetId = open ? openTarget : null,
        });
        // The panel closes only after the audit event is recorded.
        Navigation.Instance.CloseAdminPanel();
    }

    /// <summary>Picks a preset swatch into the colour field and live preview.</summary>
    [RelayCommand]
    private void PickSwatch(string hex)
    {
        // Setting EditColour runs OnEditColourChanged first. The explicit draft update that
        // follows leaves the picked hex in the draft either way.
        EditColour = hex;
        _form = _form with { PrimaryColour = hex };
        ApplyOrientation();
        UpdatePreview();
    }

    /// <summary>
    /// Handles the colour text box reverting to <c>#000000</c> or a copied /
    /// whitespace-ended pattern by re-resolving the inputs.
    /// </summary>
    partial void OnEditColourChanged(string value)
    {
        if (_updating)
            return;

        // An empty or whitespace-only value skips normalisation and goes straight into the draft
        // unchanged.
        if (!string.IsNullOrWhiteSpace(value))
        {
            var colour = value ?? string.Empty;
            // This is true when the value has leading or trailing whitespace. For example, "
            // #0077ff " is written back as "#0077ff".
            var corrected = colour.Trim().Length != colour.Length;
            var invalid = VisualContrast.ParseHex(value ?? string.Empty) == null;
            // The empty-colour sentinel and unparseable input also take this branch, but only
            // whitespace is removed; the text is otherwise kept as typed.
            if (colour == BrandForm.EmptyColour || corrected || invalid)
            {
                var trimmed = colour.Trim();
                _updating = true;
                EditColour = trimmed;
                _updating = false;
                _form = _form with { PrimaryColour = trimmed };
                ApplyOrientation();
                UpdatePreview();
                return;
            }
        }

        _form = _form with { PrimaryColour = value ?? string.Empty };
        ApplyOrientation();
        UpdatePreview();
    }

    /// <summary>Copies the typed brand name into the draft and re-previews.</summary>
    partial void OnEditNameChanged(string value)
    {
        if (_updating)
            return;

        _form = _form with { Name = value ?? string.Empty };
        UpdatePreview();
    }

    /// <summary>Opens a native file picker to select an SVG logo.</summary>
    [RelayCommand]
    private async Task ChooseLogoAsync()
    {
        var picked = await _pickLogoFile().ConfigureAwait(false);
        if (picked == null)
            return;

        // Capture IDENTITY before awaiting, not bytes: reading the stream
        // first would block the pick on an arbitrarily large slow upload and
        // lets the panel close underneath it. A stale pick reads nothing
        // beyond its own leading bytes. Revision rules apply — the shared
        // uploader coalesces superseded passes, so a re-pick during an
        // active upload cannot oscillate the image.
        _logoEdited = true;
        // In a checked build context, unchecked lets the counter wrap past long.MaxValue instead
        // of throwing.
        var generation = unchecked(++_loggingGeneration);
        var token = _panelToken();
        // Captured before the upload, so the log names the brand that was open when the file was
        // picked.
        var capturedId = _editing?.Id;
        var fileName = picked.FileName;
        var uploader = UploadImageFileUseCase.SharedForToken(token);
        var result = await uploader.UploadAsync(
            async m =>
            {
                // The picked stream is disposed as soon as validation finishes, inside the
                // uploader's read step.
                await using (picked.Stream)
                {
                    return await ImageFileValidation.ValidateStreamAsync(picked.Stream, m).ConfigureAwait(false);
                }
            },
            bytes => _form = _form with { Logo = bytes },
            () => _logoEdited,
            (revision, superseded) => Log.Event("brands.image", "pick upload result",
                new Dictionary<string, object?> { { "kind", "logo" }, { "capturedId", capturedId?.ToString() }, { "revision", revision }, { "coalesced", superseded } }),
            (what, message) => Log.Warn("brands.image", $"logo upload {what}: {message}")).ConfigureAwait(false);
        // An orphaned upload changes no form state; it is only logged.
        if (result == UploadOutcome.Orphaned)
        {
            Log.Event("brands.logging", "repick cancelled",
                new Dictionary<string, object?> { { "loopIteration", generation }, { "capturedId", capturedId?.ToString() }, { "cancellationReceived", true }, { "stateChanged", false } });
            return;
        }
        if (result == UploadOutcome.Failed)
        {
            FormError = "Couldn't use that SVG file. Try a different one.";
            return;
        }

        // The preview initial comes from the picked file name, and the form is then reloaded.
        PreviewInitial = BrandPreviewText.InitialFile(fileName);
        Refresh();
    }

    /// <summary>Capture-and-clear pick block for a panel-supplied logo file.</summary>
    internal void PickLogo(Stream stream, string fileName)
    {
        var token = _panelToken();
        _ = ImageFileValidation.ValidateStreamAsync(stream, token).ContinueWith(task => Dispatcher.UIThread.Post(() =>
        {
            // The draft is left untouched if the panel token was cancelled, validation failed or
            // was cancelled, or the panel is no longer on EditBrand. Result is read only after
            // those checks, so it cannot throw.
            if (token.IsCancellationRequested || task.IsCanceled || task.IsFaulted || Navigation.Instance.PanelRequest != AdminPanelRequest.EditBrand)
                return;
            _logoEdited = true;
            _form = _form with { Logo = task.Result };
            PreviewInitial = BrandPreviewText.InitialFile(fileName);
            // The continuation hands this work to the UI thread through the dispatcher.
            Refresh();
        }), TaskScheduler.Default);
    }

    /// <summary>Marks the logo for removal on save.</summary>
    [RelayCommand]
    private void RemoveLogoAction()
    {
        _logoEdited = true;
        // Removal both sets ClearLogo and drops any newly attached bytes.
        _form = _form with { ClearLogo = true, Logo = null };
        ApplyOrientation();
        UpdatePreview();
    }

    /// <summary>Restores the logo marked for removal.</summary>
    [RelayCommand]
    private void UndoRemoveLogo()
    {
        // Resetting the edited flag lets Remove show again when the draft still holds a logo.
        _logoEdited = false;
        _form = _form with { ClearLogo = false };
        ApplyOrientation();
        UpdatePreview();
    }

    /// <summary>Applies dropped logo bytes to the draft.</summary>
    public void AttachLogo(string? fileName, byte[]? bytes)
    {
        _logoEdited = true;
        _form = _form with { Logo = bytes };
        ApplyOrientation();
        UpdatePreview();
    }

    public void ClearLogo()
    {
        FormError = BrandForm.UnsupportedFileRule + " Please choose an SVG graphic.";
    }

    /// <summary>
    /// Handles a drop on the logo drop zone: reads an SVG off the explicit
    /// <paramref name="isFile"/> storage-format check. A non-file drop is a
    /// genuine drag cancel and leaves the logo untouched; a file that can't be
    /// read, or a non-SVG file, shows the file-type rule. Logs one breadcrumb
    /// per drop.
    /// </summary>
    public void HandleDrop(bool isFile, IStorageFile? item, string? name)
    {
        // The storage item's name takes precedence over the name passed in.
        var fileName = item?.Name ?? name;
        // A non-file drop logs one breadcrumb with no name or bytes and leaves the logo as it is.
        if (!isFile)
            FileFallback.LogDropBreadcrumb("brands.drag", name: null, bytes: null);
        if (!isFile)
            return;

        FileFallback.FireImageFileDrop<byte[]?>(nameof(AdminBrandsViewModel),
            item,
            name,
            reader: stream => ImageFileValidation.ValidateStream(stream, null),
            apply: bytes => AttachLogo(fileName, bytes),
            reject: message =>
            {
                FormError = message;
            },
            touch: RefreshColourState,
            logIntent: "brands.intent");
    }

    partial void OnForceAcknowledgedChanged(bool value) => UpdatePreview();

    /// <summary>
    /// Treats Escape as the panel's own: an in-form confirmation takes it
    /// first (cancel the removal / abandon edits / dismiss the in-use block).
    /// </summary>
    public EscapeOutcome EscapePressed()
    {
        // The checks run in priority order, and the first match wins: a pending removal, then an
        // open confirmation, then a blocking intent, then the in-use block.
        if (Navigation.Instance.PanelIsRemoving)
        {
            Navigation.Instance.CancelAdminPanelRemoval();
            return EscapeOutcome.CancelledRemoval;
        }
        if (Navigation.Instance.PanelConfirmationOpen)
        {
            Navigation.Instance.CancelAdminConfirmation();
            return EscapeOutcome.CancelledConfirmation;
        }
        // A pending pick (drop / file chooser) is user intent — esc cancels
        // it rather than closing the panel under the user's finger.
        if (Navigation.Instance.BlockingConfirmation != BlockingIntent.None)
        {
            Navigation.Instance.CancelBlockingConfirmation();
            return EscapeOutcome.AbandonedInteraction;
        }
        // The terminal in-use / concurrent-change block is presented, not a
        // dismissible confirmation: re-presenting it is swallowed so they
        // can't escape what needs deliberate resolution.
        if (HasInUse)
            return EscapeOutcome.ProtectedIntentPresented;

        return EscapeOutcome.Unhandled;
    }

    /// <summary>
    /// This is true when nothing is open yet or the same brand is reopened. A load for a different
    /// id then leaves the open form alone. Ids compare as strings, for example 42 matches "42".
    /// </summary>
    private bool IsOpeningIdentity(int brandId) =>
        _editing == null || _editing.Id == brandId.ToString();

    /// <summary>
    /// Loads the brand lists and re-derives the form state.
    /// </summary>
    private async Task LoadAsync()
    {
        // The panel's token is used only while the panel is open; otherwise the load cannot be
        // cancelled.
        var token = Navigation.Instance.PanelIsOpen
            ? _panelToken()
            : CancellationToken.None;
        IReadOnlyList<Brand> brands;
        try
        {
            brands = await _loadBrands(_adminUserId, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            Log.Warn("brands.load", $"brand load failed: {ex.Message}");
            IsLoading = false;
            FormError = "Couldn't load brands. Try again.";
            return;
        }
        // A cancelled load returns without touching IsLoading or the form.
        if (token.IsCancellationRequested)
            return;

        // A cancel opens the brand list, which reports the no-longer-picked
        // row gone — but the form may close while this load is in flight, and
        // the resulting note is dismissed on close. Clear it here too so it
        // can never resurface on the blank panel.
        if (BrandForm.IsForm(Navigation.Instance.PickedCard)
            && !brands.Any(b => ZalvoVo.Desktop.Hooks.BrandIds.Matches(b, Navigation.Instance.PickedCard)))
        {
            var stale = Navigation.Instance.PickedCard;
            Navigation.Instance.PickedCard = null;
            // The picker note is cleared only when it refers to the same stale card.
            if (object.Equals(Navigation.Instance.NotePickerMessage, stale))
                Navigation.Instance.NotePickerMessage = null;
        }

        IsLoading = false;
        ApplyOrientation();
    }

    /// <summary>
    /// Opens a brand's in-place form. Edit re-fetches the full stored brand so
    /// the form pre-fills the stored name/colour and the update snapshots its
    /// stored <c>created_at</c> (so the store's copy-forward leaves it
    /// unchanged).
    /// </summary>
    private async Task LoadBrandAsync(int brandId)
    {
        var token = Navigation.Instance.PanelIsOpen
            ? _panelToken()
            : CancellationToken.None;
        var brands = await _loadBrands(_adminUserId, token).ConfigureAwait(false);
        if (token.IsCancellationRequested)
            return;

        // This is an exact ordinal match on the id string, unlike ValidateOpenedBrand, which
        // ignores case.
        var brand = brands.FirstOrDefault(b => b.Id == brandId.ToString());
        if (brand != null && IsOpeningIdentity(brandId))
        {
            _editing = brand;
            _form = BrandForm.ForEdit(brand);
            // This records the freshly loaded draft as the clean baseline.
            _cleanBaseline = _form;
            IsEditingExisting = true;
            PreviewInitial = BrandPreviewText.Initial(brand.Name);
            ShowPreviewInitial = false;
            ShowDeleteButton = true;
            LogoStatus = StatusRule;
            // Once the logo has been edited in this session, Remove stays hidden even if the
            // stored brand has a logo.
            ShowRemoveLogo = _form.Logo != null && !_logoEdited;
        }

        IsLoading = false;
        ApplyOrientation();
    }

    /// <summary>
    /// Stale-open validation: returns "" while the opened brand still exists,
    /// else the plain refresh wording. Snapshot-based, pure.
    /// </summary>
    internal static string ValidateOpenedBrand(IEnumerable<Brand> brands, string openId) =>
        brands.Any(b => string.Equals(b.Id, openId, StringComparison.OrdinalIgnoreCase))
            ? string.Empty
            : ValidationRow.NotFound.Text;

    /// <summary>Returns from the in-use confirmation to the form.</summary>
    [RelayCommand]
    private void KeepBrand() => ReopenForm();

    private void ReopenForm()
    {
        Navigation.Instance.CancelAdminConfirmation();
        FormError = string.Empty;
        ApplyOrientation();
    }

    /// <summary>Resolves the in-place terminal save block.</summary>
    [RelayCommand]
    private void TerminalUnderstood() => Navigation.Instance.ResolveAdminConfirmation();

    /// <summary>
    /// Reports how many brands have the given name (case-insensitive),
    /// optionally excluding a brand by id — used for name-taken validation.
    /// </summary>
    private static int CountBrands(IEnumerable<Brand> brands, string name, string? excludingId)
    {
        var count = 0;
        foreach (var brand in brands)
        {
            // Skipping the brand being edited stops its own name from counting as taken.
            if (excludingId != null && brand.Id == excludingId)
                continue;

            // Only stored names are normalised, so the caller must pass an already-normalised
            // name. For example, "acme" matches a stored "Acme" (OrdinalIgnoreCase).
            if (string.Equals(BrandForm.NormaliseName(brand.Name), name,
                StringComparison.OrdinalIgnoreCase))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>Derives the panel state from the draft.</summary>
    private void ApplyOrientation()
    {
        // The setters raise change notifications only when the value differs. When they do, the
        // partial handlers copy the field back into the draft.
        EditName = _form.Name;
        EditColour = _form.PrimaryColour;
        UpdatePreview();
        RefreshColourState();
    }

    private void RefreshColourState()
    {
        ColourInvalid = VisualContrast.ParseHex(_form.PrimaryColour) == null;
        PreviewInitial = BrandPreviewText.Initial(_form.Name);
        // The preview initial shows only while the draft colour parses as hex.
        ShowPreviewInitial = !ColourInvalid;
        LogoStatus = StatusRule;
        ShowRemoveLogo = _form.Logo != null && !_logoEdited;
    }

    /// <summary>Clears the in-memory preview-logo pick (no-op).</summary>
    public void ClearPickedLogo()
    {
        // Intentionally empty: Brand has no in-memory SVG preview to drop.
    }

    /// <summary>Drops the now-logo preview (no-op).</summary>
    public void ClearLogoPreview()
    {
        // Intentionally empty: Brand has no restored now-logo preview.
    }
}
