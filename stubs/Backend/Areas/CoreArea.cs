using System.Text.Json.Nodes;

namespace ZalvoVo.Backend.Areas;

/// <summary>
/// Sign-in and identity: <c>resolve-login-email</c>, <c>hub-people me</c>,
/// <c>hub-manage me.capabilities</c>, <c>my_roles()</c>; the keys of the core tables; the
/// anon read of <c>system_settings</c>; parents and externals see only their linked children.
/// </summary>
public sealed class CoreArea : IArea
{
    /// <summary>The permission names the capability flags are read from.</summary>
    public const string ManageChildren = "children.manage";
    public const string ManageAboutMe = "children.about_me";
    public const string ManagePeople = "people.manage";
    public static readonly string[] AllPermissions = [ManageChildren, ManageAboutMe, ManagePeople];

    /// <summary>Roles in order of weight: an account's "role" is the first it holds.</summary>
    public static readonly string[] RoleOrder = ["admin", "support", "hr", "staff", "parent", "external"];

    public void Map(Registry r)
    {
        r.PrimaryKey("profiles", "user_id");
        r.PrimaryKey("system_settings", "key");
        r.ForeignKey("user_id", "profiles", "user_id");
        r.ForeignKey("created_by", "profiles", "user_id");
        r.ForeignKey("author_id", "profiles", "user_id");
        r.ForeignKey("staff_id", "profiles", "user_id");

        r.AnonRead("system_settings");
        r.Scope("children", (caller, child) => !caller.IsAnon
            && (!IsFamily(caller) || r.Store.Where("child_guardians", g =>
                Store.Text(g["child_id"]) == Store.Text(child["id"]) && Store.Text(g["user_id"]) == caller.UserId).Count > 0));

        r.Function("resolve-login-email", ResolveLoginEmail, anonymous: true);
        r.Action("hub-people", "me", Me);
        r.Action("hub-manage", "me.capabilities", c => Capabilities(c.Caller));
        r.Rpc("my_roles", c => new JsonArray(c.Roles.Select(x => (JsonNode)x).ToArray()));
    }

    /// <summary>A parent or external professional holding no staff-type role.</summary>
    public static bool IsFamily(Caller c) => c.Has("parent", "external") && !c.Has("admin", "support", "hr", "staff");

    public static List<string> RolesOf(JsonObject? profile)
        => profile?["roles"] is JsonArray a
            ? a.Select(x => (Store.Text(x) ?? "").ToLowerInvariant()).Where(x => x.Length > 0).ToList()
            : [];

    public static string? MainRole(IEnumerable<string> roles)
    {
        var list = roles.ToList();
        return RoleOrder.FirstOrDefault(list.Contains) ?? list.FirstOrDefault();
    }

    /// <summary>A verified TOTP factor in <c>auth_factors</c> (user_id, factor_type, status).</summary>
    public static bool TotpEnrolled(Store store, string? userId)
        => store.Where("auth_factors", f => Store.Text(f["user_id"]) == userId
            && Store.Text(f["factor_type"]) == "totp" && Store.Text(f["status"]) == "verified").Count > 0;

    /// <summary>
    /// <c>{email, reason}</c> → <c>{matches:[{role, roles, twoFactor, setupComplete}], error}</c>.
    /// An unknown address gives no matches (the app then says "no account").
    /// </summary>
    private static object ResolveLoginEmail(Ctx c)
    {
        var email = (c.Str("email") ?? "").Trim().ToLowerInvariant();
        var matches = new JsonArray();
        if (email.Length > 0)
            foreach (var p in c.Store.Where("profiles", p => (Store.Text(p["email"]) ?? "").ToLowerInvariant() == email))
            {
                var roles = RolesOf(p);
                var uid = Store.Text(p["user_id"]);
                matches.Add(new JsonObject
                {
                    ["role"] = MainRole(roles),
                    ["roles"] = new JsonArray(roles.Select(x => (JsonNode)x).ToArray()),
                    ["twoFactor"] = TotpEnrolled(c.Store, uid) ? "totp" : Store.Text(p["parent_2fa_method"]) ?? "none",
                    ["setupComplete"] = p["has_completed_setup"]?.DeepClone(),
                });
            }
        return new JsonObject { ["matches"] = matches, ["error"] = null };
    }

    /// <summary><c>{profile, brand, location, roles, totp_enrolled}</c> for the caller.</summary>
    private static object Me(Ctx c)
    {
        var p = c.Profile;
        var brand = c.Store.Find("brands", "id", Store.Text(p?["brand_id"]));
        var location = c.Store.Find("locations", "id", Store.Text(p?["location_id"]));
        return new JsonObject
        {
            ["profile"] = p,
            ["brand"] = Pick(brand, "id", "name", "background_colour", "slug", "logo_url"),
            ["location"] = Pick(location, "id", "brand_id", "name", "display_name", "street_number", "street_name", "active"),
            ["roles"] = new JsonArray(c.Roles.Select(x => (JsonNode)x).ToArray()),
            ["totp_enrolled"] = TotpEnrolled(c.Store, c.UserId),
        };
    }

    /// <summary>
    /// <c>{isAdmin, canManageChildren, canManagePeople, canManageAboutMe, permissions}</c>: an admin
    /// has everything; HR and support manage people; a staff-type account has what its profile's
    /// <c>permissions</c> grant; parents and externals have nothing.
    /// </summary>
    public static JsonObject Capabilities(Caller c)
    {
        var perms = c.Profile?["permissions"] is JsonArray a
            ? a.Select(x => Store.Text(x) ?? "").Where(x => x.Length > 0).ToList()
            : [];
        bool admin = c.Has("admin"), staffish = c.Has("admin", "support", "hr", "staff");
        if (!staffish) perms.Clear();
        if (admin) perms.AddRange(AllPermissions);
        if (c.Has("hr", "support")) perms.Add(ManagePeople);
        perms = perms.Distinct().ToList();
        return new JsonObject
        {
            // The hub's admin-type roles: the home picks the admin or HR dashboard by role among them.
            ["isAdmin"] = c.Has("admin", "support", "hr"),
            ["canManageChildren"] = perms.Contains(ManageChildren),
            ["canManagePeople"] = perms.Contains(ManagePeople),
            ["canManageAboutMe"] = perms.Contains(ManageAboutMe),
            ["permissions"] = new JsonArray(perms.Select(x => (JsonNode)x).ToArray()),
        };
    }

    private static JsonObject? Pick(JsonObject? row, params string[] columns)
    {
        if (row is null) return null;
        var o = new JsonObject();
        foreach (var col in columns) o[col] = row[col]?.DeepClone();
        return o;
    }
}
