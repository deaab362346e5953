using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Setup.Engine;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Setup;

/// <summary>
/// The guided setup wizard, used both on first run and when setup is run again.
///
/// Steps come from a registry (SetupStepCatalog); each one is shown only while
/// its visibility check says it applies. Continue lets the current step finish
/// its work before moving on, Skip moves on without it, and both record the
/// step's outcome so the rail shows what actually happened.
///
/// Back walks the stack of steps the customer actually visited, newest first.
/// The history rail surfaces the same stack: a visited step can be jumped to,
/// and everything recorded above it is discarded.
/// </summary>
public sealed partial class SetupWizardViewModel : ViewModelBase, ISetupWizardHost
{
    /// <summary>
    /// The setup version this wizard writes (not semver); a release that
    /// redesigns setup bumps it so upgraders are guided again.
    /// </summary>
    public const int CurrentSetupVersion = 1;

    private readonly List<SetupStepEntry> _entries = new();
    private readonly Stack<SetupStepEntry> _history = new(); // visited entries, newest first
    /// <summary>Steps currently visible, in order — computed once per refresh.</summary>
    private List<SetupStepEntry> _visible = new();
    /// <summary>
    /// Starts at +Infinity so the overflow test in UpdateGroupExpansion is false until the view
    /// reports a real height; until then every group stays expanded.
    /// </summary>
    private double _railViewportHeight = double.PositiveInfinity;
    private readonly Action _onCompleted;
    private SetupStepEntry? _current;
    private bool _completed;
    private bool _detached;

    public ObservableCollection<SetupPhaseGroup> Phases { get; } = new();
    public string VersionLabel { get; } = Loc.T("setup-engine.version", AppVersion());

    /// <summary>
    /// Default construction is the first-run wizard. A re-run uses the
    /// construction with <see cref="SetupWizardMode.Rerun"/> below.
    /// </summary>
    public SetupWizardViewModel(Action onCompleted) : this(onCompleted, SetupWizardMode.FirstRun) { }

    /// <param name="onCompleted">called when setup finishes, or a re-run is closed.</param>
    /// <param name="mode">first run vs re-run; see <see cref="SetupWizardMode"/>.</param>
    public SetupWizardViewModel(Action onCompleted, SetupWizardMode mode) : this(onCompleted, mode, null) { }

    /// <summary>entries == null builds the real rail; tests pass their own.</summary>
    internal SetupWizardViewModel(Action onCompleted, SetupWizardMode mode,
                                  IEnumerable<SetupStepEntry>? entries)
    {
        _onCompleted = onCompleted ?? throw new ArgumentNullException(nameof(onCompleted));
        Mode = mode;

        // One group per phase, built once; the rail refreshes their steps in place.
        foreach (var phase in new[] { SetupPhase.Device, SetupPhase.Identity, SetupPhase.Personalise })
            Phases.Add(new SetupPhaseGroup(phase));

        // This subscribes to the shared localization instance; Detach removes it, so the handler
        // does not outlive the wizard.
        Loc.Instance.PropertyChanged += OnLanguageChanged;

        // Tests that supply their own entries skip design data even in design mode.
        if (entries is null && PageViewModel.DesignMode)
        {
            ApplyDesignData();
            return;
        }

        foreach (var e in entries ?? SetupStepCatalog.CreateEntries(mode))
            AddEntry(e);

        var first = FindNext(after: null);
        // No applicable step gives the empty state; the rail and buttons still need their first
        // refresh.
        if (first is null) { RebuildRail(); RaiseNavState(); return; }
        // This is not awaited in the constructor. ShowAsync catches OnEnterAsync failures itself.
        _ = ShowAsync(first, goingBack: false);
    }

    // ─── Public state ───

    public SetupWizardMode Mode { get; private set; }
    public bool IsRerun => Mode == SetupWizardMode.Rerun;
    public bool IsFirstRun => !IsRerun;

    /// <summary>Set when the wizard completed; a cancelled re-run leaves it false.</summary>
    public bool WasFinished { get; private set; }

