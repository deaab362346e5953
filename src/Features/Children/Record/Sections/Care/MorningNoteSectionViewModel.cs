using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Care;

/// <summary>
/// The morning note: the first entry of a school day. A guardian writes it in the morning, and
/// the secretary reads it at the desk.
///
/// <para>The section has two views, and <c>CanWrite</c> (the guardian check) decides between
/// them. A guardian gets the <b>form</b> to set, edit and save the note. The secretary gets the
/// <b>read-only note</b>. When a save returns the stored note, the section takes that note as
/// saved.</para>
///
/// <para>The read-only note's chips are <c>sleep</c>, <c>mood</c> and <c>breakfast</c> only.</para>
/// </summary>
[ChildRecordSection("morning-note", Order = 49)]
public sealed partial class MorningNoteSectionViewModel : ViewModelBase, IChildRecordSection, ICollapsibleSection, IDisposable
{
    /// <summary>"child-sec-care.morning.title": the card heading in either view.</summary>
    public string TitleKey => "child-sec-care.morning.title";

    /// <summary>
    /// Empty until LoadAsync runs, and ReloadQuietAsync does nothing while it is empty.
    /// </summary>
    private string _childId = "";
    private string _firstName = "";
    private IDisposable? _live;
    /// <summary>The last saved morning note, or <c>null</c> when none has been written for today.</summary>
    private MorningNote? _saved;
    /// <summary>
    /// Passed with every save. It is false when the last read was not taken into the form because
    /// the guardian had edits of their own.
    /// </summary>
    private bool _readOk;

