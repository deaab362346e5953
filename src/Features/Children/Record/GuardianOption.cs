using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.Children.Record;

/// <summary>One row in the guardian picker — backed by a hub party member.</summary>
public sealed partial class GuardianOption : ObservableObject
{
    private readonly Action<GuardianOption> _toggle;

    public GuardianOption(HubPerson person, bool selected, Action<GuardianOption> toggle)
    {
        UserId = person.UserId;
        Name = person.Name;
        // A null email becomes empty, so HasEmail is a plain length check.
        Email = person.Email ?? "";
        // A person with the "external" role who is not also a parent counts as external.
        IsExternal = person.Roles.Contains("external", StringComparer.OrdinalIgnoreCase) &&
                     !person.Roles.Contains("parent", StringComparer.OrdinalIgnoreCase);
        RoleLabel = Loc.T(IsExternal ? "child-record.relation.external" : "child-record.relation.parent");
        _isSelected = selected;
        _toggle = toggle;
    }

    public string UserId { get; }
    public string Name { get; }
    public string Email { get; }
    public bool HasEmail => Email.Length > 0;
    public bool IsExternal { get; }
    public string RoleLabel { get; }
    public string Initials => NameInitials.Of(Name);

    /// <summary>Two-way for the row's checkbox: a change is routed through the toggle callback
    /// rather than set directly.</summary>
    public bool Picked
    {
        get => IsSelected;
        // The setter never changes IsSelected itself; the owner's toggle callback must set it, or
        // Picked keeps returning the old value.
        set { if (value != IsSelected) _toggle(this); }
    }

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Raises the Picked change too, so the checkbox follows IsSelected when the owner changes it.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => OnPropertyChanged(nameof(Picked));
}
