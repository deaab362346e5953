namespace ZalvoVo.Desktop.Core.Navigation;

/// <summary>
/// Member order is navigation order, because the catalogue sorts on the numeric value.
/// </summary>
public enum NavSection
{
    Overview,
    Children,
    People,
    Communication,
    Operations,
    Admin,
    Account,
}

/// <summary>
/// Marks a ViewModel as a navigation entry. The catalogue is discovered from the assembly
/// (see <see cref="FeatureCatalog"/>).
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class NavFeatureAttribute : Attribute
{
    /// <summary>
    /// The attribute is not inherited, so a subclass of a marked view model is a feature only if it
    /// is marked itself.
    /// </summary>
    public NavFeatureAttribute(string key)
    {
        Key = key;
        TitleKey = "";
        Icon = "CircleOutline";
    }

    public string Key { get; }

    /// <summary>String-table key; resolved through <see cref="Localization.Loc"/>.</summary>
    public string TitleKey { get; set; }

    public string Icon { get; set; }

    /// <summary>
    /// Defaults: unmarked properties put a feature in Operations at Order 100.
    /// </summary>
    public NavSection Section { get; set; } = NavSection.Operations;

    /// <summary>Ordering within the section.</summary>
    public int Order { get; set; } = 100;

    /// <summary>Empty = every role.</summary>
    public string[] Roles { get; set; } = Array.Empty<string>();

    /// <summary>Extra capability the actor must hold.</summary>
    public string? Capability { get; set; }

    /// <summary>Reachable but excluded from the visible catalogue (detail pages).</summary>
    public bool Hidden { get; set; }
}
