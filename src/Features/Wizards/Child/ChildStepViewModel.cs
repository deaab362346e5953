using System.Threading.Tasks;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Wizards.Child;

/// <summary>
/// One step of the add-child wizard. Steps hold their own state; the
/// wizard drives navigation and the save.
/// </summary>
public abstract class ChildStepViewModel : ViewModelBase
{
    protected ChildStepViewModel(AddChildViewModel wizard)
    {
        Wizard = wizard;
    }

    public AddChildViewModel Wizard { get; }

    public abstract string Key { get; }
    /// <summary>
    /// Built from Key, so each step needs a matching entry; Key "name" reads
    /// "wizard-child.rail.name".
    /// </summary>
    public string RailTitle => Loc.T($"wizard-child.rail.{Key}");
    public abstract string Heading { get; }
    public abstract string Lead { get; }
    public virtual string ContinueLabel => Loc.T("wizard-child.continue");
    public abstract bool IsValid { get; }
    public abstract string? Value { get; }

    public virtual void OnEntered() { }
    public virtual Task ReloadAsync() => Task.CompletedTask;

    /// <summary>
    /// The name step calls this instead of raising IsValid or Value itself.
    /// </summary>
    protected void Changed() => Wizard.StepStateChanged();

    protected string ChildLabel => Wizard.ChildLabel;
}
