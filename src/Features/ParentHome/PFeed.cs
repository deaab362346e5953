/*
 * Holds a parent's recent notifications and their children's incident reports that are not yet
 * acknowledged. LoadAsync runs both reads in parallel. Marking a note read sets its ReadAt locally
 * first, so the counts drop at once, and then patches the backend. The counts keep support replies
 * apart from other notifications. PFeedDesign fills a feed with sample data through SetDesign,
 * without the backend.
 */
using System.Text.Json.Serialization;
using ZalvoVo.Desktop.Core;
using static ZalvoVo.Desktop.Core.Svc;

namespace ZalvoVo.Desktop.Features.ParentHome;

/// <summary>One <c>notifications</c> row of the account.</summary>
public sealed class PNote
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("body")] public string Body { get; set; } = "";
    [JsonPropertyName("category")] public string? Category { get; set; }
    [JsonPropertyName("child_id")] public string? ChildId { get; set; }
    [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }
    [JsonPropertyName("read_at")] public string? ReadAt { get; set; }

    /// <summary>
    /// A null ReadAt means unread. The mark methods set it locally before the backend answers.
    /// </summary>
    [JsonIgnore] public bool Seen => ReadAt is not null;
    [JsonIgnore] public bool IsAboutAChild => !string.IsNullOrEmpty(ChildId);
    /// <summary>
    /// Compared ignoring case, so a category of "Support" also counts as a support reply.
    /// </summary>
    [JsonIgnore] public bool IsSupport => string.Equals(Category, "support", StringComparison.OrdinalIgnoreCase);
}

/// <summary>An incident or accident report the parent has not yet acknowledged.</summary>
public sealed class PIncident
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("child_id")] public string? ChildId { get; set; }
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("happened_at")] public string? HappenedAt { get; set; }
}

/// <summary>
/// The account-wide news a parent sees: the notifications (support replies among them) and the
/// incident reports of their children that wait to be acknowledged.
/// </summary>
public sealed class PFeed
{
    public List<PNote> Notes { get; private set; } = [];
    public List<PIncident> Incidents { get; private set; } = [];
    public bool Loaded { get; private set; }

    /// <summary>Unread notifications other than support replies.</summary>
    public int Unread => Notes.Count(n => !n.Seen && !n.IsSupport);
    public int SupportUnread => Notes.Count(n => !n.Seen && n.IsSupport);
    /// <summary>
    /// Timestamps are compared as strings, which orders them correctly for ISO 8601 values in the
    /// same offset. Max gives null when no support reply is unread.
    /// </summary>
    public string? SupportLatestAt => Notes.Where(n => !n.Seen && n.IsSupport).Select(n => n.CreatedAt).Max();

    public async Task LoadAsync(string userId, IReadOnlyList<string> childIds)
    {
        // Only the newest fifty notifications are read, so older ones never reach Notes or the
        // counts.
        var notes = Api.GetAsync<List<PNote>>(
            "notifications?select=id,title,body,category,child_id,created_at,read_at" +
            $"&user_id=eq.{Uri.EscapeDataString(userId)}&order=created_at.desc&limit=50");
        // With no children the incident read is skipped, rather than sending an empty in.()
        // filter. Incidents then keeps its earlier value.
        var incidents = childIds.Count == 0 ? null : Api.GetAsync<List<PIncident>>(
            "child_incidents?select=id,child_id,kind,happened_at" +
            $"&child_id=in.({string.Join(',', childIds.Select(Uri.EscapeDataString))})&parent_ack_at=is.null&order=happened_at.desc");
        await Task.WhenAll(new Task?[] { notes, incidents }.OfType<Task>());
        // A failed read keeps the previous list instead of clearing it. Loaded becomes true either
        // way.
        if (notes.Result.ValueOrDefault is { } n) Notes = n;
        if (incidents?.Result.ValueOrDefault is { } i) Incidents = i;
        Loaded = true;
    }

    public async Task MarkSeenAsync(PNote note)
    {
        if (note.Seen) return;
        // Set before the request so the counts update immediately. A failed PATCH is only logged,
        // and ReadAt is not reverted.
        note.ReadAt = Now();
        await MarkReadAsync("id=eq." + Uri.EscapeDataString(note.Id));
    }

    public async Task MarkAllReadAsync()
    {
        // The snapshot matters: once ReadAt is set, the same lazy query would yield nothing, and
        // the id list built below would be empty.
        var unread = Notes.Where(n => !n.Seen).ToList();
        // Nothing unread means no request is sent.
        if (unread.Count == 0) return;
        foreach (var n in unread) n.ReadAt = Now();
        await MarkReadAsync($"id=in.({string.Join(',', unread.Select(n => Uri.EscapeDataString(n.Id)))})");
    }

    /// <summary>The parent opened support: its replies count as read.</summary>
    public void SupportOpened()
    {
        // Each unread support reply gets its own request, started without awaiting. MarkSeenAsync
        // sets ReadAt before its first await, so the counts fall before this loop ends.
        foreach (var n in Notes.Where(n => !n.Seen && n.IsSupport)) _ = MarkSeenAsync(n);
    }

    private static async Task MarkReadAsync(string filter)
    {
        // The server timestamp is taken here, separately from the local ReadAt, so the two can
        // differ by a moment.
        var r = await Api.WriteAsync<bool>(HttpMethod.Patch, "notifications?" + filter,
            new Dictionary<string, object?> { ["read_at"] = Now() }, "return=minimal");
        if (!r.IsOk) Log.Warn("parent-home: mark read " + r.ErrorMessage);
    }

    /// <summary>
    /// Returns a sample feed: an unread photo note about the given child, an unread support reply,
    /// a read announcement and one accident report. This gives Unread 1 and SupportUnread 1.
    /// </summary>
    public static PFeed Design(string childId) => PFeedDesign.Make(childId);

    internal void SetDesign(List<PNote> notes, List<PIncident> incidents)
    {
        Notes = notes;
        Incidents = incidents;
        Loaded = true;
    }

    /// <summary>
    /// UTC in round-trip "O" format, ending in +00:00, so the values sort as strings in the same
    /// order as in time.
    /// </summary>
    private static string Now() => DateTimeOffset.UtcNow.ToString("O");
}

/// <summary>Sample news for the designer.</summary>
public static class PFeedDesign
{
    public static PFeed Make(string childId)
    {
        var feed = new PFeed();
        var now = DateTimeOffset.UtcNow;
        feed.SetDesign(
        [
            new PNote { Id = "n1", Title = "New photos", Body = "3 photos from Forest School", Category = "photos", ChildId = childId, CreatedAt = now.AddMinutes(-20).ToString("O") },
            new PNote { Id = "n2", Title = "Support replied", Body = "Thanks, that's all sorted for Friday.", Category = "support", CreatedAt = now.AddHours(-2).ToString("O") },
            new PNote { Id = "n3", Title = "Term dates published", Body = "Spring term dates are now available.", Category = "announcement", CreatedAt = now.AddDays(-2).ToString("O"), ReadAt = now.AddDays(-1).ToString("O") },
        ],
        [new PIncident { Id = "i1", ChildId = childId, Kind = "accident", HappenedAt = now.AddHours(-3).ToString("O") }]);
        return feed;
    }
}
