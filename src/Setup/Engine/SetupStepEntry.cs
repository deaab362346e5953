using System;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.ViewModels;
using Material.Icons;

namespace ZalvoVo.Desktop.Setup.Engine;

public sealed partial class SetupStepEntry : ObservableObject
{
    public SetupStepEntry(ViewModelBase vm, SetupStepAttribute meta)
    {
        Vm = vm;
        // Throws InvalidCastException unless vm implements ISetupStep. The catalog only builds
        // entries from types it has already checked for that interface.
        Step = (ISetupStep)vm;
        Meta = meta;
    }

    /// <summary>The step's ViewModel — exposed so the host can bind it as the inner
    /// page <c>DataContext</c>.</summary>
    public ViewModelBase Vm { get; }

    /// <summary>The step's ISetupStep interface view of <see cref="Vm"/> (same instance).</summary>
    public ISetupStep Step { get; }

    /// <summary>
    /// Read once at discovery and shared by every entry made for that step type. Id and Phase come
    /// from here, not from the ViewModel.
    /// </summary>
    public SetupStepAttribute Meta { get; }

    /// <summary>The step's optional presentation chrome, or null when the step doesn't
    /// provide any.</summary>
    public ISetupStepPresentation? Presentation => Vm as ISetupStepPresentation;

    public string Id => Meta.Id;

    public SetupPhase Phase => Meta.Phase;

    /// <summary>True when the user may skip this step: the step says it is skippable and
    /// it is not in the Identity phase.</summary>
    public bool CanSkip => Phase != SetupPhase.Identity && Step.IsSkippable;

    /// <summary>The localised rail-row title.</summary>
    public string Title => Loc.T(Step.TitleKey);

    /// <summary>Whether this row is the step currently shown in the host.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCurrentStep), nameof(IsDone), nameof(IsSkipped),
        nameof(IsUpcoming), nameof(IsClickable), nameof(BottomLineActive))]
    private bool _isCurrent;

    /// <summary>How the step ended (none, completed, or skipped).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsDone), nameof(IsSkipped), nameof(IsUpcoming), nameof(BottomLineActive))]
    private SetupStepOutcome _outcome;

    /// <summary>True once the user has navigated to this step. Drives
    /// <see cref="IsClickable"/> along with <see cref="IsCurrent"/>.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsClickable))]
    private bool _isVisited;

    /// <summary>This row opens its phase group.</summary>
    [ObservableProperty]
    private bool _isFirstInGroup;

    /// <summary>This row closes its phase group.</summary>
    [ObservableProperty]
    private bool _isLastInGroup;

    /// <summary>The line at this row's top edge is accent-lit.</summary>
    [ObservableProperty]
    private bool _topLineActive;

    /// <summary>
    /// IsCurrent overrides Outcome. With the outcomes None, Completed and Skipped, exactly one of
    /// these four flags is true, so a current row never shows as done.
    /// </summary>
    public bool IsCurrentStep => IsCurrent;
    public bool IsDone => !IsCurrent && Outcome == SetupStepOutcome.Completed;
    public bool IsSkipped => !IsCurrent && Outcome == SetupStepOutcome.Skipped;
    public bool IsUpcoming => !IsCurrent && Outcome == SetupStepOutcome.None;

    /// <summary>Clickable (re-navigable) once visited and not the row currently shown.
    /// Driven by <see cref="IsVisited"/> alone, not by completion.</summary>
    public bool IsClickable => IsVisited && !IsCurrent;

    /// <summary>True when the bottom accent line should light: once completed or
    /// skipped, but never the CURRENT row.</summary>
    public bool BottomLineActive => !IsCurrent && Outcome != SetupStepOutcome.None;

    /// <summary>The Material icon kind for this row's badge, or null for none
    /// (no kind given, or an unknown name).</summary>
    public MaterialIconKind? Icon
    {
        get
        {
            string? kind = Presentation?.IconKind;
            // Enum.TryParse is case-sensitive here, so "checkCircleOutline" yields no badge. An
            // unknown name gives null rather than throwing.
            return kind != null && Enum.TryParse<MaterialIconKind>(kind, out var k) ? k : null;
        }
    }

    /// <summary>Asks the step whether it should show; a step that throws is logged and
    /// shown.</summary>
    public bool SafeShouldShow()
    {
        // A throwing check shows the step rather than hiding it, so a broken condition can't
        // silently drop a page from the wizard.
        try { return Step.ShouldShow(); }
        catch (Exception ex)
        {
            Core.Log.Error($"setup step '{Id}' ShouldShow() threw; showing it", ex);
            return true;
        }
    }

    /// <summary>Raised on language change so the rail title stays fresh.</summary>
    public void RefreshText() => OnPropertyChanged(nameof(Title));

    /// <summary>Immutable snapshot of the step's id, phase, title key and progress.</summary>
    public SetupStepInfo ToInfo() => new(Id, Phase, Step.TitleKey,
        IsVisited || IsCurrent, Outcome == SetupStepOutcome.Completed, Outcome == SetupStepOutcome.Skipped);
}
