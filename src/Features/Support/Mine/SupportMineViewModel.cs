using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Brokers;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Features.DataRights;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Support.Mine;

/// <summary>
/// The signed-in person's own conversation with staff (the shell's Support tab): the messages,
/// a composer, and the staff's replies as they arrive. Staff-type accounts get the inbox on this
/// tab instead (see ShellViewModel).
/// </summary>
[NavFeature("support", TitleKey = "support-mine.nav", Icon = "Lifebuoy", Section = NavSection.Communication, Order = 20)]
public sealed partial class SupportMineViewModel : PageViewModel
{
    private IDisposable? _live;

    protected override string TitleKey => "support-mine.title";
    public override string? Subtitle => Loc.T(IsClosed ? "support-mine.subtitle_closed" : "support-mine.subtitle");

    public ObservableCollection<SupportChatMessage> Messages { get; } = new();

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private string _draft = "";

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private bool _isSending;

    [ObservableProperty] private bool _isClosed;

    /// <summary>Asks the view to scroll to the newest message; true scrolls even when the
    /// reader has scrolled up.</summary>
    public event Action<bool>? ScrollToEndRequested;

    public event Action? FocusComposerRequested;

    partial void OnIsClosedChanged(bool value) => OnPropertyChanged(nameof(Subtitle));

    /// <summary>The view is on screen: hear new messages as they are written.</summary>
    public void Activate(Func<bool> isWindowActive)
    {
        if (DesignMode || _live is not null) return;
        _live = Realtime.Subscribe("support_messages", () => Dispatcher.UIThread.Post(() => _ = ReloadAsync()));
    }

    public void Deactivate()
    {
        _live?.Dispose();
        _live = null;
    }

    /// <summary>Coming back to the window catches up on anything missed.</summary>
    public void OnWindowActivated() => _ = ReloadAsync();

    protected override Task LoadAsync() => ReloadAsync();

    private async Task ReloadAsync()
    {
        var result = await Manage.CallAsync<SupportMineResponse>("support.mine");
        if (result is not ApiResult<SupportMineResponse>.Ok ok)
        {
            if (Messages.Count == 0) ErrorMessage = result.ErrorMessage;
            return;
        }
        ErrorMessage = null;
        IsClosed = ok.Value.Conversation?.IsClosed ?? false;
        var list = ok.Value.Messages.Where(m => !string.IsNullOrWhiteSpace(m.Body))
            .OrderBy(m => DataRightsThread.ParseTime(m.CreatedAt) ?? DateTimeOffset.MinValue)
            .Select(m => new SupportChatMessage(m)).ToList();
        IsEmpty = list.Count == 0;
        // An unchanged thread leaves the shown messages alone.
        if (list.Select(m => m.Key).SequenceEqual(Messages.Select(m => m.Key))) return;
        Messages.Clear();
        foreach (var m in list) Messages.Add(m);
        ScrollToEndRequested?.Invoke(false);
    }

    private bool CanSend() => !IsSending && !string.IsNullOrWhiteSpace(Draft);

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task Send()
    {
        var body = Draft.Trim();
        IsSending = true;
        try
        {
            var result = await Manage.CallAsync<OkResponse>("support.send", new { body });
            if (result is not ApiResult<OkResponse>.Ok { Value.Ok: true })
            {
                Toast.Show(result.ValueOrDefault?.Error ?? result.ErrorMessage ?? Loc.T("support-mine.send_failed"), ToastKind.Error);
                return;
            }
            Draft = "";
        }
        finally { IsSending = false; }
        await ReloadAsync();
        ScrollToEndRequested?.Invoke(true);
        FocusComposerRequested?.Invoke();
    }
}

/// <summary>One message of the person's own conversation.</summary>
public sealed class SupportChatMessage(SupportMineMessage m)
{
    public string Id => m.Id;
    public string Body => m.Body ?? "";
    public bool FromStaff => m.FromStaff;
    public bool IsMine => !m.FromStaff;
    /// <summary>Staff have read one of my messages.</summary>
    public bool IsRead => IsMine && !string.IsNullOrEmpty(m.ReadAt);
    public string TimeText => DataRightsThread.ParseTime(m.CreatedAt) is { } at
        ? at.ToLocalTime().ToString(at.ToLocalTime().Date == DateTime.Today ? "HH:mm" : "d MMM HH:mm", CultureInfo.CurrentCulture)
        : "";
    internal string Key => m.Id + (IsRead ? "r" : "");
}
