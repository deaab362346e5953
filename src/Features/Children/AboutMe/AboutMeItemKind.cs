using Material.Icons;

namespace ZalvoVo.Desktop.Features.Children.AboutMe;

/// <summary>The sections of the sheet, in the order the sheet shows them.</summary>
public enum AboutMeItemKind { Allergies, Medication, MedicalNeeds, Loves, FindsHard }

/// <summary>One chip under the name on the page: place, birthday or sessions.</summary>
public sealed record AboutMeChip(MaterialIconKind Icon, string Text);
