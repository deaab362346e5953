using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Support.Inbox;

/// <summary>The staff side of support: the conversations (open, closed or all) with their unread
/// counts on the left, the chosen one open on the right. Each opened conversation keeps its pane
/// (<see cref="InboxThread"/>), draft and transcript while the page lives.</summary>
[NavFeature("support-inbox", TitleKey = "support-inbox.nav", Icon = "Lifebuoy", Section = NavSection.Communication, Order = 30,
    Roles = ["admin", "support", "hr", "staff"])]
public sealed partial class SupportInboxViewModel : PageViewModel
{
    private List<ConversationItem> _all = new();
    private readonly Dictionary<string, InboxThread> _threads = new();

    protected override string TitleKey => "support-inbox.title";

    public override string? Subtitle => Loc.T("support-inbox.subtitle", _all.Count, _all.Sum(c => c.Unread));

    public ObservableCollection<ConversationItem> Conversations { get; } = new();

    /// <summary>open, closed or all: asked of the server.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FilterOpen), nameof(FilterClosed), nameof(FilterAll))]
    private string _filter = "open";

    /// <summary>Searches the listed names and last messages.</summary>
    [ObservableProperty] private string _query = "";

    [ObservableProperty] private ConversationItem? _selected;
    [ObservableProperty] private InboxThread? _activeThread;

    public bool FilterOpen => Filter == "open";
    public bool FilterClosed => Filter == "closed";
    public bool FilterAll => Filter == "all";

    [RelayCommand]
    private void SetFilter(string filter) => Filter = filter;

    partial void OnFilterChanged(string value) => RefreshCommand.Execute(null);

    partial void OnQueryChanged(string value) => ApplyFilter();

    partial void OnSelectedChanged(ConversationItem? value)
    {
        if (value is null) return;
        if (_threads.TryGetValue(value.Id, out var known))
        {
            ActiveThread = known;
            _ = known.LoadAsync(silent: true);
            return;
        }
        var thread = new InboxThread(this, value, "");
        _threads[value.Id] = thread;
        ActiveThread = thread;
        _ = thread.LoadAsync(silent: false);
    }

    protected override async Task LoadAsync()
    {
        var result = await Manage.CallAsync<InboxListResponse>("support.list", new { filter = Filter });
        if (result is not ApiResult<InboxListResponse>.Ok ok)
        {
            ErrorMessage = result.ErrorMessage;
            return;
        }
        ErrorMessage = null;
        _all = ok.Value.Conversations;
        IsEmpty = _all.Count == 0;
        OnPropertyChanged(nameof(Subtitle));
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        var keep = Selected?.Id;
        var q = Query.Trim();
        Conversations.Clear();
        foreach (var c in _all)
            if (q.Length == 0 || c.DisplayName.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || (c.LastMessage?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false))
                Conversations.Add(c);
        // The list holds new rows after a reload; the open conversation stays chosen.
        var again = Conversations.FirstOrDefault(c => c.Id == keep);
        if (again is not null && !ReferenceEquals(again, Selected)) Selected = again;
    }

    /// <summary>The open pane read its thread: the row has nothing unread any more.</summary>
    internal void OnThreadRead(string conversationId)
    {
        if (_all.FirstOrDefault(c => c.Id == conversationId) is { } row) row.Unread = 0;
        OnPropertyChanged(nameof(Subtitle));
    }

    /// <summary>A reply or a close in a pane: the row follows.</summary>
    internal void OnThreadChanged(string conversationId, string? lastMessage = null, string? status = null)
    {
        if (_all.FirstOrDefault(c => c.Id == conversationId) is not { } row) return;
        if (lastMessage is not null)
        {
            row.LastMessage = lastMessage;
            row.LastMessageAt = DateTimeOffset.UtcNow.ToString("o");
        }
        if (status is not null) row.Status = status;
    }
}
