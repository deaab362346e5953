/*
 * Immutable request for one desktop notification: title and body, plus an optional topic, child
 * names, an OpenFeature name with an OpenParameter object, and an urgency flag.
 */
namespace ZalvoVo.Desktop.Core.Notifications;

/// <summary>Platform-neutral request to post a desktop notification.</summary>
public sealed record DesktopNotification(
    string Title,
    string Body,
    string? Topic = null)
{
    public IReadOnlyList<string>? ChildNames
    {
        get; init;
    }

    public string? OpenFeature
    {
        get; init;
    }

    public object? OpenParameter
    {
        get; init;
    }

    public bool Urgent
    {
        get; init;
    }
}
