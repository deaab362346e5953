/*
 * Holds one step of a stepper as a bindable object: a fixed index and localization key, a 1-based
 * number and a translated title, plus observable flags that decide which badge the step shows. The
 * Go command passes the step's index to the navigation callback given by the owner, but only when
 * the step is reachable and not already current.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Wizards.Parent;

/// <summary>One step of the Parents module's stepper. The text is bound to the key in the active language.</summary>
public sealed partial class ParentWizardStepItem : ObservableObject
{
    private readonly Action<int> _go;

    public ParentWizardStepItem(int index, string titleKey, Action<int> go)
    {
        Index = index;
        TitleKey = titleKey;
        _go = go;
    }

    public int Index { get; }
    public string TitleKey { get; }
    /// <summary>
    /// Index 0 is shown as "1", formatted with the current culture.
    /// </summary>
    public string Number => (Index + 1).ToString(System.Globalization.CultureInfo.CurrentCulture);
    public string Title => Loc.T(TitleKey);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSummary))]
    private string? _summary;

    public bool HasSummary => !string.IsNullOrEmpty(Summary);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowNumber))]
    [NotifyPropertyChangedFor(nameof(ShowCheck))]
    private bool _isCurrent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowNumber))]
    [NotifyPropertyChangedFor(nameof(ShowCheck))]
    private bool _isDone;

    [ObservableProperty] private bool _isReachable;
    [ObservableProperty] private bool _isLast;

    /// <summary>
    /// A step that is both done and current still shows its number; the check appears only on
    /// finished steps the user has moved past.
    /// </summary>
    public bool ShowNumber => !IsDone || IsCurrent;
    public bool ShowCheck => IsDone && !IsCurrent;

    [RelayCommand]
    private void Go()
    {
        if (IsReachable && !IsCurrent) _go(Index);
    }
}
