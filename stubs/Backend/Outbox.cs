namespace ZalvoVo.Backend;

/// <summary>One message the real backend would have mailed, texted or pushed.</summary>
public sealed record OutboxMessage(DateTimeOffset At, string Kind, string To, string Text);

/// <summary>
/// Where mail, SMS and pushes go instead: each is appended as one line to
/// <c>&lt;data&gt;/outbox.txt</c> (<c>time TAB kind TAB to TAB text</c>) and printed to the console,
/// so a person trying the program can read the codes; tests read <see cref="Messages"/>.
/// </summary>
public sealed class Outbox(string path)
{
    private readonly object _gate = new();
    private readonly List<OutboxMessage> _messages = [];

    /// <summary>The outbox file.</summary>
    public string Path { get; } = path;

    public IReadOnlyList<OutboxMessage> Messages
    {
        get { lock (_gate) return _messages.ToArray(); }
    }

    /// <summary>The newest message of a kind (and to an address, when given), or null.</summary>
    public OutboxMessage? Last(string kind, string? to = null)
    {
        lock (_gate)
            return _messages.LastOrDefault(m => m.Kind == kind
                && (to is null || string.Equals(m.To, to, StringComparison.OrdinalIgnoreCase)));
    }

    public void Send(string kind, string to, string text)
    {
        var m = new OutboxMessage(DateTimeOffset.UtcNow, kind, to, text);
        var line = $"{m.At:yyyy-MM-dd'T'HH:mm:ss'Z'}\t{kind}\t{to}\t{text.Replace('\n', ' ').Replace('\r', ' ')}";
        lock (_gate)
        {
            _messages.Add(m);
            File.AppendAllText(Path, line + Environment.NewLine);
        }
        Console.WriteLine("outbox: " + line);
    }
}
