namespace ZalvoVo.Desktop.Features.Children.AboutMeEditor;

/// <summary>
/// Per-user, per-child holding area for an in-progress About-me EDIT. It
/// survives only NAVIGATING between children of the same signed-in user; a different
/// user starts clean. Capped at 8 hours so an unclosed tool never hands you a day-old
/// edit.
/// </summary>
public static class AboutMeDrafts
{
    private static readonly TimeSpan MaxAge = TimeSpan.FromHours(8);

    private static readonly object Gate = new();

    /// <summary>
    /// At is UTC, so the age check is unaffected by local clock or zone changes.
    /// </summary>
    private static readonly Dictionary<(string User, string ChildId), (AboutMeValues Original, AboutMeValues Edited, DateTime At)> Drafts = new();

    private static string User => Core.Svc.Auth?.UserId ?? "";

    /// <summary>
    /// <paramref name="original"/>: the last server-confirmed values;
    /// <paramref name="edited"/>: the unsaved form values. Both snapshots, not a
    /// derived diff.
    /// </summary>
    public static void Put(string childId, AboutMeValues original, AboutMeValues edited)
    {
        var user = User;
        // With no signed-in user nothing is stored, so drafts never sit under the empty user key.
        if (user.Length == 0) return;
        lock (Gate) Drafts[(user, childId)] = (original, edited, DateTime.UtcNow);
    }

    /// <summary>Returns AND REMOVES — a stash is one use.</summary>
    public static (AboutMeValues Original, AboutMeValues Edited)? Take(string childId)
    {
        lock (Gate)
        {
            // The entry is removed even when it turns out to be too old. An expired draft is
            // dropped, not kept for later.
            if (!Drafts.Remove((User, childId), out var e)) return null;
            // An age strictly over MaxAge returns null. Exactly eight hours still returns the
            // draft.
            return DateTime.UtcNow - e.At > MaxAge ? null : (e.Original, e.Edited);
        }
    }

    public static void Forget(string childId)
    {
        lock (Gate) Drafts.Remove((User, childId));
    }

    /// <summary>
    /// Age is not checked here. An expired entry still counts until Take or Prune removes it.
    /// </summary>
    public static bool Has(string childId)
    {
        lock (Gate) return Drafts.ContainsKey((User, childId));
    }

    public static void Prune()
    {
        lock (Gate)
        {
            var user = User;
            // This removes other users' drafts and expired ones. ToList takes the keys first
            // because a Dictionary can't be changed while it is enumerated.
            foreach (var k in Drafts.Where(kv => kv.Key.User != user || DateTime.UtcNow - kv.Value.At > MaxAge)
                         .Select(kv => kv.Key).ToList())
                Drafts.Remove(k);
        }
    }
}
