using System;
using System.Threading.Tasks;

namespace ZalvoVo.Desktop.Core.Notifications;

/// <summary>
/// One notification to raise.
/// </summary>
/// <param name="Body">May be empty; already redacted by the caller before it gets here.</param>
/// <param name="Urgent">
/// "Attention needed", which overrides the "suppress while the app is focused" rule.
/// </param>
internal sealed record NativeNotification(string AppName, string Title, string Body, bool Sound, bool Urgent, Action? OnClick);

/// <summary>
/// A platform backend's entire interface: a name and one method to show a notification.
/// </summary>
internal interface INativeNotifier : System.IDisposable
{
    /// <summary>Short name used in diagnostics.</summary>
    string Name { get; }

    /// <returns>
    /// True when the OS has accepted it. No caller retries: on false the next backend is tried and,
    /// failing all of them, the notification is shown inside the app.
    /// </returns>
    Task<bool> ShowAsync(NativeNotification n);
}
