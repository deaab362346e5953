using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Notifications;
using ZalvoVo.Desktop.Core.Platform;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Panic;

/// <summary>
/// The fullscreen panic alert: one entry per open alert, each with a button
/// that resolves that alert while the others stay visible.
/// </summary>
public sealed partial class PanicOverlayViewModel : ObservableObject
{
    public ObservableCollection<PanicAlertItem> Alerts { get; } = new();

    /// <summary>
    /// Open alerts the operator has resolved but the API still
    /// reports open (the resolve call hasn't landed yet). Kept until gone.
    /// </summary>
    private readonly HashSet<string> _acknowledged = new();

    /// <summary>
    /// Ids already shown on screen — the overlay pulses again
    /// (notification + sound) only when an id outside this set appears.
    /// Emptied by <see cref="Clear"/>.
    /// </summary>
    private readonly HashSet<string> _seen = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SilenceLabel))]
    private bool _isMuted;

    /// <summary>Setting: run the siren (vs a silent fullscreen alert). Default on.</summary>
    public bool SoundEnabled { get; set; } = true;

    /// <summary>Setting: show the desktop notification alongside. Default on.</summary>
    public bool NotificationsEnabled { get; set; } = true;

    /// <summary>Raised when a new alert needs the window brought to the operator's attention.</summary>
    public event Action? AttentionRequested;

    public Func<Task>? Recheck { get; set; }

    /// <summary>Copies text to the system clipboard; returns whether it worked.</summary>
    public Func<string, Task<bool>>? CopyToClipboard { get; set; }

    /// <summary>
    /// Why the last check failed, shown as a small note while an alert is up.
    /// Cleared by the next successful reconcile.
    /// </summary>
    [ObservableProperty] private string? _checkProblem;

    /// <summary>
    /// The watch itself is failing. Shown as a quiet banner without sound;
    /// cleared by a successful poll.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowDegradedBanner))]
    private bool _watchDegraded;

    /// <summary>
    /// The watch-failing banner. Shown only while <see cref="IsActive"/> is
    /// false (alerts take precedence; with an alert up the
    /// <see cref="CheckProblem"/> note is used instead).
    /// </summary>
    public bool ShowDegradedBanner => WatchDegraded && !IsActive;

    private int _noticeGen;

    /// <summary>One watch-failing notification per degraded episode.</summary>
    private bool _degradedNotified;

    /// <summary>
    /// The alert the operator is about to confirm as resolved — null when no
    /// question is on the table. Asking for a second alert replaces this one.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsConfirming)), NotifyPropertyChangedFor(nameof(ConfirmBody)), NotifyCanExecuteChangedFor(nameof(ConfirmResolveCommand))]
    private PanicAlertItem? _confirming;

    /// <summary>
    /// Inline report under the list (success / a refused action).
    /// Auto-clears after 8 s; errors and sticky notes stay until dismissed.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNotice))]
    private string? _notice;

    [ObservableProperty] private bool _noticeIsError;
    [ObservableProperty] private bool _noticeIsSuccess;
    [ObservableProperty] private bool _noticeIsWarning;

    /// <summary>
    /// CheckNow is disabled while a check runs, so rechecks never overlap.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CheckNowCommand))]
    private bool _isChecking;

    /// <summary>The overlay is up while at least one alert is open.</summary>
    public bool IsActive => Alerts.Count > 0;

    public string Heading => Alerts.Count > 1
        ? Loc.T("panic.overlay.heading_many", Alerts.Count)
        : Loc.T("panic.overlay.heading");

    /// <summary>
    /// A name repeated across alerts is listed once.
    /// </summary>
    public string Names => string.Join(", ", Alerts.Select(a => a.Name).Distinct());

    public string SilenceLabel => IsMuted ? Loc.T("panic.overlay.unmute") : Loc.T("panic.overlay.silence");

    /// <summary>Whether the "ask before resolving" confirmation is showing.</summary>
    public bool IsConfirming => Confirming is not null;

    /// <summary>Body of the confirmation question for the awaiting alert.</summary>
    public string ConfirmBody => Confirming is { } a ? Loc.T("panic.resolve.confirm_body", a.Name) : "";

    /// <summary>Whether any notice is showing.</summary>
    public bool HasNotice => Notice is not null;

    public PanicOverlayViewModel()
    {
        Alerts.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(IsActive));
            OnPropertyChanged(nameof(Heading));
            OnPropertyChanged(nameof(Names));
            // The banner depends on IsActive, so it follows the list count.
            OnPropertyChanged(nameof(ShowDegradedBanner));
            // The inline notice only shows with the overlay, so it is dropped when the last alert
            // goes.
            if (Alerts.Count == 0) Notice = null;
        };
    }

    /// <summary>
    /// Reconcile against the latest open-alert list, keeping item identity:
    /// a NEW id un-mutes, notifies and requests attention; other changes
    /// refresh the items silently; alerts no longer reported vanish; and
    /// acknowledged ids the API still reports stay hidden until the
    /// resolve lands.
    /// </summary>
    public void Apply(IReadOnlyList<PanicAlertRow> open)
    {
        // Forget acknowledgements for ids the API no longer reports, so the set stays bounded and
        // only hides alerts still listed as open.
        _acknowledged.IntersectWith(open.Select(r => r.Id));

        var desired = new List<PanicAlertRow>();
        var desiredIds = new HashSet<string>();
        // Acknowledged ids stay hidden, and a repeated id keeps its first row, so each id appears
        // at most once.
        foreach (var r in open)
            if (!_acknowledged.Contains(r.Id) && desiredIds.Add(r.Id))
                desired.Add(r);

        // NEW id the operator has not yet seen → flip the overlay live.
        bool newlyAdded = desired.Any(r => !_seen.Contains(r.Id));
        // Computed before the union on purpose: adding first would make newlyAdded always false.
        // _seen only shrinks in Clear, so an id that drops out and later returns does not pulse
        // again.
        _seen.UnionWith(desiredIds);

        // One "now" for the whole reconcile.
        var now = DateTimeOffset.UtcNow;

        // Existing items keyed once; duplicate ids keep the first.
        var existing = new Dictionary<string, PanicAlertItem>();
        foreach (var e in Alerts) existing.TryAdd(e.Id, e);

        // Walk backwards so removing an entry does not shift the entries still to be checked.
        for (int i = Alerts.Count - 1; i >= 0; i--)
            if (!desiredIds.Contains(Alerts[i].Id)) Alerts.RemoveAt(i);

        // Each pass puts desired[i] at index i, so the list ends in API order while keeping the
        // existing items.
        for (int i = 0; i < desired.Count; i++)
        {
            var row = desired[i];
            if (existing.TryGetValue(row.Id, out var cur))
            {
                int from = Alerts.IndexOf(cur);
                if (from < 0) { Alerts.Insert(i, new PanicAlertItem(row, this, now)); continue; }
                cur.Update(row, now);
                // Moving rather than replacing keeps the item instance, so its bindings and
                // IsResolving survive the reconcile.
                if (from != i) Alerts.Move(from, i); // reorder without rebuilding
            }
            else Alerts.Insert(i, new PanicAlertItem(row, this, now));
        }

        // A successful reconcile ends a degraded episode, so the next failure notifies again.
        CheckProblem = null;
        WatchDegraded = false;
        _degradedNotified = false;
        // Drop a pending confirmation whose alert has gone.
        if (Confirming is { } c && !Alerts.Contains(c)) Confirming = null;

        // Unmuting on empty means the next alert sounds even if the last one was silenced.
        if (Alerts.Count == 0) { PanicAlarm.Stop(); IsMuted = false; return; }
        if (newlyAdded)
        {
            IsMuted = false; // a truly new alert re-sounds even after a silence
            if (NotificationsEnabled && !PageViewModel.DesignMode)
                Svc.Notifier?.Notify(new DesktopNotification(Loc.T("panic.notify.title"), Loc.T("panic.notify.body", Names), "urgent")
                    { Urgent = true });
            AttentionRequested?.Invoke();
        }
        if (SoundEnabled && !IsMuted) PanicAlarm.Start();
    }

    /// <summary>
    /// The watch is failing: note it on the overlay if an alert is up, raise
    /// the degraded banner and notify once per episode.
    /// </summary>
    public void MarkWatchFailing()
    {
        // Set even when already degraded, because an alert may have appeared since the episode
        // began.
        if (IsActive) CheckProblem = Loc.T("panic.overlay.check_failed");
        // Returning here limits the notification to once per episode.
        if (WatchDegraded) return;
        WatchDegraded = true;
        if (!_degradedNotified && NotificationsEnabled && !PageViewModel.DesignMode)
        {
            _degradedNotified = true;
            Svc.Notifier?.Notify(Loc.T("panic.watch.notify_title"), Loc.T("panic.watch.notify_body"), "general");
        }
    }

    /// <summary>Hide the overlay and reset all state (sign-out / turning the feature off).</summary>
    public void Clear()
    {
        Alerts.Clear();
        _acknowledged.Clear();
        _seen.Clear();
        IsMuted = false;
        CheckProblem = null;
        WatchDegraded = false;
        _degradedNotified = false;
        Confirming = null;
        Notice = null;
        PanicAlarm.Stop();
    }

    [RelayCommand]
    private void ToggleSilence()
    {
        IsMuted = !IsMuted;
        if (IsMuted) PanicAlarm.Stop();
        else if (SoundEnabled && IsActive) PanicAlarm.Start();
    }

    [RelayCommand(CanExecute = nameof(CanCheckNow))]
    private async Task CheckNow()
    {
        if (Recheck is null) return;
        IsChecking = true;
        try { await Recheck(); }
        finally { IsChecking = false; }
    }

    private bool CanCheckNow() => !IsChecking;

    [RelayCommand]
    private void DismissNotice() => Notice = null;

    /// <summary>
    /// An alert's resolve button — asks first, never resolves blind.
    /// </summary>
    internal void AskResolve(PanicAlertItem item)
    {
        // Ignored while that alert's resolve is in flight.
        if (item.IsResolving) return;
        // Clear any older notice so it does not sit beside the question.
        Notice = null;
        Confirming = item;
    }

    [RelayCommand]
    private void CancelResolve() => Confirming = null;

    [RelayCommand(CanExecute = nameof(IsConfirming))]
    private async Task ConfirmResolve()
    {
        if (Confirming is not { } item) return;
        // Cleared before the await, which also disables the command, so a second click cannot
        // resolve the same alert twice.
        Confirming = null;
        await ResolveAsync(item);
    }

    /// <summary>
    /// Resolve an alert with an optimistic remove. The shown item is looked
    /// up again by Id, since a poll may have rebuilt the list meanwhile. On
    /// failure the alert is restored at its place, the siren restarts, an
    /// error note is shown and the list is rechecked.
    /// </summary>
    internal async Task ResolveAsync(PanicAlertItem item)
    {
        var shown = Alerts.FirstOrDefault(a => a.Id == item.Id);
        if (shown is null || shown.IsResolving) return;

        // Remembered so a failed resolve can put the alert back where it was.
        int index = Alerts.IndexOf(shown);
        shown.IsResolving = true;
        // Mark it acknowledged before the await, so a poll landing meanwhile keeps it hidden
        // instead of bringing it back.
        _acknowledged.Add(shown.Id);
        Alerts.Remove(shown);
        // Only the last alert's removal stops the siren; others keep it going.
        if (Alerts.Count == 0) PanicAlarm.Stop();

        var result = await PanicApi.ResolveAsync(shown.Id);
        if (result.IsOk)
        {
            Feedback(Loc.T("panic.resolve.done", shown.Name), ToastKind.Success);
            return; // the next poll drops it from the open list for good
        }

        _acknowledged.Remove(shown.Id); // still open server-side → show it again
        shown.IsResolving = false;
        // Skip the insert when an item with this id is already back in the list.
        if (!Alerts.Any(a => a.Id == shown.Id))
            Alerts.Insert(Math.Clamp(index, 0, Alerts.Count), shown);
        if (result.IsOffline) CheckProblem = Loc.T("panic.overlay.check_failed");
        if (SoundEnabled && !IsMuted) PanicAlarm.Start();
        Feedback(result.IsOffline ? Loc.T("panic.resolve.failed")
            : (result.ErrorMessage ?? Loc.T("panic.resolve.failed")),
            ToastKind.Error);
        // Poll again so the server's current list settles the overlay.
        if (Recheck is not null) await Recheck(); // reality settles the overlay
    }

    /// <summary>
    /// Open an alert's location in the default browser, falling back to
    /// copying the link to the clipboard.
    /// </summary>
    internal async Task OpenMapAsync(PanicAlertItem item)
    {
        if (item.MapUrl is not { } url) return;
        // In design mode no browser is launched; the code goes straight to the clipboard fallback.
        if (!PageViewModel.DesignMode && Browser.TryOpen(url)) return;
        bool copied = false;
        if (CopyToClipboard is not null)
        {
            // A throwing clipboard counts as not copied.
            try { copied = await CopyToClipboard(url); } catch { copied = false; }
        }
        Feedback(Loc.T(copied ? "panic.map.failed_copied" : "panic.map.failed", url), ToastKind.Warning, sticky: true);
    }

    /// <summary>
    /// While the overlay is up, feedback goes to the inline notice; otherwise
    /// it is shown as a toast. Non-sticky, non-error notices clear themselves.
    /// </summary>
    private void Feedback(string text, ToastKind kind, bool sticky = false)
    {
        // The inline notice is only visible with the overlay up, so otherwise a toast is used.
        if (!IsActive) { Svc.Toast?.Show(text, kind); return; }
        NoticeIsError = kind == ToastKind.Error;
        NoticeIsSuccess = kind == ToastKind.Success;
        // Any kind that is neither error nor success is shown as a warning.
        NoticeIsWarning = !NoticeIsError && !NoticeIsSuccess;
        Notice = text;
        // Each notice bumps the generation, so a pending clear only removes its own notice. Notice
        // A (gen 1) followed by B (gen 2) five seconds later: A's timer sees 2 ≠ 1 and leaves B
        // alone.
        int gen = ++_noticeGen;
        // Not awaited; the clear runs in the background.
        if (!sticky && kind != ToastKind.Error) ClearNoticeLaterAsync(gen);
    }

    private async Task ClearNoticeLaterAsync(int gen)
    {
        await Task.Delay(TimeSpan.FromSeconds(8));

        // Write back on the UI thread; a newer notice is left alone.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (gen == _noticeGen) Notice = null;
        });
    }
}
