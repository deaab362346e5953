using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

using System.Linq;
using static ZalvoVo.Desktop.Core.Formats;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Care;

/// <summary>
/// The record's answers to the consent questions a parent is asked.
///
/// <para><b>Read and write depend on who is looking.</b> A guardian gets
/// a switch per question and can change the answer. Everyone else sees
/// the answers and whether they still stand, but cannot change them.</para>
/// </summary>
[ChildRecordSection("consents", Order = 51)]
public sealed partial class ConsentsSectionViewModel(): ViewModelBase, IChildRecordSection, IDisposable
{
    public string TitleKey => "child-sec-care.consents.title";

    string _childId = "";

    /// <summary>The first name, once the child record has arrived.</summary>
    string _firstName = "";

    /// <summary>Live subscription to changes of the child's consents.</summary>
    IDisposable? _live;

    /// <summary>Two lists: photo consents apart from the day-to-day ones.</summary>
    public ObservableCollection<ConsentItem> Photos { get; } = [];

    public ObservableCollection<ConsentItem> DayToDay { get; } = [];

    [ObservableProperty] bool _isReady;

    [ObservableProperty] bool _canEdit;

    [ObservableProperty] bool _isReloading;

    [ObservableProperty] string? _loadError;

    /// <summary>A problem the parent must know about — a save that did
    /// not land, or one that did and the server saw already expired.</summary>
    [ObservableProperty] string? _notice;

    [ObservableProperty] bool _noticeIsError;

    IEnumerable<ConsentItem> Items => Photos.Concat(DayToDay);

    /// <summary>
    /// Both stay false until the first read finishes.
    /// </summary>
    public bool ShowList => IsReady && LoadError is null;
    public bool ShowError => IsReady && LoadError is not null;
    public bool HasNotice => Notice is not null;

    /// <summary>The line under the heading — what the switches mean,
    /// said once rather than beside each question. Guardians and staff
    /// get different lines.</summary>
    public string Hint => CanEdit
        ? Loc.T("child-sec-care.consents.hint.guardian")
        : Loc.T("child-sec-care.consents.hint.staff");

    /// <summary>The photos heading, with the child's first name once it
    /// is known.</summary>
    public string PhotosHeading => _firstName.Length > 0
        ? Loc.T("child-sec-care.consents.group.photos", _firstName).ToUpper(Culture)
        : Loc.T("child-sec-care.consents.group.photos_anon").ToUpper(Culture);

    /// <summary>Counts for the summary; an unanswered question counts
    /// as a no.</summary>
    public int YesCount => Items.Count(i => i.IsYes);
    public int NoCount => Items.Count(i => i.IsNo || i.IsUnanswered);

    /// <summary>Answers that have run out and must be asked again; the
    /// chip shows only when there is at least one.</summary>
    public int AskAgainCount => Items.Count(i => i.IsExpired);
    public int UnansweredCount => Items.Count(i => i.IsUnanswered);

    public string YesText => Loc.T("child-sec-care.consents.summary.yes", YesCount);
    public string NoText => Loc.T("child-sec-care.consents.summary.no", NoCount);
    public string AskAgainText => Loc.T("child-sec-care.consents.summary.ask_again", AskAgainCount);
    public bool HasAskAgain => AskAgainCount > 0;

    /// <summary>A chip a record has none of hides. With nothing answered
    /// both go and <see cref="NoneAnsweredText"/> says it instead.</summary>
    public bool ShowYes => YesCount > 0 && !NoneAnswered;
    public bool ShowNo => NoCount > 0 && !NoneAnswered;

    /// <summary>Whether the list loaded and no question in it has been
    /// answered yet.</summary>
    public bool NoneAnswered => IsReady
        && LoadError is null
        && Items.Any()
        && Items.All(i => i.IsUnanswered);

    /// <summary>The line shown when nothing is answered — for staff it
    /// names the child when the name is known.</summary>
    public string NoneAnsweredText => CanEdit
        ? Loc.T("child-sec-care.consents.none.guardian")
        : _firstName.Length > 0
            ? Loc.T("child-sec-care.consents.none.staff", _firstName)
            : Loc.T("child-sec-care.consents.none.staff_anon");

    partial void OnIsReadyChanged(bool value) => RaiseSummary();

    partial void OnCanEditChanged(bool value) => RaiseSummary();

