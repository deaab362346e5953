using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Children.Record;

/// <summary>One day of the child's schedule, with its morning and afternoon slots.</summary>
public sealed record DaySlots(string Label, bool Am, bool Pm);

/// <summary>One row of the child record's list of adults authorised to collect the child.</summary>
public sealed record GuardianRow(string Name, bool IsExternal)
{
    /// <summary>
    /// Derived from Name on every read; the record stores no initials.
    /// </summary>
    public string Initials => NameInitials.Of(Name);

    /// <summary>
    /// Any adult not marked external is labelled as a parent; there is no third relation.
    /// </summary>
    public string RelationLabel => Loc.T(IsExternal ? "child-record.relation.external" : "child-record.relation.parent");
}
