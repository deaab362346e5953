/*
 * Loads pending and decided staff absence requests from the hr-actions broker in parallel and
 * shows each list on its own, so a failure in one only sets that list's error. Each HrAbsenceRow
 * holds the request's display text plus the editable Note, Error and IsBusy used by the decision
 * buttons. Approve, ApproveWithGuidance and Deny end in DecideAsync, which posts the decision with
 * the trimmed note and reloads both lists on success; Delete works the same way. While the page is
 * active, a realtime subscription on absence_requests triggers refreshes, and a property-change
 * override keeps the empty-state and caption flags current.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Brokers;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Features.Staff.Absence;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Hr.Absence;

/// <summary>
/// Absence approvals: the staff absence requests waiting for a decision and those already
/// decided, through the <c>hr-actions</c> function (<c>list-absence</c>, <c>list-absence-history</c>,
/// <c>decide-absence</c>, <c>delete-absence</c>). A request is approved, approved with guidance (a
/// note the requester reads) or denied; an admin may delete a decided one.
/// </summary>
[NavFeature("absence-approvals", TitleKey = "hr-absence.nav", Icon = "CalendarCheckOutline",
    Section = NavSection.People, Order = 30, Roles = new[] { "hr", "admin" })]
public sealed partial class HrAbsenceViewModel : PageViewModel
{
    private static Broker HrActions => new(Api, "hr-actions");
    // Set only between OnActivated and OnDeactivated. A non-null value means the subscription is
    // live, so activating twice does not subscribe twice.
    private IDisposable? _live;

    protected override string TitleKey => "hr-absence.title";
    public override string Subtitle => Loc.T("hr-absence.subtitle");

    public ObservableCollection<HrAbsenceRow> Pending { get; } = new();
    public ObservableCollection<HrAbsenceRow> History { get; } = new();

    [ObservableProperty] private string? _historyError;

    public bool HasPending => Pending.Count > 0;
    // Empty-state flags stay false while loading or when their own list failed, so the empty
    // message never shows alongside loading or an error.
    public bool ShowNoPending => !IsLoading && ErrorMessage is null && Pending.Count == 0;
    public bool HasHistory => History.Count > 0;
    public bool ShowNoHistory => !IsLoading && HistoryError is null && History.Count == 0;
    // A count of one picks the singular key; zero and two or more use the plural one.
    public string PendingCaption => Loc.T(Pending.Count == 1 ? "hr-absence.pending.count_one" : "hr-absence.pending.count", Pending.Count);

    /// <summary>Only an admin deletes requests.</summary>
    public bool CanDelete => Auth.IsAdmin;

    protected override async Task LoadAsync()
    {
        var pendingTask = HrActions.CallAsync<HrAbsenceList>("list-absence");
        var historyTask = HrActions.CallAsync<HrAbsenceList>("list-absence-history");
        await Task.WhenAll(pendingTask, historyTask);

        // ErrorMessage covers only the pending list. History failures go to HistoryError, so a
        // failed history load does not hide the pending requests.
        if (pendingTask.Result.ValueOrDefault is not { } pending)
        {
            ErrorMessage = pendingTask.Result.ErrorMessage ?? Loc.T("common.load_failed");
        }
        else
        {
            ErrorMessage = null;
            // Oldest request first. A request without CreatedAt sorts last because it stands in as
            // DateTimeOffset.MaxValue.
            Fill(Pending, pending.Requests.OrderBy(r => r.CreatedAt ?? DateTimeOffset.MaxValue));
        }
        if (historyTask.Result.ValueOrDefault is not { } history)
        {
            HistoryError = historyTask.Result.ErrorMessage ?? Loc.T("common.load_failed");
        }
        else
        {
            HistoryError = null;
            // Most recently decided first, falling back to the request time; a request with
            // neither sorts last.
            Fill(History, history.Requests.OrderByDescending(r => r.DecidedAt ?? r.CreatedAt ?? DateTimeOffset.MinValue));
        }
        // Refilling the collections does not raise the computed flags, so they are raised by hand
        // once both lists are rebuilt.
        Notify();
    }

    private static void Fill(ObservableCollection<HrAbsenceRow> target, IEnumerable<HrAbsenceRequest> rows)
    {
        target.Clear();
        foreach (var r in rows) target.Add(new HrAbsenceRow(r));
    }

    private void Notify()
    {
        OnPropertyChanged(nameof(HasPending));
        OnPropertyChanged(nameof(ShowNoPending));
        OnPropertyChanged(nameof(HasHistory));
        OnPropertyChanged(nameof(ShowNoHistory));
        OnPropertyChanged(nameof(PendingCaption));
        OnPropertyChanged(nameof(CanDelete));
    }

    [RelayCommand]
    private Task Approve(HrAbsenceRow row) => DecideAsync(row, "approved");

    /// <summary>Approves with the note HR wrote, which the requester reads as guidance.</summary>
    [RelayCommand]
    private Task ApproveWithGuidance(HrAbsenceRow row)
    {
        // Guidance approval needs a non-blank note; without one the row shows an error and nothing
        // is sent.
        if (string.IsNullOrWhiteSpace(row.Note))
        {
            row.Error = Loc.T("hr-absence.guidance_needed");
            return Task.CompletedTask;
        }
        return DecideAsync(row, "approved_with_guidance");
    }

    [RelayCommand]
    private async Task Deny(HrAbsenceRow row)
    {
        if (!await Dialogs.ConfirmAsync(Loc.T("hr-absence.deny.title"), Loc.T("hr-absence.deny.body", row.Name, row.PeriodText),
                Loc.T("hr-absence.deny.confirm"), Loc.T("common.cancel"), destructive: true)) return;
        await DecideAsync(row, "denied");
    }

    private async Task DecideAsync(HrAbsenceRow row, string status)
    {
        // A second click while this row's call is still running is ignored.
        if (row.IsBusy) return;
        row.Error = null;
        row.IsBusy = true;
        try
        {
            // A blank note is sent as null and any other note is trimmed, so whitespace alone
            // never reaches the broker as guidance.
            var note = string.IsNullOrWhiteSpace(row.Note) ? null : row.Note.Trim();
            var r = await HrActions.CallAsync<OkResponse>("decide-absence", new { id = row.Id, status, guidanceNote = note });
            // Only an answer with Ok true counts as success. The broker's own error text is
            // preferred, then the transport error, then a generic message.
            if (r.ValueOrDefault is not { Ok: true })
            {
                row.Error = r.ValueOrDefault?.Error ?? r.ErrorMessage ?? Loc.T("hr-absence.decide_failed");
                return;
            }
            Toast.Show(Loc.T("hr-absence.decided." + status, row.Name), ToastKind.Success);
            // Reloading rebuilds both lists from the broker and replaces this row object.
            await LoadAsync();
        }
        finally { row.IsBusy = false; }
    }

    [RelayCommand]
    private async Task Delete(HrAbsenceRow row)
    {
        // The admin check is repeated here, so running the command directly as a non-admin does
        // nothing.
        if (!CanDelete || row is null) return;
        if (!await Dialogs.ConfirmAsync(Loc.T("hr-absence.delete.title"), Loc.T("hr-absence.delete.body", row.Name, row.PeriodText),
                Loc.T("hr-absence.delete.confirm"), Loc.T("common.cancel"), destructive: true)) return;
        var r = await HrActions.CallAsync<OkResponse>("delete-absence", new { id = row.Id });
        if (r.ValueOrDefault is not { Ok: true })
        {
            // A failed delete is reported by toast, with the same preference for the broker's own
            // error text.
            Toast.Show(r.ValueOrDefault?.Error ?? r.ErrorMessage ?? Loc.T("hr-absence.delete_failed"), ToastKind.Error);
            return;
        }
        Toast.Show(Loc.T("hr-absence.deleted"), ToastKind.Success);
        await LoadAsync();
    }

    public override void OnActivated()
    {
        if (DesignMode) return;
        // The callback is posted to the UI thread and skipped while a load is running, so a change
        // that arrives mid-load does not start a second load.
        _live ??= Realtime.Subscribe("absence_requests", () =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => { if (!IsLoading) RefreshCommand.Execute(null); }));
    }

    public override void OnDeactivated() { _live?.Dispose(); _live = null; }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Changes to loading and error state alter the empty-state flags, so the computed
        // properties are raised again. Notify raises none of these three names, so this does not
        // recurse.
        if (e.PropertyName is nameof(IsLoading) or nameof(ErrorMessage) or nameof(HistoryError)) Notify();
    }
}

/// <summary><c>list-absence</c> / <c>list-absence-history</c>: <c>{requests:[...]}</c>.</summary>
public sealed class HrAbsenceList
{
    public List<HrAbsenceRequest> Requests { get; set; } = new();
}

/// <summary>One request as <c>hr-actions</c> answers it (camelCase).</summary>
public sealed class HrAbsenceRequest
{
    public string Id { get; set; } = "";
    public string? StaffId { get; set; }
    public string? StaffName { get; set; }
    public string? Type { get; set; }
    public string? Status { get; set; }
    public string? StartDate { get; set; }
    public string? EndDate { get; set; }
    public int? SickDays { get; set; }
    public string? Reason { get; set; }
    public string? GuidanceNote { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }
    public DateTimeOffset? DecidedAt { get; set; }
}

/// <summary>One request on the page: who, what kind, when, why, where it stands; HR's note while deciding.</summary>
public sealed partial class HrAbsenceRow : ObservableObject
{
    public HrAbsenceRow(HrAbsenceRequest r)
    {
        Id = r.Id;
        Name = string.IsNullOrWhiteSpace(r.StaffName) ? Loc.T("hr-absence.unnamed") : r.StaffName.Trim();
        var (label, icon) = AbsenceKind.Describe(r.Type);
        TypeText = Loc.T(label);
        Icon = icon;
        var start = AbsenceRow.Parse(r.StartDate);
        // A missing end date makes the request a single day on its start date.
        var end = AbsenceRow.Parse(r.EndDate) ?? start;
        var days = AbsenceRow.DaysOf(new AbsenceRequest { StartDate = r.StartDate, EndDate = r.EndDate, SickDays = r.SickDays });
        // No start date shows a no-dates text, equal start and end dates show one date, and
        // otherwise a range with an en dash is shown.
        var dates = start is null ? Loc.T("staff-absence.list.no_dates")
            : start == end ? Formats.Date(start.Value) : $"{Formats.Date(start.Value)} – {Formats.Date(end!.Value)}";
        // The day count from AbsenceRow.DaysOf picks the singular key when it is exactly one.
        PeriodText = Loc.T(days == 1 ? "hr-absence.period_one" : "hr-absence.period", dates, days);
        Reason = r.Reason?.Trim() ?? "";
        // Reasons over 60 characters are cut to 57 characters, trailing spaces trimmed, plus "…".
        // An 80-character reason becomes 57 characters and an ellipsis; a 60-character reason
        // stays whole.
        ReasonShort = Reason.Length > 60 ? Reason[..57].TrimEnd() + "…" : Reason;
        Guidance = string.IsNullOrWhiteSpace(r.GuidanceNote) ? null : r.GuidanceNote.Trim();
        // A missing status counts as pending. An unknown status gets the generic status text, and
        // IsPending, IsApproved and IsRejected are all false for it.
        Status = r.Status ?? "pending";
        StatusText = Status switch
        {
            "approved" => Loc.T("staff-absence.status.approved"),
            "approved_with_guidance" => Loc.T("staff-absence.status.guidance"),
            "denied" => Loc.T("staff-absence.status.denied"),
            "pending" => Loc.T("staff-absence.status.pending"),
            _ => Loc.T("staff-absence.status.other"),
        };
        Asked = r.CreatedAt is { } c ? Loc.T("staff-absence.list.submitted", Formats.Date(c)) : "";
        DecidedText = r.DecidedAt is { } d ? Formats.Date(d) : "—";
    }

    public string Id { get; }
    public string Name { get; }
    public string TypeText { get; }
    public MaterialIconKind Icon { get; }
    public string PeriodText { get; }
    public string Reason { get; }
    public string ReasonShort { get; }
    public bool HasReason => Reason.Length > 0;
    public string? Guidance { get; }
    public bool HasGuidance => Guidance is not null;
    public string Status { get; }
    public string StatusText { get; }
    public string Asked { get; }
    public string DecidedText { get; }

    public bool IsPending => Status == "pending";
    public bool IsApproved => Status is "approved" or "approved_with_guidance";
    public bool IsRejected => Status == "denied";

    /// <summary>HR's note to the requester: the guidance of an approval, or why it was denied.</summary>
    [ObservableProperty] private string _note = "";
    /// <summary>
    /// Setting Error also raises HasError, so bindings on HasError update along with it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))] private string? _error;
    [ObservableProperty] private bool _isBusy;
    public bool HasError => Error is not null;
}