    partial void OnLoadErrorChanged(string? value) => RaiseSummary();

    partial void OnNoticeChanged(string? value) => OnPropertyChanged(nameof(HasNotice));

    /// <summary>
    /// These are computed with no notification of their own. Any change that can move them must
    /// call this, or the chips and texts go stale.
    /// </summary>
    void RaiseSummary()
    {
        foreach (var name in new[]
        {
            nameof(YesCount), nameof(NoCount),
            nameof(AskAgainCount), nameof(UnansweredCount),
            nameof(YesText), nameof(NoText),
            nameof(AskAgainText), nameof(HasAskAgain),
            nameof(ShowYes), nameof(ShowNo), nameof(NoneAnswered),
            nameof(NoneAnsweredText), nameof(ShowList), nameof(ShowError),
            nameof(Hint), nameof(PhotosHeading),
        })
            OnPropertyChanged(name);
    }

    public async Task LoadAsync(HubChild child)
    {
        _childId = child.Id;
        // Set before the first read, whose RaiseSummary updates the heading and staff line.
        _firstName = MorningNoteSectionViewModel.FirstNameOf(child);

        if (PageViewModel.DesignMode)
        {
            ApplyDesignData();
            return;
        }

        await ReadAsync();

        // Subscribed once, after the first load: changes to the child's
        // consents made elsewhere are re-read quietly. Released in Dispose.
        _live ??= CareLive.Watch<ConsentsSectionViewModel>(
            "consents", "child_consents", this,
            s => s.ReloadQuietAsync());
    }

    /// <summary>Reads the child's flags and their answers as one load —
    /// neither half is worth drawing without the other. A failure of
    /// either is a failure of both: half a section is worse than saying
    /// so.</summary>
    async Task ReadAsync()
    {
        try
        {
            // Both requests start before either is awaited. WhenAll rethrows if either throws, and
            // that lands in the catch as a failed load.
            var guardian = CareApi.IsGuardianAsync(_childId);
            var rows = CareApi.ConsentsAsync(_childId);
            await Task.WhenAll(guardian, rows);

            // A null guardian answer counts as not a guardian, so the section shows read-only. The
            // switches are laid out even when the answers failed, but ShowList stays false then.
            Build(guardian.Result ?? false);

            if (rows.Result is ApiResult<List<ChildConsentRow>>.Ok ok)
            {
                Fill(ok.Value);
                // Cleared so a successful Retry after a failure brings the list back.
                LoadError = null;
            }
            else
                LoadError = Loc.T("child-sec-care.consents.failed");
        }
        catch (Exception ex)
        {
            Log.Error("child-sec-care: consents load failed", ex);
            LoadError = Loc.T("child-sec-care.consents.failed");
        }

        // Set even after a failure, so ShowError can appear.
        IsReady = true;
        RaiseSummary();
    }

    /// <summary>Lays out one switch per question. Rebuilt only when the
    /// list is still empty or whether the user may edit has changed.</summary>
    void Build(bool canEdit)
    {
        // Skips the rebuild once switches exist and the edit right is unchanged, so a Retry or
        // reload keeps the same items and only their answers are refilled. A changed right
        // rebuilds, because each item takes canEdit when it is made.
        if (Photos.Count > 0 && canEdit == CanEdit) return;

        CanEdit = canEdit;
        Photos.Clear();
        DayToDay.Clear();

        foreach (var kind in ConsentKinds.Photos)
            Photos.Add(new ConsentItem(kind, canEdit, OnAnswer));
        foreach (var kind in ConsentKinds.DayToDay)
            DayToDay.Add(new ConsentItem(kind, canEdit, OnAnswer));
    }

    /// <summary>Puts the answers on the switches. When two rows share a
    /// kind, the first one returned is used.</summary>
    /// <param name="skipBusy">
    /// Set on a quiet reload: a switch that is still saving is left
    /// alone, because its own save result updates it.</param>
    void Fill(IEnumerable<ChildConsentRow> rows, bool skipBusy = false)
    {
        // Grouping first means duplicate kinds can't make ToDictionary throw. A kind with no row
        // gets null below.
        var byKind = rows.GroupBy(r => r.Kind).ToDictionary(g => g.Key, g => g.First());
        foreach (var item in Items)
        {
            // Its own save applies the server's row when it returns, which is newer than this
            // reload.
            if (skipBusy && item.IsBusy) continue;
            byKind.TryGetValue(item.Kind, out var row);
            item.Apply(row);
        }
        RaiseSummary();
    }

