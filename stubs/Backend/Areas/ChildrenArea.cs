using System.Text.Json.Nodes;

namespace ZalvoVo.Backend.Areas;

/// <summary>
/// Children: the list with guardians, a child's detail, update, photo and delete (brokers
/// <c>hub-people</c> / <c>hub-manage</c>; the photo goes to the public storage of AdminArea); the
/// child-record tables (attendance, consents, morning notes, observations) with their upsert keys,
/// scoped for families to their own children.
/// </summary>
public sealed class ChildrenArea : IArea
{
    /// <summary>Tables of rows that belong to one child (<c>child_id</c>); removed with the child.</summary>
    private static readonly string[] ChildTables =
        ["child_guardians", "attendance", "child_consents", "morning_notes", "observations", "child_photos", "mood_checkins"];

    public void Map(Registry r)
    {
        foreach (var t in ChildTables.Where(t => t != "child_guardians"))
            r.Scope(t, (caller, row) => !CoreArea.IsFamily(caller) || Linked(r.Store, caller, Store.Text(row["child_id"])));
        r.Scope("child_guardians", (caller, row) => !CoreArea.IsFamily(caller)
            || Store.Text(row["user_id"]) == caller.UserId || Linked(r.Store, caller, Store.Text(row["child_id"])));

        r.Action("hub-people", "children.list", ChildrenList);
        r.Action("hub-people", "children.delete", ChildrenDelete);
        r.Action("hub-manage", "children.detail", ChildDetail);
        r.Action("hub-manage", "children.update", ChildUpdate);
        r.Action("hub-manage", "children.photo", ChildPhoto);
    }

    // ----- storage -----------------------------------------------------------------------

