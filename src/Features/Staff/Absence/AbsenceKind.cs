using Material.Icons;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Staff.Absence;

// One kind of leave — what it's called, what icon it carries, and how long a reason it needs.
//
// The underlying string `Key` is the DB value (`absence_requests.type`). Use `LabelKey` /
// `HelperKey` with `Loc.T` when you need the text, not the wire value.
public sealed record AbsenceKind(string Key,
                                 MaterialIconKind Icon,
                                 int MinReason,
                                 bool IsSickness)
{
    /// <summary>
    /// Both keys are built from the wire value. Renaming Key moves the lookups too, so each kind
    /// needs `staff-absence.type.&lt;key&gt;` and `staff-absence.helper.&lt;key&gt;` entries.
    /// </summary>
    public string LabelKey  => "staff-absence.type." + Key;
    public string HelperKey => "staff-absence.helper." + Key;

    // ---- The four kinds a person can book ------------------------------------------

    // No reason required.
    public static readonly AbsenceKind Sickness          = new("sickness",          MaterialIconKind.Thermometer,     MinReason: 0,   IsSickness: true);
    /// <summary>
    /// Reason minimums rank Holiday 100, Other 75 and FamilyEmergency 25. Sickness needs none.
    /// </summary>
    public static readonly AbsenceKind Holiday           = new("holiday",           MaterialIconKind.UmbrellaBeach,   MinReason: 100, IsSickness: false);
    public static readonly AbsenceKind FamilyEmergency   = new("family_emergency",  MaterialIconKind.HumanMaleFemaleChild, MinReason: 25, IsSickness: false);
    public static readonly AbsenceKind Other             = new("other",             MaterialIconKind.DotsHorizontal,  MinReason: 75, IsSickness: false);

    // ---- Taxonomy helpers ------------------------------------------------------------

    // The four kinds shown in the chooser, in the order they appear.
    public static IReadOnlyList<AbsenceKind> Requestable { get; } = new[] { Sickness, Holiday, FamilyEmergency, Other };

    // One kind's label + icon from its wire value. `sick` is an older key old rows may still
    // hold; treat it as sickness so existing data reads correctly.
    public static (string LabelKey, MaterialIconKind Icon) Describe(string? type) => type switch
    {
        "sickness" or "sick"    => (Sickness.LabelKey,         Sickness.Icon),
        "holiday"               => (Holiday.LabelKey,          Holiday.Icon),
        "family_emergency"      => (FamilyEmergency.LabelKey,  FamilyEmergency.Icon),
        "late"                  => ("staff-absence.type.late",        MaterialIconKind.AlarmClock),
        "appointment"           => ("staff-absence.type.appointment", MaterialIconKind.MedicalBag),
        _                       => (Other.LabelKey,            Other.Icon),
    };
}