    /// <summary>Re-reads the answers after a live change, keeping the
    /// switches that are mid-save.</summary>
    async Task ReloadQuietAsync()
    {
        // Live changes that come before the first read, or without a child, are dropped.
        if (string.IsNullOrEmpty(_childId) || !IsReady) return;

        IsReloading = true;
        try
        {
            // A failed quiet reload changes nothing: the earlier answers and error state stay as
            // they were.
            if (await CareApi.ConsentsAsync(_childId) is ApiResult<List<ChildConsentRow>>.Ok ok)
            {
                Fill(ok.Value, skipBusy: true);
                LoadError = null;
            }
        }
        finally { IsReloading = false; }
    }

    [RelayCommand]
    async Task Retry()
    {
        IsReloading = true;
        try { await ReadAsync(); }
        finally { IsReloading = false; }
    }

    /// <summary>One save for one switch. The switch shows the new answer
    /// at once and goes back to the previous one if the save fails.</summary>
    async void OnAnswer(ConsentItem item, bool granted)
    {
        // Ignores presses from read-only viewers and a second press while the first save runs.
        // This is async void, so every failure must be caught below.
        if (!CanEdit || item.IsBusy) return;

        item.IsBusy = true;
        // Clears an earlier notice so it does not outlive this press.
        Notice = null;
        // Captured before the optimistic apply so a failure can restore it. It is null for a
        // question never answered.
        var before = item.Answer;

        // A new answer has no id yet; the row the server returns
        // replaces this one.
        var optimistic = new ChildConsentRow
        {
            Id = before?.Id,
            ChildId = _childId,
            Kind = item.Kind,
            Granted = granted,
            ExpiresAt = before?.ExpiresAt,
            Note = before?.Note,
        };

        item.Apply(optimistic);
        RaiseSummary();

        try
        {
            var saved = await CareApi.SetConsentAsync(_childId, item.Kind, granted);
            if (saved is ApiResult<ChildConsentRow>.Ok ok)
            {
                // What the server hands back, not echo of what was sent:
                // it is the only place a granted answer learns it had
                // already run out, and the switch should say so.
                var row = ok.Value ?? optimistic;
                item.Apply(row);

                // Warns only when the parent turned consent on and the server confirms a grant
                // that has already expired. NoticeIsError false marks it as a warning, not a
                // failed save.
                if (granted && row.Granted && row.Expired)
                {
                    Notice = Loc.T("child-sec-care.consents.saved_but_expired");
                    NoticeIsError = false;
                }
                else
                    Svc.Toast?.Show(Loc.T("child-sec-care.consents.saved", item.Question), ToastKind.Success);
            }
            else
            {
                item.Apply(before);
                // Names the problem rather than just saying it failed — a
                // parent on a poor connection needs to know what went wrong
                // before they press the switch again.
                var why = saved.ErrorMessage;
                Notice = !string.IsNullOrEmpty(why)
                    ? Loc.T("child-sec-care.consents.save_failed_because", why)
                    : Loc.T("child-sec-care.consents.save_failed");
                NoticeIsError = true;
            }
        }
        catch (Exception ex)
        {
            Log.Error("child-sec-care: saving a consent failed", ex);
            item.Apply(before);
            Notice = Loc.T("child-sec-care.consents.save_failed");
            NoticeIsError = true;
        }
        finally
        {
            // Clears busy whatever the outcome. A switch left busy would ignore presses, and quiet
            // reloads would skip it.
            item.IsBusy = false;
            RaiseSummary();
        }
    }

    /// <summary>
    /// Nulled so a second Dispose does nothing.
    /// </summary>
    public void Dispose() { _live?.Dispose(); _live = null; }

    void ApplyDesignData()
    {
        // In design mode, parents and external users get the editable switches.
        Build(Svc.Auth.IsParent || Svc.Auth.IsExternal);
        if (CareDesign.State == "error") LoadError = Loc.T("child-sec-care.consents.failed");
        else Fill(CareDesign.Consents(_childId));
        IsReady = true;
        RaiseSummary();
    }
}