    /// <summary>The key-hint footer is a wide-layout affordance; it yields when narrow.</summary>
    public bool ShowKeyHint => !IsNarrow && HasSteps;

    public bool HasError => ErrorMessage is not null;
    public bool HasSteps => _current is not null;
    public bool IsEmpty => _current is null;

    /// <summary>While the current step is finalising work, the wizard holds:
    /// a step switch mid-finish would otherwise race it.</summary>
    private bool StepBusy => _current?.Presentation?.IsBusy ?? false;

    public bool CanContinue => !IsBusy && !StepBusy
        && (_current is null || _current.Step.CanContinue);
    public bool CanGoBack => !IsBusy && !StepBusy && _history.Count > 0;
    public bool CanSkip => !IsBusy && !StepBusy && (_current?.CanSkip ?? false);
    /// <summary>Close is offered on a re-run only; first-run has no escape.</summary>
    public bool CanClose => IsRerun && !IsBusy;
    public bool HasHistory => _history.Count > 0;
    public bool ShowSkip => _current?.CanSkip ?? false;
    public bool ShowSpinner => IsBusy || StepBusy;
    /// <summary>
    /// Each read runs the later steps' visibility checks.
    /// </summary>
    public bool IsLastStep => _current is null || FindNext(_current) is null;

    public string ContinueLabel
    {
        get
        {
            // A key provided by the step overrides the default labels.
            if (_current?.Presentation?.ContinueLabelKey is { } key)
                return Loc.T(key);
            if (!IsLastStep)
                return Loc.T("setup-engine.action.continue");
            return IsRerun ? Loc.T("setup-engine.action.done") : Loc.T("setup-engine.action.finish");
        }
    }

    public string RailTitle => Loc.T(IsRerun ? "setup-engine.rail.title_rerun" : "setup-engine.rail.title");
    public string RailSubtitle => Loc.T(IsRerun ? "setup-engine.rail.subtitle_rerun" : "setup-engine.rail.subtitle");

    /// <summary>1-based ordinal over steps that are currently shown.</summary>
    public int Position => _current is null ? 0 : _visible.IndexOf(_current) + 1;
    public int Total => _visible.Count;

    public string ProgressLabel => Total == 0
        ? ""
        : Loc.T("setup-engine.rail.progress", Position, Total);

    /// <summary>0..1 for the footer's progress line: steps already decided
    /// (done or skipped, not the one you're on) over steps shown.</summary>
    public double Progress => _visible.Count == 0
        ? 1d
        : Math.Clamp(_visible.Count(e => !e.IsCurrent && e.Outcome != SetupStepOutcome.None)
                     / (double)_visible.Count, 0.02, 1d);

    public string EmptyTitle => Loc.T("setup-engine.empty.title");
    public string EmptyBody => Loc.T(IsRerun ? "setup-engine.empty.body_rerun" : "setup-engine.empty.body");

    public FlowDirection FlowDirection => Loc.Instance.IsRightToLeft
        ? FlowDirection.RightToLeft
        : FlowDirection.LeftToRight;

