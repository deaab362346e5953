namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.ViewModels;

/// <summary>
/// Per-child fetch cache for the observation endpoints. Without this store every section instance
/// would go back out to the network for data another section has just fetched.
///
/// Keyed by child + who-is-asking, because different users may be shown different notes for the
/// same child, and a shared entry would leak one user's view into another's.
///
/// Held by reference rather than value: the task may still be running when a caller arrives, and
/// that caller attaches to it rather than to a second request for the same data. Entries expire
/// after <see cref="ShareWindow"/>. A listener that has been collected is removed lazily at the
/// next broadcast.
/// </summary>
internal static class ObservationStore
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, (DateTime At, Task<ChildObservationData> Task)> Recent = new();
    private static readonly List<(string ChildId, WeakReference<ObservationSectionBase> Section)> Listeners = new();

    /// <summary>
    /// How long a fetched result is reused before a new request is made.
    /// </summary>
    private static readonly TimeSpan ShareWindow = TimeSpan.FromSeconds(20);

    private static bool _live;
    private static DispatcherTimer? _debounce;

    /// <summary>
    /// With no signed-in user the prefix is empty, so every signed-out caller shares one entry per
    /// child, keyed as ":" plus the id.
    /// </summary>
    private static string KeyFor(string childId) => Svc.Auth?.UserId + ":" + childId;

    private static string CacheKey(string childId) => "child-sec-observations." + childId;

    /// <summary>
    /// A forced fetch bypasses the cache and, once it completes, is broadcast to every listening
    /// section for the child except <paramref name="origin"/>.
    /// </summary>
    public static Task<ChildObservationData> GetAsync(string childId, bool force = false, ObservationSectionBase? origin = null)
    {
        EnsureLive();
        var key = KeyFor(childId);
        Task<ChildObservationData> task;
        lock (Gate)
        {
            // Age is measured from when the fetch started, not when it finished. A fetch still
            // running after 20 seconds is dropped, and the next caller starts another.
            foreach (var expired in Recent.Where(kv => DateTime.UtcNow - kv.Value.At > ShareWindow).Select(kv => kv.Key).ToList())
            {
                Recent.Remove(expired);
            }

            // A faulted fetch is reused like any other until it expires, so callers in that window
            // all see the same failure.
            if (!force && Recent.TryGetValue(key, out var existing))
            {
                return existing.Task;
            }

            // The task is stored under the lock before any other caller can look the key up, so
            // concurrent callers attach to this one request. A forced fetch replaces the entry,
            // and later unforced callers receive its result.
            task = FetchAsync(childId);
            Recent[key] = (DateTime.UtcNow, task);
        }

        // Only a forced fetch announces: that is the share path, and it is what this exists for.
        if (force)
        {
            // Not awaited. A failed fetch is caught inside and announces nothing.
            NotifyWhenDoneAsync(childId, task, origin);
        }

        return task;
    }

    /// <summary>
    /// Enrols a section for broadcast. Enrolling the same section again replaces its earlier entry.
    /// </summary>
    public static void Listen(string childId, ObservationSectionBase section)
    {
        lock (Gate)
        {
            // One pass drops collected sections and any earlier entry for this section, so
            // re-enrolling under another child moves it there.
            Listeners.RemoveAll(l => !l.Section.TryGetTarget(out var s) || ReferenceEquals(s, section));
            Listeners.Add((childId, new WeakReference<ObservationSectionBase>(section)));
        }
    }

    private static async Task NotifyWhenDoneAsync(string childId, Task<ChildObservationData> task, ObservationSectionBase? origin)
    {
        ChildObservationData data;
        // On failure, listeners keep whatever they already show.
        try { data = await task; }
        catch { return; }

        List<ObservationSectionBase> listeners;
        lock (Gate)
        {
            Listeners.RemoveAll(l => !l.Section.TryGetTarget(out _));
            // The snapshot is taken under the lock and delivered outside it, so sections enrolling
            // meanwhile do not disturb the loop.
            listeners = Listeners.Where(l => l.ChildId == childId).Select(l => l.Section.TryGetTarget(out var s) ? s : null).OfType<ObservationSectionBase>().Where(s => !ReferenceEquals(s, origin)).ToList();
        }

        foreach (var s in listeners)
        {
            // The await may resume off the UI thread. Every listener receives the same data
            // instance.
            Dispatcher.UIThread.Post(() => s.ApplyShared(data));
        }
    }

    private static async Task<ChildObservationData> FetchAsync(string childId)
    {
        var obsTask = ObservationsApi.ObservationsAsync(childId);
        var photoTask = ObservationsApi.PhotosAsync(childId);
        var checkTask = ObservationsApi.CheckinsAsync(childId);
        // The API results carry their own failures. An exception thrown by any of the three calls
        // faults this whole fetch, with no cache fallback.
        await Task.WhenAll(obsTask, photoTask, checkTask);

        // Observations alone decide success: photos and check-ins enrich it and are carried
        // through independently.
        var data = new ChildObservationData
        {
            Photos = photoTask.Result.ValueOrDefault ?? new List<ChildPhotoRow>(),
            Checkins = checkTask.Result.ValueOrDefault ?? new List<MoodCheckinRow>(),
            PhotosFailed = !photoTask.Result.IsOk
        };

        // Nothing is surfaced to the educator when check-ins fail; the Warn entry carries the diagnostic.
        if (!checkTask.Result.IsOk)
        {
            Log.Warn("child-sec-observations: mood check-ins unavailable (" + checkTask.Result.ErrorMessage + ")");
        }

        if (obsTask.Result is ApiResult<List<ObservationRow>>.Ok ok)
        {
            data.Observations = ok.Value ?? new List<ObservationRow>();
            // Cached only when observations arrived: without them the gallery and the track alone are
            // not a timeline worth restoring.
            Svc.Cache.Save(CacheKey(childId), data);
            return data;
        }

        // Falls back to the last cached result, updated with whatever photos and check-ins did arrive.
        var stale = Svc.Cache.TryLoad<ChildObservationData>(CacheKey(childId));
        if (stale != null)
        {
            stale.StaleSince = Svc.Cache.SavedAt(CacheKey(childId));
            // Failed photos or check-ins keep the cached lists rather than overwriting them with
            // empty ones.
            if (!data.PhotosFailed) stale.Photos = data.Photos;
            if (checkTask.Result.IsOk) stale.Checkins = data.Checkins;
            return stale;
        }

        // No observations and no cache: the result carries the error alongside any photos and
        // check-ins that arrived.
        data.Error = obsTask.Result.ErrorMessage;
        return data;
    }

    /// <summary>
    /// Refreshes open observation sections when observations or attendance change elsewhere.
    /// Live here, not per-section: one refresh per child regardless of how many sections are open.
    /// </summary>
    private static void EnsureLive()
    {
        // Set once and never reset, so the subscriptions last for the process. Design mode never
        // subscribes.
        if (_live || PageViewModel.DesignMode) return;
        _live = true;
        Svc.Realtime.Subscribe("observations", OnLiveChange);
        Svc.Realtime.Subscribe("attendance", OnLiveChange);
    }

    private static void OnLiveChange()
    {
        // The timer is created and restarted only on the UI thread, where DispatcherTimer runs.
        Dispatcher.UIThread.Post(() =>
        {
            // Debounced: a burst of notes lands as several realtime events and each would otherwise
            // drive its own refetch.
            if (_debounce == null)
            {
                _debounce = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                _debounce.Tick += OnDebounce;
            }
            _debounce.Stop();
            // Restarting resets the 2-second wait. Events at 0, 1 and 1.5 seconds give one refresh
            // at about 3.5 seconds.
            _debounce.Start();
        });
    }

    private static void OnDebounce(object? _, EventArgs __)
    {
        // One-shot: it fires again only after the next change.
        _debounce!.Stop();

        List<string> childIds;
        lock (Gate)
        {
            Listeners.RemoveAll(l => !l.Section.TryGetTarget(out var _));
            // Distinct, so each child gets one forced fetch however many sections show it. No
            // origin is passed, so every section receives the result.
            childIds = Listeners.Select(l => l.ChildId).Distinct().ToList();
        }

        foreach (var childId in childIds)
        {
            _ = GetAsync(childId, force: true);
        }
    }
}
