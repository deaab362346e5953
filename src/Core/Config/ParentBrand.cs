namespace ZalvoVo.Desktop.Core.Config;

/// <summary>
/// The parent-brand edition serves parents and external professionals only. It is switched on by
/// <c>ZALVOVO_PARENT_BRAND=1</c>; by default the program serves every role.
/// </summary>
public static class ParentBrand
{
    public static bool Enabled { get; } = Environment.GetEnvironmentVariable("ZALVOVO_PARENT_BRAND") == "1";

    private static readonly string[] StaffTypeRoles = { "admin", "support", "hr", "staff" };

    /// <summary>True when this edition must turn the roles away as staff.</summary>
    public static bool IsStaffType(IEnumerable<string> roles) =>
        Enabled && roles.Any(r => StaffTypeRoles.Contains(r, StringComparer.OrdinalIgnoreCase));
}
