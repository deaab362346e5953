using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Setup.Engine;

/// <summary>
/// One phase's worth of the rail: a header the rail renders above this phase's steps,
/// plus its collapse and progress state.
/// </summary>
public sealed partial class SetupPhaseGroup : ObservableObject
{
    public SetupPhaseGroup(SetupPhase phase) => Phase = phase;

    public SetupPhase Phase { get; }

    /// <summary>The localised phase header.</summary>
    public string Title => Loc.T(PhaseTitleKey(Phase));

    /// <summary>The phase's step entries, in order.</summary>
    public ObservableCollection<SetupStepEntry> Steps { get; } = new();

    /// <summary>True when the rail shows this phase's steps under its header. False
    /// collapses those rows and shows <see cref="Summary"/> instead.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSummary))]
    private bool _isExpanded = true;

    /// <summary>True while one of this phase's steps is the current step.</summary>
    [ObservableProperty]
    private bool _isCurrent;

    /// <summary>
    /// How many of <see cref="Steps"/> have been finished (completed or skipped) so far.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Summary), nameof(IsComplete), nameof(ShowSummary))]
    private int _finishedCount;

    /// <summary>
    /// Steps is a plain collection, and its changes don't raise these computed properties. Whoever
    /// edits it must call NotifyStepsChanged.
    /// </summary>
    public bool HasSteps => Steps.Count > 0;

    /// <summary>True once every step in this phase has been finished (completed or
    /// skipped). An empty group is never complete.</summary>
    public bool IsComplete => Steps.Count > 0 && FinishedCount == Steps.Count;

    /// <summary>The inverse of <see cref="IsExpanded"/>.</summary>
    public bool ShowSummary => !IsExpanded;

    /// <summary>The header's summary line: a finished/total count while started, the
    /// step count before, and a done label once every step is finished.</summary>
    public string Summary
    {
        get
        {
            // Completion is checked first, so a finished phase reads as done rather than as a
            // count. With 3 steps, 0 finished gives the step count, 1 gives 1/3 and 3 gives the
            // done label. An empty group shows a step count of 0.
            if (IsComplete) return Loc.T("setup-engine.rail.phase_done");
            if (FinishedCount == 0) return Loc.T(Steps.Count == 1
                ? "setup-engine.rail.phase_steps_one"
                : "setup-engine.rail.phase_steps", Steps.Count);
            return Loc.T("setup-engine.rail.phase_count", FinishedCount, Steps.Count);
        }
    }

    /// <summary>Raised whenever <see cref="Steps"/> gains or loses a member.</summary>
    public void NotifyStepsChanged()
    {
        OnPropertyChanged(nameof(HasSteps));
        OnPropertyChanged(nameof(IsComplete));
        OnPropertyChanged(nameof(Summary));
    }

    /// <summary>Raised on language change.</summary>
    public void RefreshText()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Summary));
    }

    /// <summary>
    /// Any phase other than Device or Identity gets the personalise key. A phase added to the enum
    /// would show the personalise title until it gets its own arm here and in PhaseLabelKey.
    /// </summary>
    public static string PhaseTitleKey(SetupPhase phase) => phase switch
    {
        SetupPhase.Device => "setup-engine.phase.device",
        SetupPhase.Identity => "setup-engine.phase.identity",
        _ => "setup-engine.phase.personalise"
    };

    /// <summary>The label key for this phase, distinct from
    /// <see cref="PhaseTitleKey"/>.</summary>
    public static string PhaseLabelKey(SetupPhase phase) => phase switch
    {
        SetupPhase.Device => "setup-engine.phase.device_label",
        SetupPhase.Identity => "setup-engine.phase.identity_label",
        _ => "setup-engine.phase.personalise_label"
    };
}