    [ObservableProperty] private bool _isReady;
    [ObservableProperty] private bool _canWrite;
    [ObservableProperty] private bool _isReloading;
    [ObservableProperty] private string? _loadError;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(DiscardCommand))]
    [NotifyPropertyChangedFor(nameof(SaveLabel))]
    private bool _isSaving;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSaveError))]
    private string? _saveError;

    /// <summary>Today's saved chips. <see cref="BuildChips"/> clears and rebuilds them on every read.</summary>
    public ObservableCollection<NoteChip> Chips { get; } = new();

    public MorningNoteSectionViewModel()
    {
        // The option marked true in each group is the one BuildChips marks as a concern: poorly,
        // unsettled and no breakfast.
        Sleep = new ChoiceGroup(("well", "child-sec-care.morning.sleep.well", false),
                                ("ok", "child-sec-care.morning.sleep.ok", false),
                                ("poorly", "child-sec-care.morning.sleep.poorly", true));
        Mood = new ChoiceGroup(("happy", "child-sec-care.morning.mood.happy", false),
                               ("ok", "child-sec-care.morning.mood.ok", false),
                               ("unsettled", "child-sec-care.morning.mood.unsettled", true));
        Breakfast = new ChoiceGroup(("yes", "child-sec-care.morning.breakfast.yes", false),
                                    ("no", "child-sec-care.morning.breakfast.no", true));
        // An edit in either group counts as an edit. The free texts forward their edits from
        // their own property-changed hooks.
        foreach (var c in new[] { Sleep, Mood, Breakfast }) c.Changed += Edited;
    }

    // ---- which view, and the read --------------------------------------------------------

    /// <summary>The form view, for whoever may write it.</summary>
    public bool ShowForm => IsReady && CanWrite;

    /// <summary>The secretary's read of a written morning note.</summary>
    public bool ShowNote => IsReady && !CanWrite && LoadError == null && _saved is { IsEmpty: false };

    /// <summary>The nothing-yet state. <see cref="ShowNote"/> and this are never true together.</summary>
    public bool ShowNothingYet => IsReady && !CanWrite && LoadError == null && _saved is not { IsEmpty: false };

    /// <summary>The whole section collapses to one line when there is nothing to read. The write
    /// form never collapses, and a failed read is never mistaken for an empty one.</summary>
    public bool IsCollapsed => ShowNothingYet;

    /// <summary>A failed read in the read-only view, which offers a retry.</summary>
    public bool ShowReadError => IsReady && !CanWrite && LoadError != null;

    /// <summary>A guardian's form where the read of what was saved before failed. The form stays
    /// usable, and the hint says so.</summary>
    public bool ShowFormReadHint => IsReady && CanWrite && LoadError != null;

    /// <summary>The form's subtitle, naming today's day and, when known, the child.</summary>
    public string FormSubtitle => _firstName.Length > 0
        ? Loc.T("child-sec-care.morning.form.subtitle", CareClock.DayName(CareClock.SettingToday), _firstName)
        : Loc.T("child-sec-care.morning.form.subtitle_anon", CareClock.DayName(CareClock.SettingToday));

    // ---- the form ------------------------------------------------------------------------

    public ChoiceGroup Sleep { get; }
    public ChoiceGroup Mood { get; }
    public ChoiceGroup Breakfast { get; }

    [ObservableProperty] private string _atHome = "";
    [ObservableProperty] private string _anythingElse = "";

    partial void OnAtHomeChanged(string value) => Edited();
    partial void OnAnythingElseChanged(string value) => Edited();

    public string SaveLabel => Loc.T(IsSaving ? "child-sec-care.morning.saving" : "child-sec-care.morning.save");

    /// <summary>Raised along with <see cref="SaveError"/>.</summary>
    public bool HasSaveError => SaveError != null;
    public string SleepLabel => Loc.T(_firstName.Length > 0 ? "child-sec-care.morning.sleep.label" : "child-sec-care.morning.sleep.label_anon", _firstName);
    public string MoodLabel => Loc.T(_firstName.Length > 0 ? "child-sec-care.morning.mood.label" : "child-sec-care.morning.mood.label_anon", _firstName);

    /// <summary>
    /// Whitespace-only text counts as no text, so "  " compares equal to a saved null. " Calpol "
    /// compares equal to a saved "Calpol".
    /// </summary>
    private static string? Trimmed(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// With nothing selected, or any key other than yes or no, the value is null, which matches a
    /// note with no breakfast answer.
    /// </summary>
    private bool? BreakfastValue => Breakfast.SelectedKey switch { "yes" => true, "no" => false, _ => null };

    /// <summary>Whether the form differs from the last saved note. With no saved note, the form is
    /// compared with an empty one.</summary>
    public bool HasChanges =>
        Sleep.SelectedKey != _saved?.Sleep
        || Mood.SelectedKey != _saved?.Mood
        || BreakfastValue != _saved?.Breakfast
        || (Trimmed(AtHome) ?? "") != (_saved?.MedicationAtHome?.Trim() ?? "")
        || (Trimmed(AnythingElse) ?? "") != (_saved?.Note?.Trim() ?? "");

    /// <summary>Whether a non-empty morning note is saved for today.</summary>
    public bool AlreadyWritten => _saved is { IsEmpty: false };

    /// <summary>The form matches a saved note.</summary>
    public bool StatusSaved => AlreadyWritten && !HasChanges;

    /// <summary>The form holds changes that are not saved yet.</summary>
    public bool StatusUnsaved => HasChanges;

    /// <summary>Nothing is saved yet today, and the form holds nothing.</summary>
    public bool StatusNotYet => !AlreadyWritten && !HasChanges;

    /// <summary>The status in plain words, so that the indicator is not told by colour alone.</summary>
    public string StatusText => Loc.T(HasChanges ? "child-sec-care.morning.status.unsaved"
                                     : AlreadyWritten ? "child-sec-care.morning.status.saved"
                                     : "child-sec-care.morning.status.not_yet");

    private void Edited()
    {
        // An edit after a failed save clears the save error. Filling the form from the record
        // (LoadForm) does not count as such an edit.
        if (!_loadingForm) SaveError = null;
        FormChanged();
    }

    /// <summary>Raises everything the visible text depends on again, after an edit or a save.</summary>
    private void FormChanged()
    {
        OnPropertyChanged(nameof(HasChanges));
        OnPropertyChanged(nameof(StatusSaved)); OnPropertyChanged(nameof(StatusUnsaved));
        OnPropertyChanged(nameof(StatusNotYet)); OnPropertyChanged(nameof(StatusText));
        SaveCommand.NotifyCanExecuteChanged();
        DiscardCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Discard uses the same condition, so both buttons enable and disable together.
    /// </summary>
    private bool CanSave() => CanWrite && HasChanges && !IsSaving;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task Save()
    {
        // This is checked again because the command can run without going through CanExecute.
        if (!CanSave()) return;
        IsSaving = true;
        SaveError = null;
        // Only the choice groups are locked. The free texts stay editable, which is why their
        // values are captured before the await.
        foreach (var c in new[] { Sleep, Mood, Breakfast }) c.IsEnabled = false;
        try
        {
            // The values are captured before the call, so the fallback note below holds exactly
            // what was sent.
            var sleep = Sleep.SelectedKey; var mood = Mood.SelectedKey; var breakfast = BreakfastValue;
            var medication = Trimmed(AtHome); var note = Trimmed(AnythingElse);
            var r = await CareApi.SaveMorningNoteAsync(_childId, sleep, mood, breakfast, medication, note, _readOk);
            if (r is ApiResult<MorningNote>.Ok ok)
            {
                // When the server answers Ok with no body, the note is built from the sent values
                // under today's key. _readOk and LoadError are left as they were.
                _saved = ok.Value ?? new MorningNote { ChildId = _childId, Date = CareClock.Key(CareClock.SettingToday),
                                                      Sleep = sleep, Mood = mood, Breakfast = breakfast,
                                                      MedicationAtHome = medication, Note = note };
                // A save is proof the belief is sound: an error here must not leave the form locked.
                if (ok.Value != null) { _readOk = true; LoadError = null; }
                // No re-read: the form is set again from the note taken as saved, keeping any free
                // text typed while the save was awaited.
                var typedAtHome = AtHome; var typedElse = AnythingElse;
                LoadForm(_saved);
                if (Trimmed(typedAtHome) != medication) AtHome = typedAtHome;
                if (Trimmed(typedElse) != note) AnythingElse = typedElse;
                // The toast service may be absent, and then the save still completes without a
                // message.
                Core.Svc.Toast?.Show(_firstName.Length > 0 ? Loc.T("child-sec-care.morning.saved", _firstName) : Loc.T("child-sec-care.morning.saved_anon"),
                                     ToastKind.Success);
            }
            else SaveError = r.ErrorMessage;
        }
        catch (Exception e)
        {
            Log.Error("child-sec-care: saving the morning note failed", e);
            SaveError = Loc.T("child-sec-care.morning.save_failed");
        }
        finally
        {
            foreach (var c in new[] { Sleep, Mood, Breakfast }) c.IsEnabled = true;
            // This runs after every path, so the status and buttons compare against whatever
            // _saved now is.
            IsSaving = false; FormChanged();
        }
    }

    private bool CanDiscard() => CanWrite && HasChanges && !IsSaving;

    [RelayCommand(CanExecute = nameof(CanDiscard))]
    private void Discard() { LoadForm(_saved); SaveError = null; }

    /// <summary>Fills [Sleep], [Mood], [Breakfast] and the free texts from the saved note. When
    /// there is no saved note, the groups stay unselected and the texts stay empty.
    /// <see cref="_loadingForm"/> keeps this from counting as an edit.</summary>
    private void LoadForm(MorningNote? note)
    {
        _loadingForm = true;
        try
        {
            Sleep.Load(note?.Sleep);
            Mood.Load(note?.Mood);
            // Breakfast is stored as a bool and loaded as its key, and null leaves the group
            // unselected.
            Breakfast.Load(note?.Breakfast is { } b ? (b ? "yes" : "no") : null);
            AtHome = note?.MedicationAtHome ?? "";
            AnythingElse = note?.Note ?? "";
        }
        finally { _loadingForm = false; }
        // This is raised once for the whole fill, after the flag is cleared.
        FormChanged();
    }

    private bool _loadingForm;

    // ---- the read-only note --------------------------------------------------------------

    public bool HasChips => Chips.Count > 0;
    public string? GivenAtHome => string.IsNullOrWhiteSpace(_saved?.MedicationAtHome) ? null : _saved!.MedicationAtHome!.Trim();
    public bool HasGivenAtHome => GivenAtHome != null;
    public string? NoteText => string.IsNullOrWhiteSpace(_saved?.Note) ? null : _saved!.Note!.Trim();
    public bool HasNoteText => NoteText != null;
    /// <summary>Whether the saved note is worth flagging. The view shows one sentence either way.</summary>
    public bool IsHeadsUp => _saved?.WorthFlagging == true;
    public string HeadsUpText => IsHeadsUp ? Loc.T("child-sec-care.morning.read.heads_up") : Loc.T("child-sec-care.morning.read.all_fine");
    public string ReadSubtitle => Loc.T(_firstName.Length > 0 ? "child-sec-care.morning.read.subtitle" : "child-sec-care.morning.read.subtitle_anon", _firstName);
    public string NothingYetText => Loc.T(_firstName.Length > 0 ? "child-sec-care.morning.read.none_detail" : "child-sec-care.morning.read.none_detail_anon", _firstName);

    private void BuildChips()
    {
        Chips.Clear();
        if (_saved is { } n)
        {
            static string K(string k) => Loc.T("child-sec-care.morning." + k);
            // An unknown sleep or mood value gives no chip rather than a broken key.
            if (n.Sleep is "well" or "ok" or "poorly") Chips.Add(new NoteChip(K("sleep." + n.Sleep), IsWarn: n.Sleep == "poorly", IsOk: n.Sleep != "poorly"));
            if (n.Mood is "happy" or "ok" or "unsettled") Chips.Add(new NoteChip(K("mood." + n.Mood), IsWarn: n.Mood == "unsettled", IsOk: n.Mood != "unsettled"));
            if (n.Breakfast is { } b) Chips.Add(new NoteChip(K(b ? "read.had_breakfast" : "read.no_breakfast"), IsWarn: !b, IsOk: b));
        }
        // These all derive from _saved, so they are raised after every rebuild, including when
        // _saved is null.
        foreach (var p in new[] { nameof(HasChips), nameof(GivenAtHome), nameof(HasGivenAtHome),
                                  nameof(NoteText), nameof(HasNoteText), nameof(IsHeadsUp), nameof(HeadsUpText) })
            OnPropertyChanged(p);
    }

    public async Task LoadAsync(HubChild child)
    {
        _childId = child.Id;
        _firstName = FirstNameOf(child);
        // The labels depend on _firstName, which has just changed, so they are raised before any
        // read.
        foreach (var p in new[] { nameof(FormSubtitle), nameof(SleepLabel), nameof(MoodLabel), nameof(ReadSubtitle), nameof(NothingYetText) }) OnPropertyChanged(p);
        if (PageViewModel.DesignMode) { ApplyDesignData(); return; }
        await ReadAsync();
        // ??= keeps a repeated LoadAsync from adding a second watcher. Design mode returns earlier
        // and never watches.
        _live ??= CareLive.Watch<MorningNoteSectionViewModel>("morning-note", "morning_notes", this, s => s.ReloadQuietAsync());
    }

    /// <summary>The first read, and the retry's. It always ends ready: a throw is shown as a read
    /// failure, and <see cref="IsReady"/> is still set.</summary>
    private async Task ReadAsync()
    {
        try
        {
            // Both requests start before either is awaited, so they run together.
            var guardian = CareApi.IsGuardianAsync(_childId);
            var note = CareApi.TodaysNoteAsync(_childId);
            // If either request throws, CanWrite is not updated, and the failure text below
            // follows the view as it was before.
            await Task.WhenAll(guardian, note);
            // A null answer counts the same as false, so the reader view is shown.
            CanWrite = guardian.Result == true;
            Take(note.Result);
        }
        catch (Exception e)
        {
            Log.Error("child-sec-care: morning note load failed", e);
            LoadError = Loc.T(CanWrite ? "child-sec-care.morning.form.read_failed" : "child-sec-care.morning.read.failed");
        }
        // Set on success and on failure alike, so the section never stays unready.
        IsReady = true;
        RaiseVisibility();
    }

    /// <summary>Takes the read into the belief. A read that cannot be trusted is reported, not
    /// treated as "there is nothing yet". A form the guardian is editing is not reloaded.</summary>
    private void Take(ApiResult<MorningNote?> r)
    {
        // Decided before _saved is replaced, against the old saved note.
        var editing = CanWrite && HasChanges;
        if (r is ApiResult<MorningNote?>.Ok ok)
        {
            _saved = ok.Value;
            LoadError = null;
            // With unsaved edits, the fresh note is not loaded into the form, so the next save is
            // told the read was not taken.
            _readOk = !editing;
        }
        else
        {
            // The form and the read-only view each have their own failure text.
            LoadError = CanWrite ? Loc.T("child-sec-care.morning.form.read_failed") : Loc.T("child-sec-care.morning.read.failed");
        }
        // While the guardian is editing, only the status is recomputed against the new note. Their
        // text is kept.
        if (editing) FormChanged(); else LoadForm(_saved);
        BuildChips();
    }

    /// <summary>The live refresh. It reads quietly and never replaces a form the guardian is
    /// working in. Only a successful read is taken.</summary>
    private async Task ReloadQuietAsync()
    {
        // The check runs before the request so that no read starts under a form in use.
        if (string.IsNullOrEmpty(_childId) || (CanWrite && (HasChanges || IsSaving))) return;
        IsReloading = true;
        try
        {
            var r = await CareApi.TodaysNoteAsync(_childId);
            // Checked again after the await because the guardian may have started typing or saving
            // meanwhile.
            if (CanWrite && (HasChanges || IsSaving)) return;
            // A failed quiet read is dropped. The previous note and any existing LoadError stay as
            // they were.
            if (r is ApiResult<MorningNote?>.Ok) Take(r);
            RaiseVisibility();
        }
        finally { IsReloading = false; }
    }

    [RelayCommand]
    private async Task Retry()
    {
        IsReloading = true;
        try { await ReadAsync(); }
        finally { IsReloading = false; }
    }

    /// <summary>
    /// Any of these three can flip which view shows, so each one raises the whole set.
    /// </summary>
    partial void OnIsReadyChanged(bool value) => RaiseVisibility();
    partial void OnCanWriteChanged(bool value) => RaiseVisibility();
    partial void OnLoadErrorChanged(string? value) => RaiseVisibility();

    /// <summary>Raises all the flags that decide this section's visibility together, so they
    /// stay in step.</summary>
    private void RaiseVisibility()
    {
        foreach (var p in new[] { nameof(ShowForm), nameof(ShowNote), nameof(ShowNothingYet), nameof(IsCollapsed), nameof(ShowReadError), nameof(ShowFormReadHint), nameof(AlreadyWritten) })
            OnPropertyChanged(p);
        // This also refreshes the status, since a new _saved changes HasChanges without any edit.
        FormChanged();
    }

    internal static string FirstNameOf(HubChild child)
    {
        // FirstName is used only when it is non-blank and NameMode is null, full or double_barrel.
        // Otherwise DisplayName is used.
        var named = !string.IsNullOrWhiteSpace(child.FirstName)
                    && child.NameMode is null or "full" or "double_barrel";
        // Only the first word is kept: " Jo Ann " gives "Jo". With both names missing, the result
        // is "", which selects the _anon texts.
        return (named ? child.FirstName! : child.DisplayName ?? "").Trim()
                   .Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
    }

    public void Dispose()
    {
        _live?.Dispose();
        // Cleared so that a second Dispose does nothing.
        _live = null;
    }
}
