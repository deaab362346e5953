using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Brokers;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Support.Inbox;

/// <summary>
/// One conversation open as a pane. It keeps its own draft and transcript, and is
/// shown or hidden rather than fetched and built again.
/// </summary>
public sealed partial class InboxThread : ObservableObject
{
    private readonly SupportInboxViewModel _owner;
    private string _signature = "";

    /// <summary>
    /// Set when the pane is closed. A load already in flight still finishes; this pane
    /// simply stops writing into nothing.
    /// </summary>
    private bool _detached;

    public InboxThread(SupportInboxViewModel owner, ConversationItem row, string? draft)
    {
        _owner = owner;
        ConversationId = row.Id;
        _name = row.DisplayName;
        _email = row.Email;
        _subject = row.Subject;
        _status = row.Status;
        _isGuest = row.IsGuest;
        _draft = draft!;
        // Texting defaults on for account holders and off for guests.
        _notify = !row.IsGuest;
    }

    public string ConversationId { get; }

    // The colour of a face and the word on it. `Tone` hashes the conversation and the
    // name, so a person keeps their colour across refreshes.
    public string Initials => InboxFormat.Initials(Name);
    public string FirstName => InboxFormat.FirstName(Name);
    private int ToneIndex => InboxFormat.Tone(ConversationId + Name);
    public bool Tone0 => ToneIndex == 0;
    public bool Tone1 => ToneIndex == 1;
    public bool Tone2 => ToneIndex == 2;
    public bool Tone3 => ToneIndex == 3;

    public bool HasSubject => !string.IsNullOrWhiteSpace(Subject);
    public string SubjectLine => Loc.T("support-inbox.thread.subject", Subject ?? "");

    /// <summary>
    /// A closed conversation is read-only.
    /// </summary>
    public bool IsClosed => string.Equals(Status, "closed", StringComparison.OrdinalIgnoreCase);

    public bool IsPending => string.Equals(Status, "pending", StringComparison.OrdinalIgnoreCase);
    public bool CanClose => !IsClosed && !IsClosing;

    /// <summary>
    /// A guest wrote in without an account, so there is nothing to text. The toggle is
    /// hidden.
    /// </summary>
    public bool CanNotify => !IsGuest;

    public string ComposerWatermark => Loc.T("support-inbox.composer.watermark", FirstName);

    private List<InboxMessageDto> _messages = new();

    /// <summary>
    /// Fires whenever the transcript is rebuilt, with whether the rebuild came from this
    /// pane's own reply.
    /// </summary>
    public event Action<bool>? MessagesReplaced;

    internal void Detach()
    {
        _detached = true;
    }

    public string? EmailText => string.IsNullOrWhiteSpace(Email) ? Loc.T("support-inbox.thread.no_email") : Email;
    public string? PhoneText => string.IsNullOrWhiteSpace(Phone) ? Loc.T("support-inbox.thread.no_mobile") : Phone;

