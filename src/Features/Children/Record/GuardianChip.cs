/*
 * Represents one guardian as a fixed chip whose remove command hands the chip itself to a callback
 * supplied by its owner, which decides what removal means; the chip never removes itself.
 */
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Children.Record;

/// <summary>One guardian on the child's record — a chip with a remove button in the edit tab.</summary>
public sealed class GuardianChip
{
    private readonly Action<GuardianChip> _remove;

    public GuardianChip(string userId, string name, bool isExternal, Action<GuardianChip> remove)
    {
        UserId = userId;
        Name = name;
        IsExternal = isExternal;
        _remove = remove;
        // The lambda passes this instance, so the owner can tell which chip to drop.
        RemoveCommand = new RelayCommand(() => _remove(this));
    }

    public string UserId { get; }
    public string Name { get; }
    public bool IsExternal { get; }
    public string Initials => NameInitials.Of(Name);

    public IRelayCommand RemoveCommand { get; }
    public string RemoveTip => Loc.T("child-record.edit.guardians.remove", Name);
}
