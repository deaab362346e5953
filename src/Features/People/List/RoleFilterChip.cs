/*
 * A single chip in the directory's role filter row. Its owner supplies a match predicate over
 * PersonRow and a selection callback. The generated SelectCommand hands the chip itself to that
 * callback, leaving the owner to decide which chip becomes active. Count, ShowCount and IsActive
 * are observable state the chip never sets itself. CreateAll builds seven chips that share one
 * callback; the "admin" chip matches holders of either the admin or the support role.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.People.List;

/// <summary>
/// A role filter in the directory's chip row.
/// </summary>
public sealed partial class RoleFilterChip : ObservableObject
{
    private readonly Func<PersonRow, bool> _matches;
    private readonly Action<RoleFilterChip> _select;

    public RoleFilterChip(
        string key, string labelKey, Func<PersonRow, bool> matches, Action<RoleFilterChip> select)
    {
        Key = key;
        LabelKey = labelKey;
        _matches = matches;
        _select = select;
    }

    public string Key { get; }

    public string LabelKey { get; }

    /// <summary>Translated from <see cref="LabelKey"/> each time, so it follows a
    /// live language switch.</summary>
    public string Label => Loc.T(LabelKey);

    /// <summary>
    /// [ObservableProperty] generates a Count property that raises change notification when
    /// assigned.
    /// </summary>
    [ObservableProperty] private int _count;

    [ObservableProperty] private bool _showCount;

    [ObservableProperty] private bool _isActive;

    public bool Matches(PersonRow row) => _matches(row);

    /// <summary>
    /// The generated command is named SelectCommand and passes this chip to the owner's callback.
    /// </summary>
    [RelayCommand]
    private void Select() => _select(this);

    /// <summary>The standard chip row.</summary>
    public static List<RoleFilterChip> CreateAll(Action<RoleFilterChip> select) =>
    [
        new("all", "people-list.filter.all", _ => true, select),
        new("staff", "people-list.filter.staff", r => r.HasRole("staff"), select),
        new("parent", "people-list.filter.parents", r => r.HasRole("parent"), select),
        new("external", "people-list.filter.externals", r => r.HasRole("external"), select),
        new("admin", "people-list.filter.admin",
            r => r.HasRole("admin") || r.HasRole("support"), select),
        new("hr", "people-list.filter.hr", r => r.HasRole("hr"), select),
        new("terminal", "people-list.filter.terminals", r => r.HasRole("terminal"), select),
    ];
}
