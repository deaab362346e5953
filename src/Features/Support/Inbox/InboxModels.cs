using System.Globalization;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Support.Inbox;

/// <summary>One conversation in the inbox list, as <c>support.list</c> gives it.</summary>
public sealed partial class ConversationItem : ObservableObject
{
    public string Id { get; set; } = "";
    [JsonPropertyName("name")] public string DisplayName { get; set; } = "";
    public string? Email { get; set; }
    public string? Subject { get; set; }
    public bool IsGuest { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsClosed))] private string _status = "open";
    [ObservableProperty] private string? _lastMessage;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasUnread))] private int _unread;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(WhenText))] private string? _lastMessageAt;

    public bool HasUnread => Unread > 0;
    public bool IsClosed => string.Equals(Status, "closed", StringComparison.OrdinalIgnoreCase);
    public string Initials => InboxFormat.Initials(DisplayName);
    /// <summary>The time today, else the day of the last message.</summary>
    public string WhenText => InboxFormat.Parse(LastMessageAt)?.ToLocalTime() is not { } at ? ""
        : at.Date == DateTime.Today ? at.ToString("HH:mm", CultureInfo.CurrentCulture) : InboxFormat.Day(at.Date, DateTimeOffset.Now);
}

public sealed class InboxListResponse
{
    public List<ConversationItem> Conversations { get; set; } = new();
}

/// <summary><c>support.thread</c>: the conversation, the person behind it and its messages.</summary>
public sealed class InboxThreadResponse
{
    public InboxConversationDto? Conversation { get; set; }
    public InboxPersonDto? Person { get; set; }
    public List<InboxMessageDto>? Messages { get; set; }
}

public sealed class InboxConversationDto
{
    public bool? IsGuest { get; set; }
    public string? UserId { get; set; }
    public string? Status { get; set; }
    public string? Subject { get; set; }
    public string? GuestEmail { get; set; }
    public string? Email { get; set; }
}

public sealed class InboxPersonDto
{
    public string? FullName { get; set; }
    public string? Email { get; set; }
    public string? PhoneNumber { get; set; }
}

public sealed class InboxMessageDto
{
    public string Id { get; set; } = "";
    public string? Body { get; set; }
    public bool FromStaff { get; set; }
    public string? CreatedAt { get; set; }
    public string? ReadAt { get; set; }
}

public sealed class InboxReplyResponse
{
    public InboxMessageDto? Message { get; set; }
    public bool SmsWasSent { get; set; }
}

/// <summary>Sent to the broker as written, so the names are the wire names.</summary>
public sealed record ConversationRequest(string conversationId);

public sealed record ReplyRequest(string conversationId, string body, bool notify);

/// <summary>One message line in a transcript.</summary>
public sealed class InboxMessageEntry(InboxMessageDto m)
{
    public InboxMessageDto Message { get; } = m;
    public DateTimeOffset? At { get; } = InboxFormat.Parse(m.CreatedAt)?.ToLocalTime();
    public string Body => Message.Body ?? "";
    public bool FromStaff => Message.FromStaff;
    public bool IsRead => FromStaff && !string.IsNullOrEmpty(Message.ReadAt);
    public string TimeText => At?.ToString("HH:mm", CultureInfo.CurrentCulture) ?? "";
}

/// <summary>The date line between days of a transcript.</summary>
public sealed record InboxDayEntry(string Label);

internal static class InboxFormat
{
    public static string Initials(string? name)
    {
        var parts = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch
        {
            0 => "?",
            1 => parts[0][..1].ToUpperInvariant(),
            _ => (parts[0][..1] + parts[^1][..1]).ToUpperInvariant(),
        };
    }

    public static string FirstName(string? name) =>
        (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";

    /// <summary>One of four colours, the same for the same text in every run.</summary>
    public static int Tone(string key) => key.Aggregate(0, (h, c) => (h * 31 + c) & 0x7fffffff) % 4;

    /// <summary>The name to show; a guest without one is "Guest".</summary>
    public static string? CleanName(string? fullName, bool isGuest) =>
        !string.IsNullOrWhiteSpace(fullName) ? fullName.Trim() : isGuest ? Loc.T("support-inbox.guest") : null;

    public static DateTimeOffset? Parse(string? raw) =>
        DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d : null;

    public static string Day(DateTime day, DateTimeOffset today) =>
        day == today.Date ? Loc.T("support-inbox.day.today")
        : day == today.Date.AddDays(-1) ? Loc.T("support-inbox.day.yesterday")
        : day.ToString(day.Year == today.Year ? "ddd d MMM" : "d MMM yyyy", CultureInfo.CurrentCulture);
}
