using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Children.AboutMeEditor;

/// <summary>
/// One editable "About me" form — everything the editor holds for a child,
/// exposed as observable properties, shared by every surface that hosts it.
///
/// Save follows these rules:
///  - a field left blank is NOT sent — it keeps what is stored
///    (<see cref="AboutMeValues.Diff"/>);
///  - a birthday is checked only when the day or month was changed.
/// Only what the editor changed is sent. After a successful save the baseline
/// becomes what was sent, so the form never shows stale "changed" state.
/// </summary>
public sealed partial class AboutMeForm : ObservableObject
{
    /// <summary>
    /// While true, Recompute does nothing, so SetFields can assign every field without judging
    /// dirtiness against a half-filled form or raising DirtyChanged more than once.
    /// </summary>
    private bool _seeding;

    public AboutMeForm(AboutMeChildRow row)
    {
        Row = row;
        // Index 0 is the null "none" entry that SetFields falls back to. Days run 1 to 31 for
        // every month, giving 32 entries (13 for months). Combinations such as 31 February are
        // left to BirthdayProblem.
        DayOptions = new[] { new AboutMeOption(null, Loc.T("about-me-editor.birthday.none")) }
            .Concat(Enumerable.Range(1, 31).Select(d =>
                new AboutMeOption(d, d.ToString(CultureInfo.CurrentCulture))))
            .ToArray();
        MonthOptions = new[] { new AboutMeOption(null, Loc.T("about-me-editor.birthday.none")) }
            .Concat(Enumerable.Range(1, 12).Select(m =>
                new AboutMeOption(m, AboutMeValues.MonthName(m))))
            .ToArray();
        // Backing fields are set directly so no change handler runs. Current reads .Value from
        // both selections, so they must never be null.
        _selectedDay = DayOptions[0];
        _selectedMonth = MonthOptions[0];
    }

    /// <summary>The roster row this form belongs to — an identifier only, so the
    /// page can recognise its own form again instead of building another.</summary>
    public AboutMeChildRow Row { get; }
    public string ChildId => Row.Id;
    public string Name => Row.Name;
    /// <summary>
    /// First space-separated word, e.g. "Ana Maria Lopez" gives "Ana". A blank name has no entries
    /// and falls back to Name.
    /// </summary>
    public string FirstName => Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? Name;

    // ---- Birthday choices ----

    public IReadOnlyList<AboutMeOption> DayOptions { get; }
    public IReadOnlyList<AboutMeOption> MonthOptions { get; }

    // ---- The editor's fields, bound by the shared card template ----

    [ObservableProperty] private string _allergies = "";
    [ObservableProperty] private string _medication = "";
    [ObservableProperty] private string _diagnosis = "";
    [ObservableProperty] private string _likes = "";
    [ObservableProperty] private string _dislikesTriggers = "";
    [ObservableProperty] private string _emergencyName = "";
    [ObservableProperty] private string _emergencyPhone = "";
    [ObservableProperty] private AboutMeOption _selectedDay;
    [ObservableProperty] private AboutMeOption _selectedMonth;

    // ---- Load state ----

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isLoaded;

    /// <summary>Set when the detail could not be loaded. While no detail is in
    /// hand the form stays empty and showing this.</summary>
    [ObservableProperty] private string _loadError;

    // ---- Save state ----

    [ObservableProperty] private bool _isSaving;

    /// <summary>Set when a save could not be completed, so nobody confuses it
    /// with success. Cleared when the next save begins.</summary>
    [ObservableProperty] private string _saveError;

    /// <summary>When this teacher's edit of this child last saved (this client),
    /// null until then.</summary>
    [ObservableProperty] private DateTimeOffset? _savedAt;

    /// <summary>True when the form's current contents came from a stored draft
    /// that still differs from what the server holds.</summary>
    [ObservableProperty] private bool _restoredDraft;

    [ObservableProperty] private bool _isDirty;

    // ---- Validity ----

    [ObservableProperty] private string _birthdayProblem;
    [ObservableProperty] private string _phoneProblem;

    /// <summary>Raised whenever "dirty" toggles for this child, so
    /// the page can re-snapshot the roster without listening to every part of
    /// the editor's internals.</summary>
    public event Action<AboutMeForm> DirtyChanged;

