using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZalvoVo.Backend.Areas;

/// <summary>
/// The add-child and add-terminal wizards: <c>hub-people</c> children.create and
/// terminals.create, and the session times of the <c>attendance_windows</c> setting the
/// timetable steps label their mornings and afternoons with.
/// </summary>
public sealed class WizardsArea : IArea
{
    public static readonly string[] TerminalTypes = ["attendance", "observation", "onsite"];

    /// <summary>The bounds a session label reads: arrival from its start, departure to its end.</summary>
    private static readonly (string Key, string Part, string Time)[] WindowBounds =
    [
        ("morning_arrival", "start", "08:00"), ("morning_arrival", "end", "09:30"),
        ("morning_departure", "start", "11:30"), ("morning_departure", "end", "12:00"),
        ("afternoon_arrival", "start", "12:30"), ("afternoon_arrival", "end", "13:30"),
        ("afternoon_departure", "start", "15:30"), ("afternoon_departure", "end", "16:00"),
    ];

    public void Map(Registry r)
    {
        CompleteWindows(r.Store);
        r.Action("hub-people", "children.create", CreateChild);
        r.Action("hub-people", "terminals.create", CreateTerminal);
    }

    /// <summary>Adds the bounds the seeded <c>attendance_windows</c> lacks (or the row, when there is none).</summary>
    private static void CompleteWindows(Store store)
    {
        var row = store.Find("system_settings", "key", "attendance_windows");
        var value = row?["value"] as JsonObject ?? new JsonObject();
        foreach (var (key, part, time) in WindowBounds)
        {
            if (value[key] is not JsonObject window) value[key] = window = new JsonObject();
            window[part] ??= time;
        }
        if (row is null) store.Insert("system_settings", new JsonObject { ["key"] = "attendance_windows", ["value"] = value });
        else store.Update("system_settings", s => Store.Text(s["key"]) == "attendance_windows", new JsonObject { ["value"] = value.DeepClone() });
    }

    // ----- children.create -------------------------------------------------------------------

    /// <summary>
    /// <c>{brandId? (admins), nameMode, firstName?, middleName?, lastName?, firstInitials?,
    /// middleInitials?, lastInitials?, doubleName?, locationId?, schedule, guardianUserIds?}</c> →
    /// <c>{ok, child}</c>. Others than admins add to their own brand.
    /// </summary>
    private static object CreateChild(Ctx c)
    {
        if (!c.Has("admin") && CoreArea.Capabilities(c.Caller)["canManageChildren"]?.GetValue<bool>() != true)
            return c.Error(403, "You can't add children.");
        var brandId = c.Has("admin") ? c.Str("brandId") : Store.Text(c.Profile?["brand_id"]);
        if (c.Store.Find("brands", "id", brandId) is null) return c.Error(400, "Choose the child's brand.");

        string? Part(string key) => c.Str(key)?.Trim() is { Length: > 0 } v ? v : null;
        var mode = c.Str("nameMode") ?? "full";
        var complete = mode switch
        {
            "full" => Part("firstName") is not null && Part("lastName") is not null,
            "initials" => Part("firstInitials") is not null && Part("lastInitials") is not null,
            "double_barrel" => Part("firstName") is not null && Part("doubleName") is not null && Part("lastName") is not null,
            _ => false,
        };
        if (!complete) return c.Error(400, "The child's name is incomplete.");

        var locationId = c.Str("locationId");
        if (locationId is not null && Store.Text(c.Store.Find("locations", "id", locationId)?["brand_id"]) != brandId)
            return c.Error(400, "That location isn't in the child's brand.");
        var guardians = (c["guardianUserIds"] as JsonArray ?? []).Select(Store.Text).OfType<string>().Distinct().ToList();
        foreach (var user in guardians)
        {
            var p = c.Store.Find("profiles", "user_id", user);
            var roles = CoreArea.RolesOf(p);
            if (p is null || !(roles.Contains("parent") || roles.Contains("external")))
                return c.Error(400, "Only parents and professionals can be linked as guardians.");
            if (!c.Has("admin") && Store.Text(p["brand_id"]) != brandId)
                return c.Error(403, "Those guardians aren't in your brand.");
        }

