using System.Linq;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.People.Detail;

/// <summary>Role rules. Pure functions, independent of the UI.</summary>
internal static class PersonRules
{
    /// <summary>All roles in order of precedence.</summary>
    public static readonly string[] RoleOrder = { "admin", "support", "hr", "staff", "terminal", "parent", "external" };

    /// <summary>
    /// Matching is case-insensitive, so "Admin" and "ADMIN" also count as staff type.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> StaffTypeRoles =
        new(new[] { "admin", "support", "hr", "staff" }, System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A subset of StaffTypeRoles, so every admin-type person is also staff-type.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> AdminTypeRoles =
        new(new[] { "admin", "support", "hr" }, System.StringComparer.OrdinalIgnoreCase);

    public const string PermChildren = "manage_children";
    public const string PermPeople = "manage_people";
    public const string PermAboutMe = "manage_about_me";

    /// <summary>Staff-type roles are admin/support/hr/staff.</summary>
    public static bool IsStaffType(HubPerson p) =>
        p.Roles.Any(r => StaffTypeRoles.Contains(r));

    /// <summary>Parent and external accounts have a password.</summary>
    public static bool HasPassword(HubPerson p) =>
        p.Roles.Any(r => r == "parent" || r == "external");

    /// <summary>admin/support/hr are full admin roles; staff is not.</summary>
    public static bool IsAdminType(HubPerson p) =>
        p.Roles.Any(r => AdminTypeRoles.Contains(r));

    /// <summary>Roles of a person in registry order — the highest-privilege
    /// role wins when a person holds more than one.</summary>
    public static System.Collections.Generic.IEnumerable<string> OrderedRoles(HubPerson p) =>
        p.Roles.OrderBy(r =>
        {
            // IndexOf is an exact, case-sensitive match. Unknown roles get RoleOrder.Length and
            // sort after every known role. OrderBy is stable, so unknown roles keep their original
            // relative order.
            var i = System.Array.IndexOf(RoleOrder, r);
            return i >= 0 ? i : RoleOrder.Length;
        });

    /// <summary>
    /// Returns null when the person has no roles.
    /// </summary>
    public static string? PrimaryRole(HubPerson p) => OrderedRoles(p).FirstOrDefault();

    /// <summary>First letter of the first word plus first letter of the last.</summary>
    public static string Initials(string name)
    {
        // Only the space character separates words, and repeated or edge spaces are dropped. For
        // example, "  mary ann smith " gives "MS", and an empty or all-space name gives "?".
        var parts = name.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch
        {
            0 => "?",
            1 => parts[0].Substring(0, 1).ToUpperInvariant(),
            _ => (parts[0].Substring(0, 1) + parts[^1].Substring(0, 1)).ToUpperInvariant(),
        };
    }

    /// <summary>UPPERCASE hex split into byte pairs joined by ':'.</summary>
    public static string FormatNfcUid(string uid) =>
        string.Join(":",
            Enumerable.Range(0, (uid.Length + 1) / 2)
                .Select(i => uid.ToUpperInvariant().Substring(i * 2, System.Math.Min(2, uid.Length - i * 2))));

    /// <summary>
    /// Roles gets a fresh list, so adding or removing roles on the copy leaves the original's list
    /// untouched. Every other member is assigned as-is.
    /// </summary>
    public static HubPerson Clone(HubPerson p) => new()
    {
        UserId = p.UserId,
        Email = p.Email,
        FullName = p.FullName,
        PhoneNumber = p.PhoneNumber,
        BrandId = p.BrandId,
        LocationId = p.LocationId,
        Roles = p.Roles.ToList(),
        BadgeCode = p.BadgeCode,
        NfcUid = p.NfcUid,
        FacialEnrolled = p.FacialEnrolled,
        Schedule = p.Schedule,
        Status = p.Status,
        HasCompletedSetup = p.HasCompletedSetup,
        MfaRequired = p.MfaRequired,
        Parent2faMethod = p.Parent2faMethod,
        JobTitle = p.JobTitle,
        AvatarUrl = p.AvatarUrl,
        CreatedAt = p.CreatedAt,
    };
}
