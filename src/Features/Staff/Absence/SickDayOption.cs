/*
 * Holds one fixed sick-leave length for the absence form: its day count, a label built once at
 * construction, and a command that hands the count to the form's callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Staff.Absence;

/// <summary>One quick-pick length for a self-report — a pill in the form's row.</summary>
public sealed partial class SickDayOption : ObservableObject
{
    public SickDayOption(int days, Action<int> choose)
    {
        Days = days;
        // A count of 1 uses the singular key and any other count, such as 3, the plural key; both
        // receive the count.
        Label = Loc.T(days == 1 ? "staff-absence.form.day_one" : "staff-absence.form.days", days);
        Select = new RelayCommand(() => choose(days));
    }

    public int Days { get; }
    public string Label { get; }

    public IRelayCommand Select { get; }

    [ObservableProperty] private bool _isSelected;
}