    /// <summary>Raised after a save the server confirmed.</summary>
    public event Action<AboutMeForm, AboutMeValues> Saved;

    // ---- What the server last confirmed ----

    /// <summary>What the server said when this form was opened, or — once a
    /// save has gone through — what was confirmed. The baseline Save works out
    /// the diff against; null until the detail has loaded once.</summary>
    public AboutMeValues Original { get; private set; }

    /// <summary>
    /// These computed properties raise no change events of their own. Each one is listed in the
    /// On…Changed handlers of its inputs, and a new dependency has to be added there.
    /// </summary>
    public bool ShowFields => IsLoaded;
    public bool ShowSkeleton => IsLoading && !IsLoaded;
    /// <summary>
    /// Once loaded, the form hides any load error even if LoadError is set.
    /// </summary>
    public bool HasLoadError => LoadError is not null && !IsLoaded;
    public bool HasSaveError => SaveError is not null;
    public bool IsEditable => IsLoaded && !IsSaving;
    public bool IsValid => BirthdayProblem is null && PhoneProblem is null;
    public bool CanSave => IsLoaded && IsDirty && !IsSaving && IsValid;
    public bool HasBirthdayProblem => BirthdayProblem is not null;
    public bool HasPhoneProblem => PhoneProblem is not null;

    /// <summary>"Saving…", "Unsaved changes", "Saved at …" or null when there is
    /// nothing to say. One line of status beside the Save button.</summary>
    public string StatusText =>
        IsSaving ? Loc.T("about-me-editor.status.saving")
        : IsDirty ? Loc.T("about-me-editor.status.unsaved")
        : SavedAt is { } at ? Loc.T("about-me-editor.status.saved", Formats.Time(at))
        : null;

    public bool HasStatus => StatusText is not null;

    public bool StatusIsDirty => IsDirty && !IsSaving;

    /// <summary>True when the last save went through and nothing has changed
    /// since.</summary>
    public bool StatusIsSaved => !IsSaving && !IsDirty && SavedAt is not null;

    /// <summary>The current form as the server would see it — fields are
    /// normalized with <see cref="AboutMeValues.Norm"/> and the picked day/month
    /// become a nullable pair.</summary>
    public AboutMeValues Current => new(
        AboutMeValues.Norm(Allergies),
        AboutMeValues.Norm(Medication),
        AboutMeValues.Norm(Diagnosis),
        AboutMeValues.Norm(Likes),
        AboutMeValues.Norm(DislikesTriggers),
        AboutMeValues.Norm(EmergencyName),
        AboutMeValues.Norm(EmergencyPhone),
        SelectedDay.Value, SelectedMonth.Value);

    // ---- Recomputation ----