    /// <summary>
    /// The step currently shown and how the view transitions to it;
    /// IsGoingBack reverses the transition direction.
    /// </summary>
    [ObservableProperty] private SetupStepFrameViewModel? _frame;
    [ObservableProperty] private bool _isGoingBack;
    [ObservableProperty] private IPageTransition? _stepTransition;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanContinue), nameof(CanGoBack), nameof(CanSkip), nameof(ShowSpinner))]
    [NotifyCanExecuteChangedFor(nameof(ContinueCommand), nameof(BackCommand), nameof(SkipCommand), nameof(CloseCommand))]
    private bool _isBusy;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasError))] private string? _errorMessage;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowKeyHint))] private bool _isNarrow;

    // ─── Commands ───

    [RelayCommand(CanExecute = nameof(CanContinue))]
    private async Task Continue()
    {
        if (!CanContinue) return;
        // With no steps, CanContinue is true and Continue finishes the wizard from the empty
        // state.
        if (_current is null) { Finish(); return; }

        IsBusy = true;
        ErrorMessage = null;
        bool proceed;
        try
        {
            // Steps may decline by returning false; the wizard then stays put.
            proceed = PageViewModel.DesignMode || await _current.Step.OnLeavingAsync();
        }
        catch (Exception ex)
        {
            // Thrown callbacks fail closed, but are logged and shown.
            Log.Error($"setup step '{_current.Id}' OnLeavingAsync failed", ex);
            ErrorMessage = Loc.T("setup-engine.error.step_failed");
            proceed = false;
        }
        finally
        {
            // Cleared in finally so the buttons re-enable whether the step declined, threw or
            // succeeded.
            IsBusy = false;
        }

        if (!proceed)
            return;

        // The outcome is only recorded once the step has agreed to be left.
        _current.Outcome = SetupStepOutcome.Completed;
        await AdvanceAsync();
    }

    [RelayCommand(CanExecute = nameof(CanSkip))]
    private async Task Skip()
    {
        if (!CanSkip || _current is null) return;
        ErrorMessage = null;
        // Skip never runs OnLeavingAsync; the rail reads "skipped" via Outcome below.
        _current.Outcome = SetupStepOutcome.Skipped;
        await AdvanceAsync();
    }

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private async Task Back()
    {
        if (!CanGoBack) return;
        ErrorMessage = null;
        var previous = _history.Pop();
        // The popped step becomes current, so it is no longer counted as visited. The step being
        // left is not pushed, and its outcome is kept.
        previous.IsVisited = false;
        await ShowAsync(previous, goingBack: true);
    }

    [RelayCommand(CanExecute = nameof(CanClose))]
    private void Close()
    {
        if (!IsRerun || _completed) return;
        _completed = true;
        Detach();
        _onCompleted();
    }

    /// <summary>
    /// Jumps directly to a visited rail entry, discarding everything above it.
    /// Reached only from the history rail. Outcomes stay put.
    /// </summary>
    [RelayCommand]
    private async Task JumpTo(SetupStepEntry? entry)
    {
        if (entry is null || !entry.IsClickable || IsBusy || StepBusy) return;
        await JumpBackAsync(entry);
    }

    // ─── Keyboard hooks (called by the view) ───
    //
    // Enter declines while the wizard cannot continue, so the view can tell
    // a handled key from an ignored one.
    public bool HandleEnter()
    {
        if (!CanContinue) return false;
        ContinueCommand.Execute(null);
        return true;
    }

    /// <summary>
    /// Escape goes Back when there is history, otherwise closes an idle re-run.
    /// </summary>
    public bool HandleEscape()
    {
        if (CanGoBack)
        {
            BackCommand.Execute(null);
            return true;
        }

        if (CanClose)
        {
            CloseCommand.Execute(null);
            return true;
        }

        return false;
    }

    /// <summary>
    /// The view reports the rail's measured viewport height; phase groups stay
    /// expanded or collapse to a header each depending on whether the rail overflows.
    /// </summary>
    public void SetRailViewportHeight(double height)
    {
        // Changes under one unit are ignored. The first report always applies, because its
        // distance from +Infinity is never under 1.
        if (Math.Abs(height - _railViewportHeight) < 1d) return;
        _railViewportHeight = height;
        UpdateGroupExpansion();
    }

    private async Task AdvanceAsync()
    {
        if (_current is null) { Finish(); return; }

        var next = FindNext(after: _current);
        // With no later visible step, the current step's outcome is already recorded, and it is
        // finished rather than pushed to history.
        if (next is null) { Finish(); return; }

        // The outgoing step is marked visited and pushed before the switch, so it stays on the
        // rail and is reachable by Back even if its visibility check later fails.
        _current.IsVisited = true;
        _history.Push(_current);
        await ShowAsync(next, goingBack: false);
    }

    /// <summary>
    /// Jumps directly to a visited step by rail entry, discarding only what came
    /// after it, as Back does, but reached from the history rail. Outcomes stay put.
    /// </summary>
    private async Task JumpBackAsync(SetupStepEntry target)
    {
        // An entry not in history, such as one reached through GoToStep that was never left, is
        // ignored.
        if (!_history.Contains(target)) return;

        ErrorMessage = null;
        // Pops down to and including the target, which becomes current. Steps above it lose their
        // visited flag but keep their outcomes.
        while (_history.Count > 0)
        {
            var popped = _history.Pop();
            popped.IsVisited = false;
            if (ReferenceEquals(popped, target)) break;
        }
        await ShowAsync(target, goingBack: true);
    }

    /// <summary>
    /// The first entry after the given one whose visibility check currently holds.
    /// </summary>
    private SetupStepEntry? FindNext(SetupStepEntry? after)
    {
        var start = after is null ? 0 : _entries.IndexOf(after) + 1;
        for (var i = start; i < _entries.Count; i++)
            if (_entries[i].SafeShouldShow())
                return _entries[i];
        return null;
    }

    /// <summary>
    /// Current and visited steps always count — a step already shown must not
    /// vanish from the rail.
    /// </summary>
    private List<SetupStepEntry> VisibleEntries() =>
        _entries.Where(e => e.IsCurrent || e.IsVisited || e.SafeShouldShow()).ToList();

    private async Task ShowAsync(SetupStepEntry entry, bool goingBack)
    {
        if (_current is not null)
        {
            _current.IsCurrent = false;
            if (_current.Vm is INotifyPropertyChanged old)
                old.PropertyChanged -= OnStepPropertyChanged;
            NotifyExited(_current);
        }

        _current = entry;
        // IsCurrent is set before RebuildRail so VisibleEntries keeps this entry on the rail even
        // if its visibility check no longer holds. Position would otherwise be 0.
        entry.IsCurrent = true;
        if (entry.Vm is INotifyPropertyChanged cur)
            cur.PropertyChanged += OnStepPropertyChanged;

        RebuildRail();
        StepTransition = ReducedMotion ? null : Engine.StepTransition.Instance;
        IsGoingBack = goingBack;
        // The frame is built after RebuildRail so Position and Total come from the refreshed
        // _visible list.
        Frame = new SetupStepFrameViewModel(entry, Position, Total);
        RaiseNavState();

        if (PageViewModel.DesignMode) return;

        try
        {
            await entry.Step.OnEnterAsync();
        }
        catch (Exception ex)
        {
            Log.Error($"setup step '{entry.Id}' OnEnterAsync failed", ex);
            // The step may have been left while OnEnterAsync ran, so the error is only shown if it
            // is still the current step.
            if (ReferenceEquals(_current, entry))
                ErrorMessage = Loc.T("setup-engine.error.enter_failed");
        }

        // Only repaint when the step is still the one on screen.
        if (ReferenceEquals(_current, entry))
            RaiseNavState();
    }

    private void Finish()
    {
        // Finish and Close both set _completed, so _onCompleted runs at most once, whichever comes
        // first.
        if (_completed) return;
        _completed = true;
        WasFinished = true;

        // Persist the setup version plus the done date. A live finish
        // only; design-data previews must never touch real settings.
        if (!PageViewModel.DesignMode)
        {
            var settings = Svc.Settings;
            settings.SetupCompleted = true;
            settings.SetupCompletedAt = DateTimeOffset.UtcNow;
            settings.SetupVersion = CurrentSetupVersion;
            settings.Save();
            Log.Info($"setup {(IsRerun ? "re-run" : "first run")} finished");
        }

        // Detach runs before _onCompleted. In RunAgainAsync, _onCompleted closes the window, whose
        // Closed handler calls Detach again; the _detached guard makes that second call a no-op.
        Detach();
        _onCompleted();
    }

    private void Detach()
    {
        if (_detached) return;
        _detached = true;
        Loc.Instance.PropertyChanged -= OnLanguageChanged;
        if (_current?.Vm is INotifyPropertyChanged cur)
            cur.PropertyChanged -= OnStepPropertyChanged;
        // On teardown the current step gets the same exit notification as on a step switch.
        if (_current is not null)
            NotifyExited(_current);
    }

    private static void NotifyExited(SetupStepEntry entry)
    {
        if (entry.Vm is not ISetupStepExit exit) return;
        // A throwing exit handler is logged, so teardown and step switches still complete.
        try { exit.OnExited(); }
        catch (Exception ex) { Log.Error($"setup step '{entry.Id}' OnExited threw", ex); }
    }

    /// <summary>Best-effort read of the reduced-motion setting.</summary>
    private static bool ReducedMotion
    {
        get
        {
            // A missing settings service or a read failure counts as motion enabled.
            try { return Svc.Settings?.ReducedMotion == true; }
            catch { return false; }
        }
    }

    private void AddEntry(SetupStepEntry entry)
    {
        _entries.Add(entry);
        if (entry.Vm is ISetupHostAware aware)
        {
            // A step whose AttachHost throws is still added, just without a host.
            try { aware.AttachHost(this); }
            catch (Exception ex) { Log.Error($"setup step '{entry.Id}' AttachHost threw", ex); }
        }
    }

    /// <summary>
    /// Refreshes each phase group's steps in place (clear/add the same
    /// entries, only when they changed), so the view keeps its state.
    /// </summary>
    private void RebuildRail()
    {
        var visible = _visible = VisibleEntries();
        foreach (var group in Phases)
        {
            var groupSteps = visible.Where(e => e.Phase == group.Phase).ToList();
            // The collection is only cleared and refilled when its contents differ, so an
            // unchanged phase does not reset the view's state.
            if (!group.Steps.SequenceEqual(groupSteps))
            {
                group.Steps.Clear();
                foreach (var e in groupSteps) group.Steps.Add(e);
            }
            for (var i = 0; i < groupSteps.Count; i++)
            {
                groupSteps[i].IsFirstInGroup = i == 0;
                groupSteps[i].IsLastInGroup = i == groupSteps.Count - 1;
                // The connector above a step follows the one below its predecessor;
                // the first step of a group has none.
                groupSteps[i].TopLineActive = i > 0 && groupSteps[i - 1].BottomLineActive;
            }
            group.IsCurrent = _current is not null && _current.Phase == group.Phase;
            // As with Progress, the step you are on is never counted as finished.
            group.FinishedCount = groupSteps.Count(e => !e.IsCurrent && e.Outcome != SetupStepOutcome.None);
            group.NotifyStepsChanged();
        }
        UpdateGroupExpansion();
    }

    /// <summary>
    /// When the whole timeline overflows the rail viewport, leave the current
    /// phase expanded and collapse the others to header-only summaries. While
    /// nothing overflows (and before the first measurement) every group stays expanded.
    /// </summary>
    private void UpdateGroupExpansion()
    {
        // Each phase that has steps is estimated at 34 per header plus 34 per step. For example, 3
        // phases with 2, 3 and 1 steps give 3×34 + 6×34 = 306, which overflows a 300-high
        // viewport, so only the current phase stays expanded.
        var overflow = Phases.Where(g => g.HasSteps).Sum(g => 34d + g.Steps.Count * 34d) > _railViewportHeight;
        foreach (var group in Phases)
            group.IsExpanded = !overflow || group.IsCurrent;
    }

    private void RaiseNavState()
    {
        OnPropertyChanged(nameof(HasSteps));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasHistory));
        OnPropertyChanged(nameof(ShowSkip));
        OnPropertyChanged(nameof(ShowKeyHint));
        OnPropertyChanged(nameof(CanContinue));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanSkip));
        OnPropertyChanged(nameof(CanClose));
        OnPropertyChanged(nameof(ShowSpinner));
        OnPropertyChanged(nameof(IsLastStep));
        OnPropertyChanged(nameof(ContinueLabel));
        OnPropertyChanged(nameof(Position));
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(ProgressLabel));
        OnPropertyChanged(nameof(Progress));
        ContinueCommand.NotifyCanExecuteChanged();
        BackCommand.NotifyCanExecuteChanged();
        SkipCommand.NotifyCanExecuteChanged();
        CloseCommand.NotifyCanExecuteChanged();
    }

    private void OnStepPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // CanContinue / IsBusy and the rest change button state only.
        if (e.PropertyName is "CanContinue" or "IsBusy"
            or "IsSkippable" or "ContinueLabelKey"
            or null or "")
            RaiseNavState();
    }

    private void OnLanguageChanged(object? sender, PropertyChangedEventArgs e)
    {
        // "Item[]" is the indexer change name, raised when localized strings change.
        if (e.PropertyName is not ("Item[]" or "Language")) return;
        foreach (var entry in _entries) entry.RefreshText();
        foreach (var group in Phases) group.RefreshText();
        Frame?.RefreshText();
        OnPropertyChanged(nameof(RailTitle));
        OnPropertyChanged(nameof(RailSubtitle));
        OnPropertyChanged(nameof(ContinueLabel));
        OnPropertyChanged(nameof(ProgressLabel));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyBody));
        OnPropertyChanged(nameof(FlowDirection));
    }

    private static string AppVersion()
    {
        var asm = typeof(SetupWizardViewModel).Assembly;
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Build metadata after '+' is dropped, so "2.3.1+abc" shows as "2.3.1". Without an
        // informational version, three version parts are used, or "1.0.0".
        if (!string.IsNullOrWhiteSpace(info))
            return info!.Split('+')[0];
        return asm.GetName().Version?.ToString(3) ?? "1.0.0";
    }

    // ─── ISetupWizardHost ───

    IReadOnlyList<SetupStepInfo> ISetupWizardHost.Steps
        => _visible.Select(e => e.ToInfo()).ToList();

    bool ISetupWizardHost.GoToStep(string id)
    {
        // Ids match case-insensitively. It returns true once the jump is started, not when it has
        // finished.
        var entry = _entries.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
        if (entry is null || !entry.IsClickable || IsBusy) return false;
        _ = JumpBackAsync(entry);
        return true;
    }

    Task ISetupWizardHost.ContinueAsync()
        => CanContinue ? ContinueCommand.ExecuteAsync(null) : Task.CompletedTask;

    void ISetupWizardHost.RefreshSteps()
    {
        RebuildRail();
        // Steps may have appeared or disappeared, so the shown frame's numbering is refreshed in
        // place.
        Frame?.SetPosition(Position, Total);
        RaiseNavState();
    }

    /// <summary>
    /// Runs setup again in its own window, modal over the owner when there is one.
    /// Returns whether the wizard was finished rather than closed.
    /// </summary>
    public static async Task<bool> RunAgainAsync(Window? owner = null)
    {
        owner ??= (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

        var window = new Window
        {
            Title = Loc.T("setup-engine.window_title_rerun"),
            Width = 1120, Height = 740,
            MinWidth = 1024, MinHeight = 600,
            CanResize = true,
            ShowInTaskbar = false,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Icon = owner?.Icon,
        };
        FitToScreen(window, owner);

        // Closing the window is the completion action, so both Finish and Close end the dialog.
        var vm = new SetupWizardViewModel(() => window.Close(), SetupWizardMode.Rerun);
        window.Content = new ScaleHost { Child = new ContentControl { Content = vm } };

        // Detaches however the window gets closed.
        window.Closed += (_, _) => vm.Detach();

        // With an owner, the window is modal. Without one, it is awaited through its Closed event
        // instead.
        if (owner is not null)
            await window.ShowDialog(owner);
        else
        {
            var tcs = new TaskCompletionSource();
            window.Closed += (_, _) => tcs.TrySetResult();
            window.Show();
            await tcs.Task;
        }

        // This is false when the window was closed by Close or by the window's own chrome.
        return vm.WasFinished;
    }

    /// <summary>
    /// Clamps the wizard window to the display's usable work area, never below its
    /// minimum size; without screen metrics the window keeps its size.
    /// </summary>
    private static void FitToScreen(Window window, Window? owner)
    {
        try
        {
            var screens = (owner ?? window).Screens;
            var screen = owner is not null ? screens.ScreenFromWindow(owner) : null;
            screen ??= screens.Primary;
            if (screen is not { } s) return;

            // Screen.WorkingArea is device (physical) pixels; window Width/Height are logical
            // DIPs, so the work area is scaled down first.
            var scale = s.Scaling > 0 ? s.Scaling : 1.0;
            // For example, a 1920×1080 work area at scale 1.5 is 1280×720 in DIPs, which gives
            // 1120 wide and 680 high. The minimum size wins even when it exceeds the work area.
            window.Width = Math.Max(window.MinWidth, Math.Min(window.Width, s.WorkingArea.Width / scale));
            window.Height = Math.Max(window.MinHeight,
                                     Math.Min(window.Height, s.WorkingArea.Height / scale - 40));
        }
        catch (Exception ex)
        {
            // Only the exception type is logged.
            Log.Warn($"setup window not fitted to the screen: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Populates sample state for design-time previews; environment variables
    /// select the mode, the demo set, the step shown and a busy or error state.
    /// </summary>
    public void ApplyDesignData()
    {
        if (string.Equals(Environment.GetEnvironmentVariable("ELTADOR_SETUP_MODE"), "rerun", StringComparison.OrdinalIgnoreCase))
            Mode = SetupWizardMode.Rerun;

        var demo = Environment.GetEnvironmentVariable("ELTADOR_SETUP_DEMO");
        if (demo == "empty")
        {
            // No steps at all, so the empty-state panel is what previews show.
            RebuildRail();
            RaiseNavState();
            return;
        }

        // "1" selects DemoSteps instead of the catalog.
        var steps = demo == "1" ? new List<SetupStepEntry>() : SetupStepCatalog.CreateEntries(Mode);
        List<SetupStepEntry> shown;
        if (steps.Count > 0)
        {
            // Bind each step's page viewmodel to its own design data and let the
            // engine decide visibility exactly as production does.
            foreach (var e in steps)
            {
                // The step viewmodel's public parameterless ApplyDesignData is called, if it has
                // one.
                try { e.Vm!.GetType().GetMethod("ApplyDesignData", Type.EmptyTypes)?.Invoke(e.Vm!, null); }
                catch (Exception ex) { Log.Warn($"setup step '{e.Id}' ApplyDesignData failed: {ex.Message}"); }
                AddEntry(e);
            }
        }
        else
        {
            foreach (var e in DemoSteps.Create(Mode)) AddEntry(e);
        }
        shown = _entries.Where(e => e.SafeShouldShow()).ToList();

        if (shown.Count == 0)
        {
            RebuildRail();
            RaiseNavState();
            return;
        }

        var pick = Environment.GetEnvironmentVariable("ELTADOR_SETUP_STEP");
        // The default is the third shown step, or the last if there are fewer. A number is clamped
        // into range, an id matches case-insensitively, and an unknown id keeps the default.
        var idx = Math.Min(2, shown.Count - 1);
        if (!string.IsNullOrWhiteSpace(pick))
        {
            if (int.TryParse(pick, out var n)) { idx = Math.Clamp(n, 0, shown.Count - 1); }
            else { var found = shown.FindIndex(e => string.Equals(e.Id, pick, StringComparison.OrdinalIgnoreCase));
                   if (found >= 0) idx = found; }
        }

        // Mark everything before the selected step visited (Back reaches it in a
        // preview) and give it a plausible decided outcome.
        for (var i = 0; i < idx; i++)
        {
            var e = shown[i];
            e.Outcome = e.Id == DemoSteps.SkippedInDemoId ? SetupStepOutcome.Skipped : SetupStepOutcome.Completed;
            e.IsVisited = true;
            // Pushed in order, so Back from the selected step reaches the one just before it.
            _history.Push(e);
        }
        // In design mode ShowAsync returns before any await, so the step is already shown when the
        // state below is applied.
        _ = ShowAsync(shown[idx], goingBack: false);

        switch (Environment.GetEnvironmentVariable("ELTADOR_SETUP_STATE"))
        {
            case "busy": IsBusy = true; break;
            case "error": ErrorMessage = Loc.T("setup-engine.error.step_failed"); break;
        }
    }
}
