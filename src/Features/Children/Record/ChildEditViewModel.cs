/*
 * A view model for editing one child's record, built from the child, the brand and location lists,
 * and a close callback that gets true after a successful save and false on cancel or discard. Each
 * editable property's change handler ends in Touch, which recomputes IsDirty and refreshes the
 * save command. The dirty checks compare the current edits against the loaded child and against
 * the schedule and guardian set captured in the constructor. Guardian candidates load
 * asynchronously and are re-filtered by the query, the selected brand and the current chips. Save
 * sends one update request in which each part stays null unless it changed, then closes on success
 * or shows the error.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace ZalvoVo.Desktop.Features.Children.Record
{
    /// <summary>
    /// Edit a child's record: their name, whether they are active, the attendance schedule and their
    /// guardians. Admins can also move the child to a brand or location.
    ///
    /// Saving sends only the parts that changed, and never re-sends a brand or location the user did not
    /// change.
    /// </summary>
    public sealed partial class ChildEditViewModel : ViewModelBase
    {
        /// <summary>
        /// The record as loaded, which is never modified here; every dirty check compares against
        /// it.
        /// </summary>
        private readonly HubChild _child;
        private readonly WeekSchedule _originalSchedule;
        /// <summary>
        /// User ids of the guardians at load. GuardiansDirty compares the chips against this with
        /// set equality, so the order of the chips does not matter.
        /// </summary>
        private readonly HashSet<string> _originalGuardians;
        private readonly Action<bool> _close;
        /// <summary>
        /// Empty until LoadCandidatesAsync or UseCandidates fills it, so until then
        /// RefilterCandidates shows no results and NoMatches stays false.
        /// </summary>
        private List<HubPerson> _candidates = new();

        public ChildEditViewModel(
            HubChild child,
            IReadOnlyList<HubBrand> brands,
            IReadOnlyList<HubLocation> locations,
            Action<bool> close,
            bool loadCandidates = true)
        {
            _child = child;
            _close = close;
            IsAdmin = Auth.IsAdmin;

            // An unknown or missing mode falls back to "full". NameDirty applies the same fallback
            // to the stored value, so an unrecognised stored mode does not count as a change on
            // its own.
            _nameMode = ChildNames.Modes.Contains(child.NameMode) ? child.NameMode! : "full";
            // These are written to the backing fields, not the properties, so the change handlers,
            // clamping and Touch do not run here. Null parts become empty strings, which the later
            // Trim calls depend on.
            _firstName = child.FirstName ?? ""; _middleName = child.MiddleName ?? ""; _lastName = child.LastName ?? "";
            _doubleName = child.DoubleName ?? "";
            _firstInitials = child.FirstInitials ?? ""; _middleInitials = child.MiddleInitials ?? ""; _lastInitials = child.LastInitials ?? "";
            _isActive = child.IsActive;

            // Null guardians means unknown, which is not the same as an empty list. It disables
            // Toggle, Remove, GuardiansDirty and sending guardianUserIds.
            GuardiansKnown = child.Guardians != null;
            _originalGuardians = new HashSet<string>((child.Guardians ?? new List<HubGuardian>()).Select(g => g.UserId));

            _originalSchedule = WeekSchedule.From(child.Schedule);
            // Five days, where index i lines up with WeekSchedule.Days and the Am and Pm lookups
            // on the snapshot.
            for (var i = 0; i < 5; i++)
            {
                var day = new EditDay(Loc.T("child-record.day." + WeekSchedule.Days[i]), _originalSchedule.Am(i), _originalSchedule.Pm(i));
                // Any AM or PM toggle refreshes the summary text and the dirty state.
                day.PropertyChanged += (_, _) => { OnPropertyChanged(nameof(ScheduleSummary)); Touch(); };
                Days.Add(day);
            }

            Brands = brands.ToList();
            // Only active locations can take a child - never offer a retired one (unless it's where they are).
            _allLocations = locations.Where(l => l.Active != false || l.Id == child.LocationId).ToList();

            // The child's current location may be one the list has not loaded; keep it selectable rather
            // than silently moving them when they save.
            var current = child.LocationId;
            // The placeholder carries the child's brand id, so RebuildLocations still lists it
            // while that brand is selected.
            if (!string.IsNullOrEmpty(current) && _allLocations.All(l => l.Id != current))
                _allLocations.Insert(0, new HubLocation { Id = current!, BrandId = child.BrandId, Name = Loc.T("child-record.location.unknown") });

            // Set through the backing field, so OnSelectedBrandChanged does not run. If the
            // child's brand is not in the list, this stays null and every location is offered.
            _selectedBrand = Brands.FirstOrDefault(b => b.Id == child.BrandId);
            // Selects the child's location, or the "none" option if it is not offered. This goes
            // through the property setter, so Touch already runs once here.
            RebuildLocations(child.LocationId);
            // Reads the location parameter, not _allLocations, so a location the list did not load
            // shows the "none" text here rather than the placeholder's name.
            CurrentLocationText = locations.FirstOrDefault(l => l.Id == child.LocationId)?.DisplayName
                ?? Loc.T("child-record.location.none");

            // A guardian's chip is marked external when its relation is "external", in any letter
            // case. The chips are seeded before the CollectionChanged handler is attached, so
            // seeding does not touch the dirty state.
            foreach (var g in child.Guardians ?? new List<HubGuardian>())
                Selected.Add(new GuardianChip(g.UserId, g.Name ?? Loc.T("child-record.guardian.unnamed"), string.Equals(g.Relation, "external", StringComparison.OrdinalIgnoreCase), Remove));

            Selected.CollectionChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(HasSelected)); OnPropertyChanged(nameof(ShowNoGuardians));
                OnPropertyChanged(nameof(SelectedHeading)); Touch();
            };

            // When the guardians could not be read, say so rather than loading candidates.
            if (!GuardiansKnown) { CandidatesNoteIsError = false; CandidatesNote = Loc.T("child-record.edit.guardians.unknown"); }
            else if (loadCandidates) _ = LoadCandidatesAsync();
        }

        public string Heading => Loc.T("child-record.edit.heading", _child.Name);
        public bool IsAdmin { get; }

        [ObservableProperty] private string _nameMode;
        [ObservableProperty] private string _firstName, _middleName, _lastName, _doubleName;
        [ObservableProperty] private string _firstInitials, _middleInitials, _lastInitials;

        /// <summary>
        /// These three behave like radio buttons: setting false does nothing, and setting true
        /// switches NameMode.
        /// </summary>
        public bool IsFull { get => NameMode == "full"; set { if (value) NameMode = "full"; } }
        public bool IsInitials { get => NameMode == "initials"; set { if (value) NameMode = "initials"; } }
        public bool IsDouble { get => NameMode == "double_barrel"; set { if (value) NameMode = "double_barrel"; } }

        /// <summary>
        /// Any mode switch refreshes the three radio flags and all the name-derived properties.
        /// </summary>
        partial void OnNameModeChanged(string value)
        {
            OnPropertyChanged(nameof(IsFull)); OnPropertyChanged(nameof(IsInitials)); OnPropertyChanged(nameof(IsDouble));
            NameChanged();
        }

        partial void OnFirstNameChanged(string value) => NameChanged();
        partial void OnMiddleNameChanged(string value) => NameChanged();
        partial void OnLastNameChanged(string value) => NameChanged();
        partial void OnDoubleNameChanged(string value) => NameChanged();

        partial void OnFirstInitialsChanged(string value)
        {
            // Writing the clamped value back re-enters this handler with a value that no longer
            // changes, and that pass calls NameChanged. The return stops it from running twice.
            // For example, "A B CDE" becomes "ABCD".
            var clamped = Clamp(value);
            if (clamped != value) { FirstInitials = clamped; return; }
            NameChanged();
        }

        partial void OnMiddleInitialsChanged(string value)
        {
            var clamped = Clamp(value);
            if (clamped != value) { MiddleInitials = clamped; return; }
            NameChanged();
        }

        partial void OnLastInitialsChanged(string value)
        {
            var clamped = Clamp(value);
            if (clamped != value) { LastInitials = clamped; return; }
            NameChanged();
        }

        /// <summary>At most four characters, none of them whitespace.</summary>
        private static string Clamp(string? raw) => new((raw ?? "").Where(ch => !char.IsWhiteSpace(ch)).Take(4).ToArray());

        /// <summary>
        /// Refreshes every property that depends on the name, then the dirty state.
        /// </summary>
        private void NameChanged()
        {
            OnPropertyChanged(nameof(Preview)); OnPropertyChanged(nameof(PreviewIsBlank));
            OnPropertyChanged(nameof(PreviewLabel)); OnPropertyChanged(nameof(NameProblem)); Touch();
        }

        private string ComposedName => ChildNames.Compose(NameMode, FirstName, MiddleName, LastName, DoubleName,
            FirstInitials, MiddleInitials, LastInitials);

        /// <summary>
        /// Shows an em dash when the composed name is empty. PreviewIsBlank reports the same case
        /// for styling.
        /// </summary>
        public string Preview => ComposedName is { Length: > 0 } n ? n : "—";
        public bool PreviewIsBlank => ComposedName.Length == 0;
        public string PreviewLabel => Loc.T("child-record.edit.preview", ChildNames.ModeLabel(NameMode).ToUpper(CultureInfo.CurrentCulture));

        /// <summary>True when the parts the current name mode needs are filled in.</summary>
        private bool NameComplete => NameMode switch
        {
            "initials" => FirstInitials.Trim().Length > 0 && LastInitials.Trim().Length > 0,
            "double_barrel" => FirstName.Trim().Length > 0 && DoubleName.Trim().Length > 0 && LastName.Trim().Length > 0,
            _ => FirstName.Trim().Length > 0 && LastName.Trim().Length > 0,
        };

        /// <summary>
        /// Only the parts the current mode uses are compared. For example, in "full" mode editing
        /// DoubleName alone does not make the name dirty, though switching the mode itself always
        /// does.
        /// </summary>
        private bool NameDirty =>
            NameMode != (ChildNames.Modes.Contains(_child.NameMode) ? _child.NameMode! : "full")
            || (NameMode == "initials" && (Changed(FirstInitials, _child.FirstInitials) || Changed(MiddleInitials, _child.MiddleInitials) || Changed(LastInitials, _child.LastInitials)))
            || (NameMode == "double_barrel" && (Changed(FirstName, _child.FirstName) || Changed(DoubleName, _child.DoubleName) || Changed(LastName, _child.LastName)))
            || (NameMode != "initials" && NameMode != "double_barrel" && (Changed(FirstName, _child.FirstName) || Changed(MiddleName, _child.MiddleName) || Changed(LastName, _child.LastName)));

        /// <summary>
        /// Differences in leading or trailing whitespace do not count, so " Ann " equals "Ann", and
        /// a stored null equals "".
        /// </summary>
        private static bool Changed(string now, string? was) => !string.Equals(now.Trim(), (was ?? "").Trim(), StringComparison.Ordinal);

        /// <summary>
        /// The problem shows only once the name has been edited, so an incomplete stored name is
        /// not flagged on open. The message key is chosen per mode.
        /// </summary>
        public string? NameProblem => NameDirty && !NameComplete ? Loc.T("child-record.edit.name_incomplete." + NameMode) : null;

        // - Brand and location ---------------------------------------------

        public List<HubBrand> Brands { get; }
        public bool HasNoBrands => Brands.Count == 0;
        public string CurrentLocationText { get; }
        private readonly List<HubLocation> _allLocations;
        public ObservableCollection<LocationOption> Locations { get; } = new();

        [ObservableProperty] private HubBrand? _selectedBrand;
        [ObservableProperty] private LocationOption? _selectedLocation;

        /// <summary>
        /// Rebuilding keeps the selected location if the new brand still offers it; otherwise the
        /// selection falls back to "none". Candidates are re-filtered because the admin brand
        /// filter depends on the selection.
        /// </summary>
        partial void OnSelectedBrandChanged(HubBrand? value)
        {
            RebuildLocations(SelectedLocation?.Id);
            RefilterCandidates();
            Touch();
        }

        partial void OnSelectedLocationChanged(LocationOption? value) => Touch();

        [ObservableProperty] private bool _isActive;
        /// <summary>
        /// IsInactive and IsActiveChoice are a radio pair over IsActive. Setting either to false
        /// does nothing.
        /// </summary>
        public bool IsInactive
        {
            get => !IsActive;
            set { if (value) IsActive = false; }
        }
        public bool IsActiveChoice
        {
            get => IsActive;
            set { if (value) IsActive = true; }
        }

        partial void OnIsActiveChanged(bool value)
        {
            OnPropertyChanged(nameof(IsInactive)); OnPropertyChanged(nameof(IsActiveChoice));
            Touch();
        }

        /// <summary>
        /// The "none" option with a null id always comes first, so the Locations[0] fallback always
        /// exists, and a null keep re-selects it. Locations without a brand are offered under every
        /// brand.
        /// </summary>
        private void RebuildLocations(string? keep)
        {
            var brandId = SelectedBrand?.Id;
            Locations.Clear();
            Locations.Add(new LocationOption(null, Loc.T("child-record.location.none")));
            foreach (var l in _allLocations.Where(l => brandId == null || l.BrandId == null || l.BrandId == brandId))
                Locations.Add(new LocationOption(l.Id, l.DisplayName));
            SelectedLocation = Locations.FirstOrDefault(o => o.Id == keep) ?? Locations[0];
        }

        // - Schedule --------------------------------------------------------

        public ObservableCollection<EditDay> Days { get; } = new();
        public string ScheduleSummary => CurrentSchedule().Summary();

        /// <summary>
        /// Builds a fresh schedule from the day rows on each call. ScheduleSummary, ScheduleDirty
        /// and Save all read it this way, so none of them can go stale.
        /// </summary>
        private WeekSchedule CurrentSchedule()
        {
            var w = new WeekSchedule();
            for (var i = 0; i < Days.Count; i++) w.Set(i, Days[i].Am, Days[i].Pm);
            return w;
        }

        // - Guardians ------------------------------------------------------
        // The chips are the guardians the child has now. When the child's guardians could not be read,
        // they are unknown, not empty, and the editor says so rather than offering an empty slate.

        public bool GuardiansKnown { get; }
        public bool GuardiansUnknown => !GuardiansKnown;

        public ObservableCollection<GuardianChip> Selected { get; } = new();
        public ObservableCollection<GuardianOption> Results { get; } = new();
        /// <summary>The live filter over the candidates.</summary>
        [ObservableProperty] private string _query = "";

        partial void OnQueryChanged(string value) => RefilterCandidates();

        public bool HasSelected => Selected.Count > 0;
        public bool ShowNoGuardians => GuardiansKnown && !HasSelected;
        public string SelectedHeading => Loc.T("child-record.edit.guardians.count", Selected.Count);

        [ObservableProperty] private bool _candidatesLoading;
        [ObservableProperty] private string? _candidatesNote;
        [ObservableProperty] private bool _candidatesNoteIsError;
        public bool HasCandidatesNote => CandidatesNote != null;
        [ObservableProperty] private bool _noMatches;
        public bool ShowResults => Results.Count > 0;

        partial void OnCandidatesNoteChanged(string? value) => OnPropertyChanged(nameof(HasCandidatesNote));

        /// <summary>
        /// This is not awaited by the constructor, so results appear whenever the request
        /// completes. CandidatesLoading drives the loading indicator meanwhile.
        /// </summary>
        private async Task LoadCandidatesAsync()
        {
            CandidatesLoading = true;
            var load = await ChildRecordApi.LoadGuardianCandidatesAsync();
            CandidatesLoading = false;
            // On success the note is cleared and the list is filtered right away with whatever
            // query is already typed.
            if (load is ApiResult<List<HubPerson>>.Ok o) { _candidates = o.Value; CandidatesNote = null; RefilterCandidates(); }
            else if (load is ApiResult<List<HubPerson>>.Error e)
            {
                // A missing permission arrives as 401/403 - it gets the calm note, not a banner.
                CandidatesNoteIsError = e.Status is not (401 or 403);
                // A 403 gets the localized no-people text, while 401 and other failures show the
                // server's message; only the latter count as errors.
                CandidatesNote = e.Status == 403 ? Loc.T("child-record.edit.guardians.no_people") : e.Message;
            }
        }

        /// <summary>
        /// Setting Query re-filters only when the value changes, so the explicit call makes sure
        /// the list reflects the new people even when the query is the same.
        /// </summary>
        internal void UseCandidates(List<HubPerson> people, string query) { _candidates = people; Query = query; RefilterCandidates(); }

        private void RefilterCandidates()
        {
            // The brand filter applies only to admins, and people without a brand always pass. The
            // name matches in the current culture ignoring case, and the email matches ignoring
            // case. At most 6 people are shown with an empty query and 40 while typing.
            // Already-chosen people appear ticked.
            var q = Query.Trim();
            var brandId = IsAdmin ? SelectedBrand?.Id : null;
            var picked = new HashSet<string>(Selected.Select(s => s.UserId));
            var shown = _candidates
                .Where(p => brandId == null || p.BrandId == null || p.BrandId == brandId)
                .Where(p => q.Length == 0 || p.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                    || (p.Email?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false))
                .Take(q.Length == 0 ? 6 : 40)
                .Select(p => new GuardianOption(p, picked.Contains(p.UserId), Toggle)).ToList();

            Results.Clear(); foreach (var r in shown) Results.Add(r);
            OnPropertyChanged(nameof(ShowResults));
            // "No matches" only when typing narrowed to nothing - not when candidates just haven't loaded.
            NoMatches = q.Length > 0 && shown.Count == 0 && _candidates.Count > 0;
        }

        // Picking an adult adds or removes their chip; the option stays in the list, marked as picked.
        private void Toggle(GuardianOption option)
        {
            // With unknown guardians, picks are ignored so the set cannot be edited from an
            // unknown start.
            if (!GuardiansKnown) return;
            var existing = Selected.FirstOrDefault(s => s.UserId == option.UserId);
            if (existing != null) Selected.Remove(existing);
            else Selected.Add(new GuardianChip(option.UserId, option.Name, option.IsExternal, Remove));
            // The tick follows the result: set when a chip was added, cleared when one was
            // removed.
            option.IsSelected = existing == null;
        }

        /// <summary>Removing a chip clears the matching option's tick in the list.</summary>
        private void Remove(GuardianChip chip)
        {
            // Like Toggle, this does nothing while the guardians are unknown.
            if (!GuardiansKnown) return;
            Selected.Remove(chip);
            // The chip may belong to someone not in the current results, in which case no tick
            // changes.
            foreach (var r in Results.Where(r => r.UserId == chip.UserId)) r.IsSelected = false;
        }

        /// <summary>
        /// This is always false while the guardians are unknown, so they never make the form dirty.
        /// </summary>
        private bool GuardiansDirty => GuardiansKnown && !_originalGuardians.SetEquals(Selected.Select(s => s.UserId));

        // - Save -----------------------------------------------------------

        [ObservableProperty] private bool _busy;
        [ObservableProperty] private string? _error;
        public bool HasError => Error != null;

        /// <summary>
        /// Busy is part of CanSave, so the button disables for the length of the request.
        /// </summary>
        partial void OnBusyChanged(bool value) => SaveCommand.NotifyCanExecuteChanged();
        partial void OnErrorChanged(string? value) => OnPropertyChanged(nameof(HasError));

        /// <summary>
        /// A null location and an empty one count as equal. Only admins can make this dirty, since
        /// only they get a location choice.
        /// </summary>
        private bool LocationDirty => IsAdmin && (SelectedLocation?.Id ?? "") != (_child.LocationId ?? "");
        /// <summary>
        /// Clearing the brand to null does not count as a change, so it never sends a brand.
        /// </summary>
        private bool BrandDirty => IsAdmin && SelectedBrand != null && SelectedBrand.Id != _child.BrandId;
        private bool StatusDirty => IsActive != _child.IsActive;
        private bool ScheduleDirty => !CurrentSchedule().SameAs(_originalSchedule);

        public bool IsDirty => NameDirty || LocationDirty || BrandDirty || StatusDirty || ScheduleDirty || GuardiansDirty;

        /// <summary>
        /// Also dismisses the discard prompt once the user undoes their edits back to clean.
        /// </summary>
        private void Touch()
        {
            OnPropertyChanged(nameof(IsDirty));
            SaveCommand.NotifyCanExecuteChanged();
            if (ConfirmingDiscard && !IsDirty) ConfirmingDiscard = false;
        }

        /// <summary>
        /// A name only has to be complete when it was edited, so other changes still save with an
        /// incomplete stored name.
        /// </summary>
        private bool CanSave() => !Busy && IsDirty && (!NameDirty || NameComplete);

        [RelayCommand(CanExecute = nameof(CanSave))]
        private async Task Save()
        {
            // The command may run without its CanExecute being checked again, so the rule is
            // re-applied here.
            if (!CanSave()) return;
            Busy = true; Error = null; ConfirmingDiscard = false;
            try
            {
                // This is captured in a local that the Part local function below reads. When the
                // name changed, all seven parts are sent trimmed, including the ones the chosen
                // mode does not use.
                var sendName = NameDirty;
                // Guardians travel on the status request when nothing else changed, so choosing guardians
                // alone still saves rather than appearing to do nothing.
                var sendGuardians = GuardiansDirty && !sendName && !StatusDirty && !ScheduleDirty && !BrandDirty && !LocationDirty;

                // Each field stays null unless its part changed. When only guardians changed,
                // status carries the stored value, because StatusDirty is false. Guardians are
                // left null without the canManageChildren permission, even when the set changed.
                var r = await ChildRecordApi.UpdateAsync(new
                {
                    childId = _child.Id,
                    nameMode = sendName ? NameMode : null,
                    firstName = Part(FirstName), middleName = Part(MiddleName), lastName = Part(LastName),
                    doubleName = Part(DoubleName), firstInitials = Part(FirstInitials), middleInitials = Part(MiddleInitials), lastInitials = Part(LastInitials),
                    status = StatusDirty || sendGuardians ? (IsActive ? "active" : "inactive") : null,
                    schedule = ScheduleDirty ? CurrentSchedule().ToWire() : null,
                    brandId = BrandDirty && Auth.IsAdmin ? SelectedBrand!.Id : null,
                    // Location only moves when the user changed it.
                    locationId = LocationDirty && Auth.IsAdmin ? (SelectedLocation?.Id ?? "") : null,
                    // Sent only when the set changed AND is known - saving unchanged details must never be
                    // told that zero guardians is what the user wants.
                    guardianUserIds = GuardiansKnown && GuardiansDirty && Auth.Can("canManageChildren") ? Selected.Select(s => s.UserId).ToList() : null,
                });

                // Success closes with true. A failure keeps the editor open with the result's
                // message, and finally re-enables saving for another try.
                if (r is ApiResult<ChildUpdateResponse>.Ok) _close(true);
                else Error = r.ErrorMessage;

                // Name parts are sent only when the name changed.
                string? Part(string v) => sendName ? v.Trim() : null;
            }
            catch (Exception ex) { Log.Error("child-record: save failed", ex); Error = Loc.T("child-record.edit.save_failed"); }
            finally { Busy = false; }
        }

        [RelayCommand]
        private void Cancel()
        {
            // The first Cancel on a dirty form only shows the discard prompt. A second Cancel, or
            // Discard, closes without saving.
            if (Busy) return;
            if (IsDirty && !ConfirmingDiscard) { ConfirmingDiscard = true; return; }
            _close(false);
        }

        [ObservableProperty] private bool _confirmingDiscard;
        /// <summary>
        /// Hides the prompt and leaves the edits as they are.
        /// </summary>
        [RelayCommand] private void KeepEditing() => ConfirmingDiscard = false;
        [RelayCommand] private void Discard() { if (!Busy) _close(false); }

        /// <summary>Apply a set of edits in one move.</summary>
        internal void ApplyDesignEdits(Action<ChildEditViewModel> edit) => edit(this);
    }
}