    private void Notify(params string[] names)
    {
        foreach (var n in names)
        {
            OnPropertyChanged(n);
        }

        // CanSave depends on most of the state that reaches here, so the command's enabled state
        // is re-queried on every notification.
        SaveCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Recomputes <see cref="IsDirty"/> and field validity — from
    /// scratch every time any field changes, because the selection can move
    /// back or the diff can revert (typing "Penicillin" then deleting it
    /// returns to not-dirty).</summary>
    private void Recompute()
    {
        // Before the first load there is no baseline, so the form stays not-dirty and unvalidated.
        if (_seeding || Original is null)
        {
            return;
        }

        var cur = Current;
        IsDirty = cur != Original;

        // Only a birthday the editor touched is checked.
        BirthdayProblem = cur.BirthDay == Original.BirthDay && cur.BirthMonth == Original.BirthMonth
            ? null
            : AboutMeValues.BirthdayProblem(cur.BirthDay, cur.BirthMonth);

        // As with the birthday, a stored phone that fails the check does not block saving other
        // fields until it is edited.
        PhoneProblem = cur.EmergencyPhone == Original.EmergencyPhone
            ? null
            : AboutMeValues.PhoneProblem(cur.EmergencyPhone);

        // This only clears on dirty. Discard clears SaveError itself.
        if (IsDirty)
        {
            // Editing clears a stale "save failed" message — the next attempt
            // will say something if it fails again.
            SaveError = null;
        }
    }

    /// <summary>Loads one set of values into the fields and recomputes
    /// dirtiness — used by detail-seeding, discard, and restore-draft.</summary>
    private void SetFields(AboutMeValues v)
    {
        _seeding = true;
        try
        {
            Allergies = v.Allergies;
            Medication = v.Medication;
            Diagnosis = v.Diagnosis;
            Likes = v.Likes;
            DislikesTriggers = v.DislikesTriggers;
            EmergencyName = v.EmergencyName;
            EmergencyPhone = v.EmergencyPhone;
            // A null day matches index 0. The fallback covers a stored day that has no entry, for
            // example one outside 1 to 31.
            SelectedDay = DayOptions.FirstOrDefault(o => o.Value == v.BirthDay) ?? DayOptions[0];
            SelectedMonth = MonthOptions.FirstOrDefault(o => o.Value == v.BirthMonth) ?? MonthOptions[0];
        }
        finally
        {
            // Reset in finally: if a setter threw and left the flag set, every later edit would be
            // ignored.
            _seeding = false;
        }

        Recompute();
    }

    partial void OnAllergiesChanged(string value) => Recompute();

    partial void OnMedicationChanged(string value) => Recompute();

    partial void OnDiagnosisChanged(string value) => Recompute();

    partial void OnLikesChanged(string value) => Recompute();

    partial void OnDislikesTriggersChanged(string value) => Recompute();

    partial void OnEmergencyNameChanged(string value) => Recompute();

    partial void OnEmergencyPhoneChanged(string value) => Recompute();

    partial void OnSelectedDayChanged(AboutMeOption value) => Recompute();

    partial void OnSelectedMonthChanged(AboutMeOption value) => Recompute();

    partial void OnIsLoadingChanged(bool value) => Notify(nameof(ShowSkeleton));

    partial void OnIsLoadedChanged(bool value) =>
        Notify(nameof(ShowFields), nameof(ShowSkeleton), nameof(HasLoadError), nameof(IsEditable), nameof(CanSave));

    partial void OnLoadErrorChanged(string value) => Notify(nameof(HasLoadError));

    partial void OnIsSavingChanged(bool value) =>
        Notify(nameof(IsEditable), nameof(CanSave), nameof(StatusText), nameof(HasStatus), nameof(StatusIsDirty), nameof(StatusIsSaved));

    partial void OnSaveErrorChanged(string value) => Notify(nameof(HasSaveError));

    partial void OnSavedAtChanged(DateTimeOffset? value) =>
        Notify(nameof(StatusText), nameof(HasStatus), nameof(StatusIsSaved));

    partial void OnIsDirtyChanged(bool value)
    {
        Notify(nameof(CanSave), nameof(StatusText), nameof(HasStatus), nameof(StatusIsDirty), nameof(StatusIsSaved));
        // The generated setter calls this only when the value actually changes, so listeners hear
        // toggles, never repeats.
        DirtyChanged?.Invoke(this);
    }

    partial void OnBirthdayProblemChanged(string value) =>
        Notify(nameof(IsValid), nameof(CanSave), nameof(HasBirthdayProblem));

    partial void OnPhoneProblemChanged(string value) =>
        Notify(nameof(IsValid), nameof(CanSave), nameof(HasPhoneProblem));

    // ---- Loading the detail ----

    /// <summary>Loads the child's saved "about me" detail. The skeleton is
    /// showing while this runs; once a form is loaded, later detail changes
    /// arrive as quiet reloads (<see cref="ReloadQuietlyAsync"/>).</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        IsLoading = true;
        LoadError = null;
        try
        {
            var result = await AboutMeEditorApi.Detail(ChildId, ct);
            if (result is Core.Http.ApiResult<Models.HubChild>.Ok ok)
            {
                Seed(ok.Value);
                return;
            }

            // The result may carry no message, so the generic text covers it.
            LoadError = result.ErrorMessage ?? Loc.T("common.load_failed");
        }
        catch (OperationCanceledException)
        {
            // Navigation or shutdown, not a failure to message about.
        }
        catch (Exception ex)
        {
            Log.Error("about-me-editor: detail load failed", ex);
            LoadError = Loc.T("common.load_failed");
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the skeleton never stays up.
            IsLoading = false;
        }
    }

