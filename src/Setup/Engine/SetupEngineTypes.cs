using Avalonia.Animation;
using Material.Icons;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Setup.Engine;

namespace ZalvoVo.Desktop.Setup
{
    /// <summary>The wizard's three phases, in the order the catalog sorts them.</summary>
    public enum SetupPhase { Device, Identity, Personalise }

    /// <summary>How a step ended: not decided yet, finished through Continue, or skipped.</summary>
    public enum SetupStepOutcome { None, Completed, Skipped }

    /// <summary>First run shows every step; a re-run only the rerunnable ones.</summary>
    public enum SetupWizardMode { FirstRun, Rerun }

    /// <summary>Marks a view model as a wizard step, found by <see cref="SetupStepCatalog"/>.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class SetupStepAttribute(string id) : Attribute
    {
        public string Id { get; } = id;
        public SetupPhase Phase { get; set; }
        public int Order { get; set; }
        /// <summary>Whether "Run setup again" offers the step.</summary>
        public bool Rerunnable { get; set; } = true;
    }

    /// <summary>One page of the wizard.</summary>
    public interface ISetupStep
    {
        string TitleKey { get; }
        bool CanContinue { get; }
        bool IsSkippable { get; }
        bool ShouldShow() => true;
        Task OnEnterAsync() => Task.CompletedTask;
        /// <summary>False keeps the wizard on the step.</summary>
        Task<bool> OnLeavingAsync();
    }

    /// <summary>What a step may ask of the wizard that shows it.</summary>
    public interface ISetupWizardHost
    {
        IReadOnlyList<SetupStepInfo> Steps { get; }
        bool GoToStep(string id);
        Task ContinueAsync();
        void RefreshSteps();
    }

    /// <summary>A step that wants the host handed to it when it is added.</summary>
    public interface ISetupHostAware
    {
        void AttachHost(ISetupWizardHost host);
    }

    /// <summary>A step told when it stops being the one on screen.</summary>
    public interface ISetupStepExit
    {
        void OnExited();
    }
}

namespace ZalvoVo.Desktop.Setup.Engine
{
    /// <summary>The transition between two steps; the wizard reverses it going back.</summary>
    public static class StepTransition
    {
        public static IPageTransition Instance { get; } = new PageSlide(TimeSpan.FromMilliseconds(220));
    }

    /// <summary>The frame around the current step: header (icon, phase, position, title,
    /// description) and the step's own view as the body.</summary>
    public sealed class SetupStepFrameViewModel(SetupStepEntry entry, int position, int total)
        : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        private int _position = position, _total = total;

        public object Body => entry.Vm;
        public bool ShowHeader => !(entry.Presentation?.ShowsOwnHeader ?? false);
        public bool IsBare => entry.Presentation?.IsBorderless ?? false;
        public bool HasIcon => entry.Icon is not null;
        public MaterialIconKind Icon => entry.Icon ?? default;
        public string Eyebrow => Loc.T(SetupPhaseGroup.PhaseLabelKey(entry.Phase));
        public string StepLabel => Loc.T("setup-engine.rail.progress", _position, _total);
        public bool IsRequired => !entry.CanSkip;
        public string Title => entry.Title;
        public string Description => entry.Presentation?.SubtitleKey is { } key ? Loc.T(key) : "";
        public bool HasDescription => entry.Presentation?.SubtitleKey is not null;

        public void SetPosition(int position, int total)
        {
            (_position, _total) = (position, total);
            OnPropertyChanged(nameof(StepLabel));
        }

        /// <summary>Raised on language change.</summary>
        public void RefreshText() => OnPropertyChanged(string.Empty);
    }
}
