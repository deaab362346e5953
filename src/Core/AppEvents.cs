using System;
using System.Collections.Generic;

namespace ZalvoVo.Desktop.Core;

/// <summary>A tiny app-wide event bus, so screens react to changes without knowing who made them.</summary>
public sealed class AppEvents
{
    public const string PeopleChanged = "people.changed";
    public const string ChildrenChanged = "children.changed";
    public const string ConsentChanged = "consent.changed";
    public const string SettingsChanged = "settings.changed";

    /// <summary>
    /// Names match case-insensitively, so "People.Changed" reaches handlers registered for
    /// "people.changed".
    /// </summary>
    private readonly Dictionary<string, List<Action>> _handlers = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    public void On(string name, Action handler)
    {
        lock (_gate)
        {
            if (!_handlers.TryGetValue(name, out var list))
                _handlers[name] = list = [];
            // The same delegate registered twice is kept once. One Raise then calls it once, and
            // one Off removes it.
            if (!list.Contains(handler)) list.Add(handler);
        }
    }

    public void Off(string name, Action handler)
    {
        lock (_gate) { if (_handlers.TryGetValue(name, out var list)) list.Remove(handler); }
    }

    public void Raise(string name)
    {
        Action[] targets;
        // Handlers run from a snapshot taken under the lock, so they may call On or Off during
        // dispatch without altering the list being walked.
        lock (_gate) { targets = _handlers.TryGetValue(name, out var list) ? list.ToArray() : []; }
        if (targets.Length == 0) return;
        // Marshal handler work to the UI thread; raisers are often worker threads (api/realtime).
        // Post, not Invoke: raisers (the realtime WebSocket callbacks) must never block waiting on a UI that may be layout-busy.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            foreach (var h in targets)
            {
                // A failing handler is logged, and the remaining handlers still run.
                try { h(); }
                catch (Exception ex) { Log.Error($"event handler for {name} failed", ex); }
            }
        });
    }
}