    /// <summary>Applies a detail that has just arrived. Refills the form from
    /// the server and overlays any stored draft for this child.</summary>
    public void Seed(Models.HubChild detail)
    {
        var stored = AboutMeValues.From(detail);
        // Original must be set before SetFields, because Recompute returns early while Original is
        // null and otherwise measures against the wrong baseline.
        Original = stored;
        // Keeps the roster row's "has details" flag in step with what the
        // server actually holds.
        Row.HasDetails = stored.HasCare;

        var draft = AboutMeDrafts.Take(ChildId);
        SetFields(draft is null ? stored : AboutMeValues.Overlay(stored, draft.Value.Original, draft.Value.Edited));
        // Only counts as "restored" if there was a draft and the fields it
        // produced still differ from what the server has.
        RestoredDraft = draft is not null && IsDirty;
        LoadError = null;
        // Set last, so the fields appear only once they are filled.
        IsLoaded = true;
    }

    /// <summary>Reloads the detail quietly (no skeleton), but only fills the
    /// form in when there is nothing editable to lose: while the teacher has
    /// unsaved input, or while the form is busy, this does nothing.</summary>
    public async Task ReloadQuietlyAsync()
    {
        // A busy or dirty form is left alone, so nothing the teacher typed is overwritten.
        if (IsLoading || IsSaving || IsDirty)
        {
            return;
        }

        try
        {
            var result = await AboutMeEditorApi.Detail(ChildId);
            // Dirty and saving state are checked again after the await, since input may have
            // started while the call was in flight.
            if (result is Core.Http.ApiResult<Models.HubChild>.Ok ok && !IsDirty && !IsSaving)
            {
                // Re-check after the await, not just before it —
                // the teacher might have started typing while the detail call was in flight.
                var fresh = AboutMeValues.From(ok.Value);
                // Unlike Seed, no stored draft is overlaid here. The form takes the server copy as
                // it is.
                Original = fresh;
                Row.HasDetails = fresh.HasCare;
                SetFields(fresh);
            }
        }
        catch (Exception ex)
        {
            // The quiet reload is best-effort — a stale form is better than an
            // error in someone's face for a page they didn't ask to reload.
            Log.Warn("about-me-editor: quiet reload failed: " + ex.Message);
        }
    }

    /// <summary>
    /// A retry while a load is running is ignored, so two loads never overlap.
    /// </summary>
    [RelayCommand]
    private Task Retry() => IsLoading ? Task.CompletedTask : LoadAsync();

    /// <summary>Throws away everything typed and puts back the last copy the
    /// server confirmed.</summary>
    [RelayCommand]
    public void Discard()
    {
        if (Original is null)
        {
            return;
        }

        SetFields(Original);
        RestoredDraft = false;
        SaveError = null;
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private Task Save() => SaveAsync();

    /// <summary>Saves what changed. Returns true when the server confirmed the
    /// save — the page uses this to say so without re-deriving it.</summary>
    public async Task<bool> SaveAsync()
    {
        // Also guards calls from the page that bypass the command's CanExecute.
        if (!CanSave || Original is null)
        {
            return false;
        }

        // Snapshot taken before the await. After success the baseline becomes exactly this value,
        // not whatever the fields hold later.
        var sending = Current;
        var diff = sending.Diff(Original, ChildId);
        if (!diff.HasChanges())
        {
            // Dirty but nothing that actually differs; just re-seed from the
            // baseline.
            SetFields(Original);
            return true;
        }

        IsSaving = true;
        SaveError = null;
        try
        {
            var result = await AboutMeEditorApi.Save(diff);
            // Only an Error result counts as failure. Any other result is treated as confirmed.
            if (result is Core.Http.ApiResult<Models.HubChild>.Error err)
            {
                // Everything the teacher typed stays in the form so Save can
                // simply be pressed again.
                SaveError = err.Message;
                return false;
            }

            // The server confirmed this exact set — so this is now what's
            // stored; dirty clears and Save disables.
            Original = sending;
            RestoredDraft = false;
            SetFields(sending);
            SavedAt = DateTimeOffset.Now;

            Row.HasDetails = sending.HasCare;
            Saved?.Invoke(this, sending);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("about-me-editor: save failed", ex);
            SaveError = Loc.T("about-me-editor.error.save_failed");
            return false;
        }
        finally
        {
            // Clearing this re-enables editing and re-evaluates CanSave, including after a failed
            // save.
            IsSaving = false;
        }
    }
}