    public bool HasLoadError => LoadError != null;
    public bool ShowLoading => IsLoading && Entries.Count == 0;
    public bool ShowEmpty => !IsLoading && LoadError == null && Entries.Count == 0;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Initials), nameof(FirstName), nameof(ComposerWatermark),
        nameof(Tone0), nameof(Tone1), nameof(Tone2), nameof(Tone3))]
    private string _name;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(EmailText))]
    private string? _email;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PhoneText))]
    private string? _phone;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSubject), nameof(SubjectLine))]
    private string? _subject;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsClosed), nameof(IsPending), nameof(CanClose))]
    private string _status;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanNotify))]
    private bool _isGuest;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowEmpty))] private IReadOnlyList<object> _entries = Array.Empty<object>();
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowEmpty), nameof(ShowLoading))] private bool _isLoading = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowEmpty), nameof(HasLoadError))] private string? _loadError;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))] private string _draft;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))] private bool _isSending;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanClose))] private bool _isClosing;
    [ObservableProperty] private bool _notify;

    [RelayCommand] private Task Retry() => LoadAsync(false);

    /// <summary>
    /// Pulls this pane's own thread. A silent load keeps what is shown if it fails and
    /// there is already a transcript.
    /// </summary>
    public async Task LoadAsync(bool silent)
    {
        if (PageViewModel.DesignMode) return;

        if (!silent)
        {
            IsLoading = true;
            LoadError = null;
        }

        var result = await Manage.CallAsync<InboxThreadResponse>("support.thread", new ConversationRequest(ConversationId));
        // Checked after the await, because the pane may have been closed while the call was out.
        if (_detached) return;

        switch (result)
        {
            case ApiResult<InboxThreadResponse>.Ok ok:
                Apply(ok.Value);
                LoadError = null;
                _owner.OnThreadRead(ConversationId);
                break;
            default:
                // A failed silent poll over a shown transcript leaves `LoadError` as it was and
                // keeps the old rows. The error shows only when there is nothing else to show.
                if (!silent || Entries.Count == 0)
                    LoadError = result.ErrorMessage ?? Loc.T("support-inbox.thread.load_failed");
                break;
        }

        // Reached on success and failure alike, silent or not.
        IsLoading = false;
    }

    /// <summary>
    /// Fills this pane from its own thread record. An unchanged poll leaves the rendered
    /// rows alone.
    /// </summary>
    public void Apply(InboxThreadResponse t)
    {
        var conv = t.Conversation;
        if (conv != null)
        {
            // A missing user id counts as a guest even when the flag says otherwise.
            IsGuest = conv.IsGuest == true || string.IsNullOrEmpty(conv.UserId);
            if (!string.IsNullOrWhiteSpace(conv.Status))
                Status = conv.Status!.Trim().ToLowerInvariant();
            Subject = string.IsNullOrWhiteSpace(conv.Subject) ? Subject : conv.Subject!.Trim();
            // The conversation's address only fills a blank. The person record below overrides it.
            if (string.IsNullOrWhiteSpace(Email))
                Email = conv.GuestEmail ?? conv.Email;
        }
        var person = t.Person;
        if (person != null)
        {
            var name = InboxFormat.CleanName(person.FullName, IsGuest);
            if (!string.IsNullOrWhiteSpace(name)) Name = name;
            if (!string.IsNullOrWhiteSpace(person.Email)) Email = person.Email;
            // The phone is cleared, not kept, when the person record has none.
            Phone = string.IsNullOrWhiteSpace(person.PhoneNumber) ? null : person.PhoneNumber;
        }
        SetMessages(t.Messages ?? new List<InboxMessageDto>());
    }

    /// <summary>
    /// Rebuilds the transcript, putting a date line wherever the day changes — which is
    /// what tells people a conversation spans several days rather than all landing
    /// today.
    /// </summary>
    public void SetMessages(List<InboxMessageDto> messages, bool ownReply = false)
    {
        var ordered = messages
            .Where(m => !string.IsNullOrWhiteSpace(m.Body))
            .OrderBy(m => InboxFormat.Parse(m.CreatedAt) ?? DateTimeOffset.MinValue)
            .ToList();
        _messages = ordered;

        var signature = string.Join('|', ordered.Select(m => m.Id + (string.IsNullOrEmpty(m.ReadAt) ? "" : "r")));
        // An unchanged poll returns here without touching the rendered rows, though `_messages`
        // above is already replaced. The key is each id plus an "r" once read, so ids a and b with
        // only b read give "a|br". An empty transcript always rebuilds.
        if (signature == _signature && Entries.Count > 0) return;
        _signature = signature;

        // Taken once so every date line in one rebuild is labelled against the same day.
        var today = DateTimeOffset.Now;
        var entries = new List<object>(ordered.Count + 4);
        DateTime? shown = null;
        foreach (var m in ordered)
        {
            var entry = new InboxMessageEntry(m);
            var day = entry.At?.Date;
            // A message with no readable time adds no date line and does not reset `shown`, so it
            // sits under whatever date line came before it.
            if (day is { } d && shown != d)
            {
                entries.Add(new InboxDayEntry(InboxFormat.Day(d, today)));
                shown = d;
            }
            entries.Add(entry);
        }

        // This fires before `Entries` is assigned, so handlers run while the old rows are still
        // bound.
        MessagesReplaced?.Invoke(ownReply);
        Entries = entries;
    }

    private bool CanSend() => !IsSending && !string.IsNullOrWhiteSpace(Draft);

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task Send()
    {
        var body = Draft.Trim();
        // Kept even with `CanSend`, since the draft is trimmed here and the command can be run
        // directly.
        if (body.Length == 0) return;
        if (IsSending || (PageViewModel.DesignMode)) return;

        IsSending = true;
        // `IsGuest` can change after construction through `Apply`, while `Notify` keeps its
        // starting value. So guests are excluded again here.
        var notify = !IsGuest && Notify;
        var result = await Manage.CallAsync<InboxReplyResponse>("support.reply",
            new ReplyRequest(ConversationId, body, notify));
        // Reset before the result is checked, so a failed reply can be retried.
        IsSending = false;

        if (result is not ApiResult<InboxReplyResponse>.Ok ok)
        {
            Toast.Show(result.ErrorMessage ?? Loc.T("support-inbox.reply.failed"), ToastKind.Error);
            return;
        }

        // Cleared only after success, so a failed reply keeps the typed text.
        Draft = "";

        // Take the confirmed copy from the reply; fall back to one built from the draft
        // if the server ever returns nothing, so the transcript never silently drops it.
        var sent = ok.Value.Message ?? new InboxMessageDto
        {
            Id = "local-" + Guid.NewGuid().ToString("N"),
            Body = body,
            FromStaff = true,
            CreatedAt = DateTimeOffset.UtcNow.ToString("o"),
        };
        // Any copy with the same id, already brought in by a poll, is removed first so the reply
        // is not listed twice.
        SetMessages(_messages.Where(m => m.Id != sent.Id).Append(sent).ToList(), ownReply: true);

        if (IsGuest)
            Toast.Show(Loc.T("support-inbox.reply.guest"), ToastKind.Success);
        else if (!notify)
            Toast.Show(Loc.T("support-inbox.reply.sent"), ToastKind.Success);
        else if (ok.Value.SmsWasSent)
            Toast.Show(Loc.T("support-inbox.reply.texted"), ToastKind.Success);
        else
            Toast.Show(Loc.T("support-inbox.reply.no_text"), ToastKind.Warning);

        _owner.OnThreadChanged(ConversationId, lastMessage: body);
    }

    [RelayCommand]
    private async Task CloseConversation()
    {
        // The `IsClosing` guard keeps a second click from sending another close while one is out.
        if (IsClosed || IsClosing || PageViewModel.DesignMode) return;
        if (!await Dialogs.ConfirmAsync(Loc.T("support-inbox.close.title"),
                Loc.T("support-inbox.close.body", FirstName),
                Loc.T("support-inbox.close.confirm"), Loc.T("support-inbox.close.cancel"), destructive: true))
            return;

        // Asked about now: the confirmation may come back after the pane was shut.
        if (_detached) return;

        IsClosing = true;
        var result = await Manage.CallAsync<OkResponse>("support.close",
            new ConversationRequest(ConversationId));
        IsClosing = false;

        if (result is ApiResult<OkResponse>.Ok)
        {
            // Set locally rather than reloaded, which also clears `CanClose` and makes the pane
            // read-only.
            Status = "closed";
            Toast.Show(Loc.T("support-inbox.close.done"), ToastKind.Success);
            _owner.OnThreadChanged(ConversationId, status: Status);
        }
        else
        {
            Toast.Show(result.ErrorMessage ?? Loc.T("support-inbox.close.failed"), ToastKind.Error);
        }
    }
}
