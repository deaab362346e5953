using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Localization;
using Material.Icons;

namespace ZalvoVo.Desktop.Features.Staff.Absence;

/// <summary>
/// One selectable kind in the absence form. A small class rather than ViewModel properties so
/// the dialog is a loop over <see cref="AbsenceKind.Requestable"/> — adding a kind to that list
/// is the only step needed to offer it here, and no index-to-kind mapping to keep in step.
/// </summary>
public sealed partial class KindOption : ObservableObject
{
    public KindOption(AbsenceKind kind, Action<AbsenceKind> choose)
    {
        Kind = kind;
        // The label is resolved once here, so it keeps the language that was active when the
        // option was built.
        Label = Loc.T(kind.LabelKey);
        // The kind is captured at construction; the command never sets IsSelected, so the owner
        // must update it.
        Select = new RelayCommand(() => choose(kind));
    }

    public AbsenceKind Kind { get; }
    public string Label { get; }

    public MaterialIconKind Icon => Kind.Icon;

    public IRelayCommand Select { get; }

    [ObservableProperty] private bool _isSelected;
}
