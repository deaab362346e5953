using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Admin.Brands;

/// <summary>
/// Admin → Brands — the customer-brand library. Split view: search list on the
/// left, editor on the right at typical desktop widths (autoresponsive: below a threshold
/// it stacks and the editor takes over — see the view).
/// </summary>
[NavFeature("admin-brands", TitleKey = "admin-brands.nav", Icon = "PaletteSwatchOutline",
    Section = NavSection.Admin, Capability = "isAdmin", Hidden = true)]
public sealed partial class AdminBrandsViewModel : PageViewModel
{
    public AdminBrandsViewModel()
    {
        // Built once from the presets; the list never changes for the life of the page.
        Swatches = BrandColour.Presets
            .Select(h => new ColourSwatch(h))
            .ToList();
        // The shell raises the base's own IsLoading notification; hook the event like
        // the other list pages do.
        PropertyChanged += (_, e) =>
        {
            // ShowSkeleton depends on IsLoading, which the base raises, so it has to be
            // re-announced by hand.
            if (e.PropertyName == nameof(IsLoading)) OnPropertyChanged(nameof(ShowSkeleton));
        };
    }

    protected override string TitleKey => "admin-brands.title";
    public override string Subtitle => Loc.T("admin-brands.subtitle");
    public IReadOnlyList<ColourSwatch> Swatches { get; }

    public ObservableCollection<BrandRow> Brands { get; } = [];
    private readonly List<BrandRow> _all = [];

