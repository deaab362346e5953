/*
 * Lets parents and external users send a data-rights request and follow the ones already sent.
 * Opening a right card starts a draft. Send builds the message through DataRightsThread from a new
 * reference, the details, the child flag and a due date counted from now; it posts the message as
 * a support message, reloads, and selects the new request by its reference. LoadAsync reads the
 * user's support thread, parses the requests out of it, rebuilds the rows against one shared time,
 * and keeps the selected request by its message id.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Brokers;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.DataRights;

/// <summary>
/// Data rights: ask for a copy of one's data, a correction, an erasure... Each request goes to
/// staff as a support message carrying a reference and a due date (one UK calendar month), and
/// its state is read back from the support thread.
/// </summary>
[NavFeature("data-rights", TitleKey = "data-rights.nav", Icon = "ShieldAccountOutline", Section = NavSection.Account, Order = 50,
    Roles = ["parent", "external"])]
public sealed partial class DataRightsPageViewModel : PageViewModel
{
    protected override string TitleKey => "data-rights.title";
    public override string? Subtitle => Loc.T("data-rights.subtitle");

    /// <summary>
    /// Built once, one card for each defined right, in the order of RightDefinition.All.
    /// </summary>
    public IReadOnlyList<RightCard> Rights { get; } = RightDefinition.All.Select(r => new RightCard(r)).ToList();

    public ObservableCollection<RequestRow> Requests { get; } = new();

    [ObservableProperty] private RequestRow? _selectedRequest;

    /// <summary>The right being asked for; null while no request is being written.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsComposing), nameof(ComposeTitle), nameof(ComposeDue))]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private RightCard? _composing;

    [ObservableProperty] private string _details = "";
    [ObservableProperty] private bool _aboutChild;

    /// <summary>
    /// Raising this disables Send while a message is going out, so it cannot be sent twice.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private bool _isSending;

    [ObservableProperty] private string? _sendError;

    public bool IsComposing => Composing is not null;
    /// <summary>
    /// A computed value, so LoadAsync raises its change notice by hand after rebuilding.
    /// </summary>
    public bool HasRequests => Requests.Count > 0;
    public string ComposeTitle => Composing?.Title ?? "";
    /// <summary>When a request sent now is due.</summary>
    public string ComposeDue => Loc.T("data-rights.compose.due", DataRightsThread.FormatDate(DataRightsThread.DueDate(DateTimeOffset.Now)));

    /// <summary>Staff answer in the support conversation, which is one tab away.</summary>
    public bool CanOpenSupport => true;

    [RelayCommand]
    private void Open(RightCard card)
    {
        // Opening a card clears the details, child flag and error from any earlier draft.
        Composing = card;
        Details = "";
        AboutChild = false;
        SendError = null;
    }

    /// <summary>
    /// Clearing Composing also hides the editor and disables Send; the details are reset when the
    /// next card opens.
    /// </summary>
    [RelayCommand]
    private void CancelCompose() => Composing = null;

    [RelayCommand]
    private void OpenSupport() => Nav.GoTo("support");

    public void ReferenceCopied() => Toast.Show(Loc.T("data-rights.ref_copied"), ToastKind.Success);

    private bool CanSend() => Composing is not null && !IsSending;

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task Send()
    {
        // Reads the right again from Composing, since the command carries no argument.
        if (Composing?.Right is not { } right) return;
        IsSending = true;
        SendError = null;
        try
        {
            var reference = DataRightsThread.NewReference(right);
            // The due date is worked out again at send time, so it can differ from the ComposeDue
            // text if the page stayed open past midnight.
            var due = DataRightsThread.DueDate(DateTimeOffset.Now);
            var body = DataRightsThread.BuildMessage(right, reference, Details, AboutChild, due);
            var result = await Manage.CallAsync<OkResponse>("support.send", new { body });
            // Only an Ok reply whose body says Ok counts; the error text comes from the body
            // first, then the transport, then a generic message.
            if (result is not ApiResult<OkResponse>.Ok { Value.Ok: true })
            {
                SendError = result.ValueOrDefault?.Error ?? result.ErrorMessage ?? Loc.T("data-rights.send_failed");
                // The draft stays open after a failure, so the user can retry.
                return;
            }
            Composing = null;
            Toast.Show(Loc.T("data-rights.sent", reference, DataRightsThread.FormatDate(due)), ToastKind.Success);
            await LoadAsync();
            // Selects the new request if the reloaded thread already holds its reference;
            // otherwise the selection set by LoadAsync stays.
            SelectedRequest = Requests.FirstOrDefault(r => r.Reference == reference) ?? SelectedRequest;
        }
        finally { IsSending = false; }
    }

    protected override async Task LoadAsync()
    {
        var result = await Manage.CallAsync<SupportMineResponse>("support.mine");
        // A failed read keeps the rows already shown.
        if (result is not ApiResult<SupportMineResponse>.Ok ok)
        {
            ErrorMessage = result.ErrorMessage;
            return;
        }
        ErrorMessage = null;
        // The selection is kept by message id, because the rows are rebuilt as new objects.
        var keep = SelectedRequest?.Source.MessageId;
        // Every row is judged against the same instant, so their states are worked out from one
        // moment.
        var now = DateTimeOffset.Now;
        Requests.Clear();
        foreach (var r in DataRightsThread.Parse(ok.Value)) Requests.Add(new RequestRow(r, now));
        SelectedRequest = Requests.FirstOrDefault(r => r.Source.MessageId == keep) ?? Requests.FirstOrDefault();
        OnPropertyChanged(nameof(HasRequests));
    }
}
