using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Children.Record;

/// <summary>Un giorno dell'agenda del bambino con le fasce mattina/pomeriggio.</summary>
public sealed record DaySlots(string Label, bool Am, bool Pm);

/// <summary>Riga dell'elenco adulti autorizzati al ritiro nella scheda del bambino.</summary>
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