    private static string ContentType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".webp" => "image/webp",
        ".gif" => "image/gif",
        _ => "image/jpeg",
    };

    // ----- who may do what ---------------------------------------------------------------

    private static bool Linked(Store store, Caller caller, string? childId)
        => childId is not null && store.Where("child_guardians", g =>
            Store.Text(g["child_id"]) == childId && Store.Text(g["user_id"]) == caller.UserId).Count > 0;

    private static bool Can(Ctx c, string flag) => CoreArea.Capabilities(c.Caller)[flag]?.GetValue<bool>() == true;

    private static string? BrandOf(Ctx c) => Store.Text(c.Profile?["brand_id"]);

    /// <summary>An admin reaches every child; anyone else the children of their own brand.</summary>
    private static bool InReach(Ctx c, JsonObject child)
        => c.Has("admin") || (BrandOf(c) is { } brand && Store.Text(child["brand_id"]) == brand);

    private static string? ChildId(Ctx c) => c.Str("childId") ?? c.Str("p_child_id") ?? c.Str("child_id");

    // ----- replies -----------------------------------------------------------------------

    /// <summary>A child as the brokers answer it: every column, its <c>name</c> and its guardians.</summary>
    internal static JsonObject ChildOut(Store store, JsonObject child)
    {
        var o = Store.Copy(child);
        o["name"] = Store.Text(child["display_name"]);
        var id = Store.Text(child["id"]);
        var guardians = new JsonArray();
        foreach (var g in store.Where("child_guardians", g => Store.Text(g["child_id"]) == id))
        {
            var p = store.Find("profiles", "user_id", Store.Text(g["user_id"]));
            var roles = CoreArea.RolesOf(p);
            guardians.Add(new JsonObject
            {
                ["user_id"] = Store.Text(g["user_id"]),
                ["name"] = PersonName(p),
                ["relation"] = roles.Contains("external") && !roles.Contains("parent") ? "external" : "parent",
            });
        }
        o["guardians"] = guardians;
        return o;
    }

    private static string? PersonName(JsonObject? p)
        => Store.Text(p?["full_name"]) ?? Store.Text(p?["display_name"]) ?? Store.Text(p?["email"]);

    private static JsonArray Array(IEnumerable<JsonObject> rows) => new(rows.Select(x => (JsonNode)x).ToArray());

    // ----- hub-people ----------------------------------------------------------------------

    /// <summary><c>{}</c> → <c>{children}</c>, each with its guardians; for admins, support and those who manage children or their About Me.</summary>
    private static object ChildrenList(Ctx c)
    {
        if (!c.Has("admin", "support") && !Can(c, "canManageChildren") && !Can(c, "canManageAboutMe"))
            return c.Error(403, "You can't see the children list.");
        // Support's home is the admin dashboard, whose totals count every child, so support reads them all.
        var rows = c.Store.Where("children", ch => c.Has("support") || InReach(c, ch))
            .OrderBy(ch => Store.Text(ch["display_name"]), StringComparer.OrdinalIgnoreCase)
            .Select(ch => ChildOut(c.Store, ch));
        return new JsonObject { ["children"] = Array(rows) };
    }

    /// <summary><c>{childId}</c> → <c>{ok}</c>; admins only. Gone is a 404; the child's own rows go with it.</summary>
    private static object ChildrenDelete(Ctx c)
    {
        if (!c.Has("admin")) return c.Error(403, "Only an admin can delete a child.");
        var id = ChildId(c);
        if (id is null || c.Store.Find("children", "id", id) is null) return c.Error(404, "That child no longer exists.");
        c.Store.Write(tx =>
        {
            foreach (var t in ChildTables) tx.Delete(t, row => Store.Text(row["child_id"]) == id);
            return tx.Delete("children", row => Store.Text(row["id"]) == id);
        });
        return c.Ok();
    }

    // ----- hub-manage ----------------------------------------------------------------------

    private static bool MayManage(Ctx c) => c.Has("admin") || Can(c, "canManageChildren") || Can(c, "canManageAboutMe");

    /// <summary><c>{childId|p_child_id}</c> → <c>{ok, child}</c>; a child that is gone comes back without
    /// <c>child</c>, one of another brand is a 403.</summary>
    private static object ChildDetail(Ctx c)
    {
        if (!MayManage(c)) return c.Error(403, "You can't open this child's details.");
        var child = c.Store.Find("children", "id", ChildId(c));
        if (child is null) return c.Ok();
        return InReach(c, child) ? c.Ok(new { child = ChildOut(c.Store, child) }) : c.Error(403, "This child belongs to another setting.");
    }

    /// <summary>camelCase request keys → columns; absent keys are left alone.</summary>
    private static readonly (string Key, string Column)[] UpdateKeys =
    [
        ("nameMode", "name_mode"), ("firstName", "first_name"), ("middleName", "middle_name"),
        ("lastName", "last_name"), ("doubleName", "double_name"), ("firstInitials", "first_initials"),
        ("middleInitials", "middle_initials"), ("lastInitials", "last_initials"), ("status", "status"),
        ("schedule", "schedule"), ("brandId", "brand_id"), ("locationId", "location_id"),
        ("allergies", "allergies"), ("medication", "medication"), ("diagnosis", "diagnosis"),
        ("likes", "likes"), ("dislikesTriggers", "dislikes_triggers"),
        ("emergencyContactName", "emergency_contact_name"), ("emergencyContactPhone", "emergency_contact_phone"),
        ("birthDay", "birth_day"), ("birthMonth", "birth_month"),
    ];

    /// <summary>
    /// <c>{childId, …changed fields, guardians|guardianUserIds?}</c> → <c>{ok, child}</c>. Moving a
    /// child to another brand or location is an admin's; "" clears a location, 0 a birthday.
    /// The display name and initials follow the name fields.
    /// </summary>
    private static object ChildUpdate(Ctx c)
    {
        if (!MayManage(c)) return c.Error(403, "You can't change this child.");
        var id = ChildId(c);
        var child = c.Store.Find("children", "id", id);
        if (child is null || !InReach(c, child)) return c.Error(404, "That child no longer exists.");
        if (!c.Has("admin") && (c.Body.ContainsKey("brandId") || c.Body.ContainsKey("locationId")))
            return c.Error(403, "Only an admin can move a child to another brand or setting.");

        var patch = new JsonObject();
        foreach (var (key, column) in UpdateKeys)
        {
            if (!c.Body.TryGetPropertyValue(key, out var v) || v is null) continue;
            var value = v.DeepClone();
            if (column is "location_id" or "brand_id" && Store.Text(value) is "") value = null;
            if (column is "birth_day" or "birth_month" && Store.Text(value) is "0") value = null;
            patch[column] = value;
        }
        var merged = Store.Copy(child);
        foreach (var (k, v) in patch) merged[k] = v?.DeepClone();
        if (patch.Any(kv => kv.Key is "name_mode" or "first_name" or "middle_name" or "last_name" or "double_name"
                or "first_initials" or "middle_initials" or "last_initials"))
        {
            patch["display_name"] = DisplayName(merged);
            patch["initials"] = Initials(Store.Text(patch["display_name"]) ?? "");
        }
        var guardians = (c["guardianUserIds"] ?? c["guardians"]) as JsonArray;
        c.Store.Write(tx =>
        {
            if (patch.Count > 0) tx.Update("children", row => Store.Text(row["id"]) == id, patch);
            if (guardians is null) return 0;
            var want = guardians.Select(Store.Text).OfType<string>().ToHashSet();
            tx.Delete("child_guardians", g => Store.Text(g["child_id"]) == id && !want.Contains(Store.Text(g["user_id"]) ?? ""));
            var have = tx.Rows("child_guardians").Where(g => Store.Text(g["child_id"]) == id)
                .Select(g => Store.Text(g["user_id"])).ToHashSet();
            foreach (var user in want.Where(u => !have.Contains(u)))
            {
                var roles = CoreArea.RolesOf(c.Store.Find("profiles", "user_id", user));
                tx.Insert("child_guardians", new JsonObject
                {
                    ["child_id"] = id, ["user_id"] = user,
                    ["relation"] = roles.Contains("external") && !roles.Contains("parent") ? "professional" : "parent",
                });
            }
            return 0;
        });
        return c.Ok(new { child = ChildOut(c.Store, c.Store.Find("children", "id", id)!) });
    }

    /// <summary>
    /// <c>{childId, base64, type|mime}</c> → <c>{ok, photoUrl}</c>: the picture is kept in the
    /// <c>child-photos</c> bucket under a new name; <c>{childId, remove:true}</c> clears it.
    /// </summary>
    private static object ChildPhoto(Ctx c)
    {
        if (!c.Has("admin") && !Can(c, "canManageChildren")) return c.Error(403, "You can't change this child's photo.");
        var id = ChildId(c);
        var child = c.Store.Find("children", "id", id);
        if (child is null || !InReach(c, child)) return c.Error(404, "That child no longer exists.");
        if (child["consent_photos"] is JsonValue consent && Store.Text(consent) == "false" && c.Bool("remove") != true)
            return c.Fail("The family has not agreed to photos.");

        string? url = null;
        if (c.Bool("remove") != true)
        {
            byte[] bytes;
            try { bytes = Convert.FromBase64String(c.Str("base64") ?? ""); }
            catch (FormatException) { return c.Error(400, "The picture could not be read."); }
            if (bytes.Length == 0) return c.Error(400, "The picture is empty.");
            var ext = (c.Str("mime") ?? c.Str("type")) switch { "image/png" => "png", "image/webp" => "webp", _ => "jpg" };
            url = AdminArea.PutObject(c, "child-photos", $"{id}/{Guid.NewGuid():N}.{ext}", bytes, ContentType("." + ext));
        }
        c.Store.Update("children", row => Store.Text(row["id"]) == id, new JsonObject { ["photo_url"] = url });
        return c.Ok(new { photoUrl = url });
    }

    // ----- names (as the app composes them) -----------------------------------------------

    internal static string DisplayName(JsonObject ch)
    {
        string P(string k) => (Store.Text(ch[k]) ?? "").Trim();
        static string Join(string sep, params string[] parts) => string.Join(sep, parts.Where(p => p.Length > 0));
        return Store.Text(ch["name_mode"]) switch
        {
            "initials" => Join(" ", P("first_initials"), P("middle_initials"), P("last_initials")),
            "double_barrel" => Join(" ", P("first_name"), Join("-", P("double_name"), P("last_name"))),
            _ => Join(" ", P("first_name"), P("middle_name"), P("last_name")),
        };
    }

    internal static string Initials(string name)
    {
        var words = name.Split([' ', '-'], StringSplitOptions.RemoveEmptyEntries);
        return words.Length switch
        {
            0 => "",
            1 => words[0][..1].ToUpperInvariant(),
            _ => (words[0][..1] + words[^1][..1]).ToUpperInvariant(),
        };
    }
}