        var row = new JsonObject
        {
            ["brand_id"] = brandId, ["location_id"] = locationId, ["room_id"] = null, ["name_mode"] = mode,
            ["first_name"] = Part("firstName"), ["middle_name"] = Part("middleName"), ["last_name"] = Part("lastName"),
            ["double_name"] = Part("doubleName"), ["first_initials"] = Part("firstInitials"),
            ["middle_initials"] = Part("middleInitials"), ["last_initials"] = Part("lastInitials"),
            ["status"] = "active", ["photo_url"] = null, ["consent_photos"] = null,
            ["schedule"] = c["schedule"]?.DeepClone(),
            ["birth_day"] = null, ["birth_month"] = null, ["allergies"] = null, ["medication"] = null,
            ["diagnosis"] = null, ["likes"] = null, ["dislikes_triggers"] = null,
            ["emergency_contact_name"] = null, ["emergency_contact_phone"] = null,
        };
        row["display_name"] = ChildrenArea.DisplayName(row);
        row["initials"] = ChildrenArea.Initials(Store.Text(row["display_name"]) ?? "");
        var child = c.Store.Write(tx =>
        {
            var added = tx.Insert("children", row);
            foreach (var user in guardians)
            {
                var roles = CoreArea.RolesOf(c.Store.Find("profiles", "user_id", user));
                tx.Insert("child_guardians", new JsonObject
                {
                    ["child_id"] = Store.Text(added["id"]), ["user_id"] = user,
                    ["relation"] = roles.Contains("external") && !roles.Contains("parent") ? "professional" : "parent",
                });
            }
            return added;
        });
        return c.Ok(new { child = ChildrenArea.ChildOut(c.Store, child) });
    }

    // ----- terminals.create ------------------------------------------------------------------

    /// <summary>
    /// <c>{name, brandId, locationId, email, type}</c> → <c>{ok, terminal}</c>: the terminal and
    /// the account its email signs in with (a person of role "terminal"). An email that has an
    /// account is refused (422).
    /// </summary>
    private static object CreateTerminal(Ctx c)
    {
        if (!c.Has("admin")) return c.Error(403, "Only admins can add terminals");
        var name = (c.Str("name") ?? "").Trim();
        var email = (c.Str("email") ?? "").Trim().ToLowerInvariant();
        var brandId = c.Str("brandId");
        var locationId = c.Str("locationId");
        var type = c.Str("type");
        if (name.Length < 2) return c.Error(400, "A terminal needs a name");
        if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$")) return c.Error(400, "A valid email address is needed");
        if (!TerminalTypes.Contains(type)) return c.Error(400, "type must be attendance, observation or onsite");
        if (c.Store.Find("brands", "id", brandId) is null) return c.Error(400, "No such brand");
        if (Store.Text(c.Store.Find("locations", "id", locationId)?["brand_id"]) != brandId)
            return c.Error(400, "That location isn't in the brand");
        if (c.Auth.UserByEmail(email) is not null
            || c.Store.Where("profiles", p => (Store.Text(p["email"]) ?? "").ToLowerInvariant() == email).Count > 0
            || c.Store.Where("terminals", t => (Store.Text(t["email"]) ?? "").ToLowerInvariant() == email).Count > 0)
            return c.Error(422, "A user with this email address has already been registered");

        // The tablet's account: a person of role "terminal" at the site, as the people list shows it.
        var userId = PeopleArea.AddAccount(c, name, email, null, "terminal", new JsonObject
        {
            ["brand_id"] = brandId, ["location_id"] = locationId, ["status"] = "active", ["has_completed_setup"] = true,
        });
        var terminal = c.Store.Insert("terminals", new JsonObject
        {
            ["name"] = name, ["brand_id"] = brandId, ["location_id"] = locationId, ["email"] = email,
            ["type"] = type, ["user_id"] = userId, ["features"] = new JsonObject(),
        });
        string[] cols = ["id", "name", "brand_id", "location_id", "email", "type", "user_id", "created_at"];
        var o = new JsonObject();
        foreach (var col in cols) o[col] = terminal[col]?.DeepClone();
        return c.Ok(new { terminal = o });
    }
}