    [ObservableProperty] private string _countText = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowNoMatches))] private string _search = "";
    [ObservableProperty] private string? _staleNote;

    /// <summary>The brand whose details are open, or null while creating a new one.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasEditor), nameof(ShowPlaceholder), nameof(IsEditingExisting), nameof(EditorTitle), nameof(EditorSubtitle), nameof(SaveText))]
    private BrandRow? _selected;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasEditor), nameof(ShowPlaceholder), nameof(IsEditingExisting), nameof(EditorTitle), nameof(EditorSubtitle), nameof(SaveText))]
    private bool _isCreating;

    // Draft state for the editor.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreviewName))] private string _editName = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreviewBrush), nameof(PreviewInk), nameof(ColourInvalid))] private string _editColour = BrandColour.Default;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreviewLogo), nameof(HasPreviewLogo), nameof(LogoStatus), nameof(HasAnyLogo), nameof(ShowRemoveLogo), nameof(ShowUndoRemove), nameof(ChooseText), nameof(ShowPreviewInitial))]
    private Bitmap? _newLogoPreview;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreviewLogo), nameof(HasPreviewLogo), nameof(LogoStatus), nameof(HasAnyLogo), nameof(ShowRemoveLogo), nameof(ShowUndoRemove), nameof(ChooseText), nameof(ShowPreviewInitial))]
    private bool _removeLogo;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreviewLogo), nameof(HasPreviewLogo), nameof(LogoStatus), nameof(HasAnyLogo), nameof(ShowRemoveLogo), nameof(ShowUndoRemove), nameof(ChooseText), nameof(ShowPreviewInitial))]
    private string? _newLogoName;
    private byte[]? _newLogoBytes;
    private string? _newLogoMime;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFormError))] private string? _formError;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(DeleteCommand), nameof(ForceDeleteCommand), nameof(ChooseLogoCommand))] private bool _isBusy;

    /// <summary>
    /// Delete was refused because people or children still use this brand (a plain
    /// 409, or a forced attempt). Stays until navigation leaves the editor or the
    /// manager chooses Keep it — Keep it must be a visible resting state, not a mode
    /// change that vanishes when the state is next refreshed.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasInUse), nameof(ShowDeleteButton))] private BrandInUse? _inUse;
    /// <summary>
    /// Delete is blocked by enrolled terminals — a separate state
    /// from usage, with the manager's own remedy stated. Owns its resting state like
    /// <see cref="InUse"/> does; disjoint with it (the API checks terminals
    /// first, so a 409 carries exactly one kind of blocker).
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasTerminalBlock), nameof(ShowDeleteButton))] private string? _terminalBlock;
    [ObservableProperty] private string _terminalBlockTitle = "";
    /// <summary>The deliberate second step of a forced delete.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ForceDeleteCommand))] private bool _forceAcknowledged;

    /// <summary>Raised after a change so another page can refresh its own copy — the manager
    /// in People uses it to correct a brand's VISIBLE chip after a force delete.</summary>
    public const string BrandsChangedEvent = "brands.changed";

    /// <summary>Create mode reads "New brand" / "Create brand" in the editor pane
    /// title, its description and the save button. Edit mode shows the brand.</summary>
    public string EditorTitle => IsCreating ? Loc.T("admin-brands.editor.new_title") : Selected?.Name ?? "";
    public string EditorSubtitle => IsCreating
        ? Loc.T("admin-brands.editor.new_body")
        : Selected?.HasSlug == true ? Loc.T("admin-brands.editor.slug", Selected.Slug) : "";
    public string SaveText => IsCreating ? Loc.T("admin-brands.create") : Loc.T("admin-brands.save");

    /// <summary>
    /// The skeleton shows only while nothing is on screen, so rows painted from the cache suppress
    /// it during a refresh.
    /// </summary>
    public bool ShowSkeleton => IsLoading && _all.Count == 0;
    public bool ShowNoMatches => _all.Count > 0 && Brands.Count == 0;
    public bool HasEditor => IsCreating || Selected is not null;
    public bool ShowPlaceholder => !HasEditor && !ShowSkeleton && _all.Count > 0;
    public bool IsEditingExisting => !IsCreating && Selected is not null;

    partial void OnSearchChanged(string value) => ApplyFilter();
    partial void OnEditNameChanged(string value) => OnPropertyChanged(nameof(PreviewInitial)); // Preview chip uses this.
    public bool HasFormError => FormError is not null;
    public bool HasInUse => InUse is not null;
    public bool HasTerminalBlock => TerminalBlock is not null;
    public bool ShowDeleteButton => InUse is null && TerminalBlock is null;

    // --- Colour preview ------------------------------------------------
    public string PreviewName => string.IsNullOrWhiteSpace(EditName) ? "—" : EditName.Trim();
    /// <summary>
    /// PreviewName is never empty because of the "—" fallback, so taking the first character cannot
    /// throw.
    /// </summary>
    public string PreviewInitial => PreviewName[..1].ToUpperInvariant();
    public IBrush PreviewBrush => BrandColour.Brush(EditColour);
    public IBrush PreviewInk => BrandColour.Contrast(EditColour);
    public bool ColourInvalid => BrandColour.Normalise(EditColour) is null;

    // --- Logo preview --------------------------------------------------
    private Bitmap? ExistingLogo => IsEditingExisting && !RemoveLogo ? Selected?.Logo : null;
    public Bitmap? PreviewLogo => NewLogoPreview ?? ExistingLogo;
    public bool HasPreviewLogo => PreviewLogo is not null;
    public bool ShowPreviewInitial => PreviewLogo is null;
    private bool ExistingHasLogo => IsEditingExisting && Selected?.HasLogoUrl == true;
    /// <summary>
    /// This checks NewLogoName and HasLogoUrl rather than the bitmaps, so a logo that is still
    /// downloading already counts as present.
    /// </summary>
    public bool HasAnyLogo => NewLogoName is not null || (ExistingHasLogo && !RemoveLogo);
    public bool ShowRemoveLogo => HasAnyLogo;
    public bool ShowUndoRemove => RemoveLogo && NewLogoName is null;

    public string ChooseText => HasAnyLogo
        ? Loc.T("admin-brands.logo.change") : Loc.T("admin-brands.logo.choose");
    public string LogoStatus => NewLogoName is { } n ? Loc.T("admin-brands.logo.new", n)
        : RemoveLogo ? Loc.T("admin-brands.logo.will_remove")
        : ExistingHasLogo ? Loc.T("admin-brands.logo.set") : Loc.T("admin-brands.logo.none");

    // ------------------------------------------------------------------
    protected override async Task LoadAsync()
    {
        var r = await People.CallAsync<BrandsListWire>("brands.list");
        if (r is ApiResult<BrandsListWire>.Ok ok)
        {
            // A reply with no Brands list is treated as zero brands, not as a failure.
            var list = ok.Value.Brands ?? [];
            StaleNote = null;
            // Cache the usable list: next visit paints from here instead of a
            // skeleton, clearly labelled when it's old. Write-through on every fresh
            // load — a brand added, recoloured or restamped elsewhere shows up as the
            // user opens the page, not as a surprise on the next one.
            Cache.Save(CacheKey, list);
            SetBrands(list);
        }
        else if (_all.Count == 0 && Cache.TryLoad<List<HubBrand>>(CacheKey) is { Count: > 0 } cached)
        {
            SetBrands(cached);
            StaleNote = Cache.SavedAt(CacheKey) is { } saved
                ? Loc.T("admin-brands.stale", Formats.Time(saved))
                : Loc.T("admin-brands.stale_unknown");
        }
        else
        {
            ErrorMessage = r.ErrorMessage;
        }
        // Empty means a successful or cached load that yielded no rows. An error never counts as
        // empty.
        IsEmpty = ErrorMessage is null && _all.Count == 0;
    }

    private const string CacheKey = "admin-brands.list";

    private void SetBrands(List<HubBrand> list, string? selectId = null)
    {
        var keep = selectId ?? Selected?.Id;
        _all.Clear();
        _all.AddRange(list.OrderBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase)
                          .Select(b => new BrandRow(b)));
        CountText = _all.Count == 1 ? Loc.T("admin-brands.count_one") : Loc.T("admin-brands.count", _all.Count);
        ApplyFilter();
        // A reload during create leaves the draft alone. Otherwise Select resets the editor, so
        // unsaved edits to an existing brand are discarded on every reload. The previous selection
        // is restored by id, falling back to the first brand.
        if (!IsCreating) Select(_all.FirstOrDefault(b => b.Id == keep) ?? _all.FirstOrDefault());
        OnPropertyChanged(nameof(ShowSkeleton));
        OnPropertyChanged(nameof(ShowPlaceholder));

        // Fire-and-forget over a copy, so a later SetBrands clearing _all cannot disturb the loop.
        // Rows from an earlier load may still receive logos after they have been replaced.
        if (!DesignMode)
            _ = LoadLogosAsync(_all.ToList());
    }

    /// <summary>
    /// Fetch each brand's own logo image, in background, and drop it into its row. A
    /// brand with no logo keeps the coloured initial.
    /// </summary>
    private async Task LoadLogosAsync(List<BrandRow> rows)
    {
        foreach (var row in rows)
        {
            var bmp = await BrandLogos.LoadAsync(row.Brand.LogoUrl);
            if (bmp is null) continue;
            row.Logo = bmp;
            // This is a reference comparison, so only the row object currently open refreshes the
            // preview.
            if (row == Selected) RaiseLogoState(); // the editor preview, if it's open
        }
    }

    private void ApplyFilter()
    {
        var q = Search.Trim();
        Brands.Clear();
        foreach (var b in _all)
        {
            // Names match culture-insensitively, while slugs match ordinally. A missing slug never
            // matches a non-empty query.
            if (q.Length > 0 && !b.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                             && !(b.Slug ?? "").Contains(q, StringComparison.OrdinalIgnoreCase))
                continue;
            Brands.Add(b);
        }
        OnPropertyChanged(nameof(ShowNoMatches));
    }

    /// <summary>Selecting a different brand discards anything typed in the editor (same
    /// rule the person editor uses) — a quiet discard, not a confirm, because nothing
    /// has been saved yet.</summary>
    public void Select(BrandRow? row)
    {
        // IsCreating is cleared before Selected changes so the dependent editor properties are
        // computed in edit mode.
        IsCreating = false;
        Selected = row;
        ResetEditor(row?.Brand);
    }

    private void ResetEditor(HubBrand? brand)
    {
        EditName = brand?.Name ?? "";
        // The same default used for a new brand covers a stored colour that is missing or fails to
        // normalise.
        EditColour = BrandColour.Normalise(brand?.BackgroundColour) ?? BrandColour.Default;
        _newLogoBytes = null; _newLogoMime = null; NewLogoPreview = null; NewLogoName = null;
        RemoveLogo = false;
        FormError = null;
        InUse = null;
        TerminalBlock = null;
        ForceAcknowledged = false;
        RaiseLogoState();
    }

    private void RaiseLogoState()
    {
        foreach (var p in new[] { nameof(PreviewLogo), nameof(HasPreviewLogo), nameof(ShowPreviewInitial),
            nameof(LogoStatus), nameof(HasAnyLogo), nameof(ShowRemoveLogo), nameof(ShowUndoRemove),
            nameof(ChooseText), nameof(PreviewInitial) })
            OnPropertyChanged(p);
    }

    // ------------------------------------------------------------------
    // Commands.
    // ------------------------------------------------------------------
    [RelayCommand]
    private void NewBrand()
    {
        Selected = null;
        IsCreating = true;
        ResetEditor(null);
    }

    [RelayCommand]
    private void Cancel()
    {
        // Leaving create mode opens the first brand. With no brands at all, no editor is shown.
        if (IsCreating) Select(_all.FirstOrDefault());
        else ResetEditor(Selected?.Brand);
    }

    [RelayCommand] private void ClearSearch() => Search = "";
    [RelayCommand] private void PickSwatch(string hex) => EditColour = hex;

    [RelayCommand(CanExecute = nameof(NotBusy))]
    private async Task ChooseLogo()
    {
        var picked = await Files.PickImageAsync();
        if (picked is null) return;
        var (name, bytes, _) = picked.Value;
        // The limit is 5 × 1024 × 1024 = 5,242,880 bytes, checked on the raw file before Prepare
        // runs.
        if (bytes.LongLength > BrandLogos.MaxBytes)
        {
            FormError = Loc.T("admin-brands.logo.too_big");
            return;
        }
        // Prepared for upload; the preview shows what will be saved.
        var prepared = BrandLogos.Prepare(name, bytes);
        if (prepared is not { } p)
        {
            FormError = Loc.T("admin-brands.logo.unreadable");
            return;
        }
        FormError = null;
        // What gets uploaded is the prepared bytes and mime type, not the file as picked.
        _newLogoBytes = p.Bytes;
        _newLogoMime = p.Mime;
        NewLogoPreview = p.Preview;
        RemoveLogo = false;
        NewLogoName = name;
        RaiseLogoState();
    }

    [RelayCommand]
    private void RemoveLogoAction()
    {
        _newLogoBytes = null; _newLogoMime = null; NewLogoPreview = null; NewLogoName = null;
        // Removal is flagged only when the stored brand has a logo. Removing a freshly picked
        // image on a brand without one just clears the pick.
        RemoveLogo = ExistingHasLogo;
        RaiseLogoState();
    }

    [RelayCommand]
    private void UndoRemoveLogo()
    {
        RemoveLogo = false;
        RaiseLogoState();
    }

    private bool NotBusy() => !IsBusy;

    [RelayCommand(CanExecute = nameof(NotBusy))]
    private async Task Save()
    {
        var name = EditName.Trim();
        // Whitespace-only names are rejected because the check runs after trimming.
        if (name.Length == 0) { FormError = Loc.T("admin-brands.err.name"); return; }
        var colour = BrandColour.Normalise(EditColour);
        if (colour is null) { FormError = Loc.T("admin-brands.err.colour"); return; }
        var colourLower = colour.ToLowerInvariant();
        // A null logo means "no new image" in both the create call and the update call.
        string? logo = _newLogoBytes is { } nb ? Convert.ToBase64String(nb) : null;
        // Clear any stale error first — both create and edit paths set FormError on
        // failure, and a previous failure shouldn't remain when this attempt is fine.
        FormError = null;

        if (IsCreating)
        {
            IsBusy = true;
            try
            {
                var r = await People.CallAsync<BrandSaveWire>(
                    "brands.create", new { name, colour = colourLower, logo, logoMime = logo is null ? null : _newLogoMime });
                if (r is ApiResult<BrandSaveWire>.Ok ok && ok.Value.Brand is { } b)
                {
                    Toast.Show(Loc.T("admin-brands.created"), ToastKind.Success);
                    IsCreating = false;
                    // Create mode is left before the reload, so SetBrands selects the new brand
                    // instead of keeping the empty draft.
                    await ReloadAndSelect(b.Id);
                }
                else
                {
                    // Either an error result or an Ok body carrying its own error; fall
                    // back to a generic message for the inline slot.
                    FormError = r.ErrorMessage
                        ?? (r as ApiResult<BrandSaveWire>.Ok)?.Value.Error
                        ?? Loc.T("common.load_failed");
                }
            }
            finally { IsBusy = false; }
            return;
        }

        var row = Selected; if (row is null) return;
        var old = row.Brand;
        // The comparison is ordinal, so a change of letter case alone is sent as a rename.
        var nameChanged = !string.Equals(name, old.Name, StringComparison.Ordinal);
        // The stored colour is normalised before comparing. One that fails to normalise compares
        // as "" and is always treated as changed.
        var colourChanged = !string.Equals(colourLower, (BrandColour.Normalise(old.BackgroundColour) ?? "").ToLowerInvariant(), StringComparison.Ordinal);
        // A new logo wins over a pending removal, so removeLogo is sent only when no image
        // accompanies it.
        var removed = RemoveLogo && logo is null;
        // Nothing differs, so no call is made and the editor keeps its state.
        if (!nameChanged && !colourChanged && logo is null && !removed)
        {
            Toast.Show(Loc.T("admin-brands.no_changes"), ToastKind.Info);
            return;
        }

        IsBusy = true;
        try
        {
            // Only changed fields are sent. A null name, colour or removeLogo means "leave as is".
            var r = await Manage.CallAsync<BrandSaveWire>("brands.update", new
            {
                id = old.Id,
                name = nameChanged ? name : null,
                colour = colourChanged ? colourLower : null,
                logo,
                logoMime = logo is null ? null : _newLogoMime,
                removeLogo = removed ? true : (bool?)null,
            });
            if (r is ApiResult<BrandSaveWire>.Ok uok && uok.Value.Error is null)
            {
                Toast.Show(Loc.T("admin-brands.saved"), ToastKind.Success);
                await ReloadAndSelect(old.Id);
            }
            else
            {
                FormError = r.ErrorMessage
                    ?? (r as ApiResult<BrandSaveWire>.Ok)?.Value.Error
                    ?? Loc.T("common.load_failed");
            }
        }
        finally { IsBusy = false; }
    }

    private async Task ReloadAndSelect(string id)
    {
        var r = await People.CallAsync<BrandsListWire>("brands.list");
        if (r is ApiResult<BrandsListWire>.Ok ok)
        { var fresh = ok.Value.Brands ?? []; Cache.Save(CacheKey, fresh); StaleNote = null;
          // SetBrands receives the id explicitly, so the old row object is dropped before the rows
          // are rebuilt.
          Selected = null; SetBrands(fresh, id);
          IsEmpty = _all.Count == 0; }
        else ErrorMessage = r.ErrorMessage;
        // This is raised even when the reload fails, because the write itself has already
        // succeeded.
        Events.Raise(BrandsChangedEvent);
    }

    [RelayCommand(CanExecute = nameof(NotBusy))]
    private async Task Delete()
    {
        var row = Selected; if (row is null) return;
        var ok = await Dialogs.ConfirmAsync(
            Loc.T("admin-brands.delete_confirm_title", row.Name),
            Loc.T("admin-brands.delete_confirm_body"),
            Loc.T("admin-brands.delete_confirm"), destructive: true);
        if (!ok) return;
        await RunDelete(row, force: false);
    }

    /// <summary>
    /// A forced delete is possible only for a usage block with the box ticked. A terminal block
    /// never enables it.
    /// </summary>
    private bool CanForce() => !IsBusy && ForceAcknowledged && InUse is not null;

    [RelayCommand(CanExecute = nameof(CanForce))]
    private async Task ForceDelete()
    {
        var row = Selected; if (row is null) return;
        await RunDelete(row, force: true);
    }

    [RelayCommand]
    private void KeepBrand()
    {
        // Nothing was changed, and nothing stays blocked after the manager chooses to
        // keep the brand — clears both surfaces (terminals and usage).
        InUse = null;
        TerminalBlock = null;
        ForceAcknowledged = false;
    }

    private async Task RunDelete(BrandRow row, bool force)
    {
        IsBusy = true;
        FormError = null;
        try
        {
            var r = await Manage.CallAsync<BrandDeleteWire>(
                "brands.delete", new { id = row.Id, force = force ? true : (bool?)null });

            // Either channel: an Ok reply with a body, or a real 409 error.
            if (r is ApiResult<BrandDeleteWire>.Ok { Value: { Ok: true } dok } && !dok.InUse)
            {
                Toast.Show(Loc.T("admin-brands.deleted"), ToastKind.Success);
                // Resting states are cleared on a successful mutation. An id of "" matches no row,
                // so the first brand is selected.
                Selected = null; InUse = null;       // mutations clear resting states
                await ReloadAndSelect("");
            }
            else if (r is ApiResult<BrandDeleteWire>.Ok ok)
            {
                ShowInUse(row, ok.Value.Counts, force, null);
            }
            // A real 409 body surfaces as an error with the message intact
            // — handled the same way as the Ok-with-body path.
            else if (r is ApiResult<BrandDeleteWire>.Error { Status: 409 } e)
            {
                ShowInUse(row, null, force, e.Message);
            }
            else
            {
                FormError = r.ErrorMessage;
            }
        }
        finally { IsBusy = false; }
    }

    // State, not modality: Delete stays, Save stays, Cancel is how
    // the manager leaves this picture, "Keep it" resolves it from within it. Choosing
    // Delete always demands the checkbox, whether or not a decline banner was showing.
    private void ShowInUse(BrandRow row, BrandInUseCounts? counts, bool wasForced, string? message)
    {
        // Every refusal requires the checkbox to be ticked again before forcing.
        ForceAcknowledged = false;
        var terminals = counts?.Terminals ?? 0;
        // Without counts, a message mentioning terminals is taken as a terminal block.
        var terminalsFromMessage = message?.Contains("terminal", StringComparison.OrdinalIgnoreCase) == true;
        if (terminals > 0 || terminalsFromMessage)
        {
            // Its own title, not wired into InUse: "Still in use" with no
            // usage rows under it read as a badly-worded usage banner, not a second
            // blocker. The API's check order guarantees one kind of blocker per 409.
            InUse = null;
            TerminalBlockTitle = Loc.T("admin-brands.terminals.title", row.Name);
            // A count of 0 here means the block was inferred from the message, so the message
            // itself is shown.
            TerminalBlock = terminals switch
            {
                0 => message ?? Loc.T("admin-brands.terminals.body"),
                1 => Loc.T("admin-brands.terminals.count_one") + " — " + Loc.T("admin-brands.terminals.body"),
                _ => Loc.T("admin-brands.terminals.count", terminals) + " — " + Loc.T("admin-brands.terminals.body"),
            };
            return;
        }
        // A forced attempt that is still refused drops InUse, which also disables ForceDelete. The
        // refusal is reported inline instead.
        if (wasForced)
        {
            InUse = null;
            FormError = Loc.T("admin-brands.inuse.still");
            return;
        }
        // Counts are null on the 409 path, so BrandInUse gets only the name.
        InUse = new BrandInUse(row.Name, counts);
    }

    // ------------------------------------------------------------------
    public override void ApplyDesignData()
    {
        // The design state is chosen by environment variable. Any unrecognised value falls through
        // to the in-use card.
        var state = Environment.GetEnvironmentVariable("ADMIN_BRANDS_DESIGN_STATE");
        if (state == "loading") { IsLoading = true; return; }
        if (state == "empty") { IsEmpty = true; return; }
        if (state == "error") { ErrorMessage = "You're offline — this will work again once you reconnect."; return; }

        SetBrands([
            new() { Id = "d1", Name = "Little Owls Nursery", Slug = "little-owls", BackgroundColour = "#3F8686", LogoUrl = "https://example.invalid/owls.png" },
            new() { Id = "d2", Name = "Willow Room", Slug = "willow-room", BackgroundColour = "#4E8A3E" },
            new() { Id = "d3", Name = "Harbour Lane Pre-school", Slug = "harbour-lane", BackgroundColour = "#2F5D8A", LogoUrl = "https://example.invalid/harbour.svg" },
            new() { Id = "d4", Name = "Eltador Demo", Slug = "eltador-demo", BackgroundColour = "#212625" },
            new() { Id = "d5", Name = "Maple Tree Forest School", Slug = "maple-tree", BackgroundColour = "#D9A441" },
        ], "d1");

        // The design harness shows the terminal block, the create editor, or by
        // default the in-use card.
        if (state == "terminals")
        {
            TerminalBlockTitle = Loc.T("admin-brands.terminals.title", "Little Owls Nursery");
            TerminalBlock = Loc.T("admin-brands.terminals.count", 2) + " — " + Loc.T("admin-brands.terminals.body");
        }
        else if (state == "new") NewBrand();
        else InUse = new BrandInUse("Little Owls Nursery", new BrandInUseCounts { People = 14, Children = 27, Locations = 2 });
        IsEmpty = false;
    }
}
