/*
 * Builds one-based numbered card view models from DemoDoor records and, when the step is
 * selectable, preselects the first card. Each card keeps a reference to its owning step, and its
 * Select command calls back into SelectDoor, which marks only the given card selected and
 * refreshes CanContinue.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;

namespace ZalvoVo.Desktop.Setup.Engine;

/// <summary>
/// Info-cards demo step: a numbered list of cards; when selectable, one
/// card must be selected before the step can continue.
/// </summary>
internal sealed class DemoDoorsStepViewModel : DemoStepBase
{
    public ObservableCollection<DemoDoorVm> Doors { get; } = new();

    public DemoDoorsStepViewModel(string titleKey, string subtitleKey,
        string icon, bool skippable, bool selectable,
        params DemoDoor[] doors) : base(titleKey, subtitleKey, icon, skippable)
    {
        Selectable = selectable;
        // Card numbers start at one, so the record at index 2 is shown as "3".
        for (var i = 0; i < doors.Length; i++)
            Doors.Add(new DemoDoorVm(this, doors[i], i + 1));
        // With no cards nothing is preselected, so a selectable step cannot continue.
        if (selectable && Doors.Count > 0)
            Doors[0].IsSelected = true;
    }

    public bool Selectable { get; }

    public override bool CanContinue => !Selectable || Doors.Any(d => d.IsSelected);

    public void SelectDoor(DemoDoorVm d)
    {
        if (!Selectable)
            return;
        foreach (var door in Doors)
            door.IsSelected = ReferenceEquals(door, d);
        // A card's IsSelected change notifies only that card, so the step raises CanContinue
        // itself.
        OnPropertyChanged(nameof(CanContinue));
    }
}

internal sealed record DemoDoor(string Title, string Caption, string Icon);

internal sealed partial class DemoDoorVm : ObservableObject
{
    private readonly DemoDoorsStepViewModel _owner;

    public DemoDoorVm(DemoDoorsStepViewModel owner, DemoDoor d, int number)
    {
        _owner = owner;
        Title = d.Title;
        Caption = d.Caption;
        Icon = DemoIcons.Parse(d.Icon);
        Number = number.ToString();
    }

    public string Title { get; }
    public string Caption { get; }
    public MaterialIconKind Icon { get; }
    public string Number { get; }
    /// <summary>
    /// Exposes the owner's flag so each card can bind to it directly.
    /// </summary>
    public bool Selectable => _owner.Selectable;

    [ObservableProperty]
    private bool _isSelected;

    [RelayCommand]
    private void Select() => _owner.SelectDoor(this);
}
