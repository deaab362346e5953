/*
 * Imitates the backend's admin functions in process. Map registers keys, per-table read scopes,
 * hub-people and hub-manage actions, an RPC and the admin-config function against the in-memory
 * Store, and serves stored files on a public storage route. Files are held as base64 text in
 * storage_objects. Seed rows are rewritten in place: relative times in visitors and
 * terminal_heartbeats become UTC timestamps while Map runs, and /storage/ paths become absolute
 * URLs once the host has started.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZalvoVo.Backend.Areas;

/// <summary>
/// The admin pages: brands (<c>brands.list/create</c> on hub-people, <c>brands.update/delete</c>
/// on hub-manage, logos kept in storage), locations (<c>locations.list/create</c>,
/// <c>locations.update/delete</c>), terminals (<c>terminals.list</c>; REST <c>terminals</c>,
/// <c>terminal_heartbeats</c>; RPC <c>broadcast_send</c>), the <c>admin-config</c> function
/// (allowed staff sign-in domains), the visitor tables, and public storage
/// (<c>/storage/v1/object/public/&lt;bucket&gt;/&lt;path&gt;</c>, backed by <c>storage_objects</c>).
/// <para>
/// Seed times in seed.d/admin.json may be written relative to the start: <c>now-5m</c>,
/// <c>now-3h</c>, <c>today 09:15</c>, <c>today-1d 14:00</c> (local time); seeded
/// <c>/storage/...</c> paths become absolute URLs on the stand-in's own address once it listens.
/// </para>
/// </summary>
public sealed class AdminArea : IArea
{
    private static readonly (string Table, string[] Columns)[] RelativeTimes =
    [
        ("visitors", ["signed_in_at", "signed_out_at"]),
        ("terminal_heartbeats", ["updated_at"]),
    ];

    private static readonly (string Table, string Column, bool Value)[] Defaults =
    [
        ("visitor_badges", "active", true),
        ("visitor_watchlist", "active", true),
    ];

    public void Map(Registry r)
    {
        var store = r.Store;
        r.PrimaryKey("visitor_badges", "code");
        r.PrimaryKey("terminal_heartbeats", "terminal_id");
        r.PrimaryKey("allowed_staff_domains", "domain");
        r.ForeignKey("terminal_id", "terminals");
        r.ForeignKey("badge_code", "visitor_badges", "code");

        // Badges and the watchlist are the admins'; the visitor log is staff's, not families'.
        r.Scope("visitor_badges", (c, _) => c.Has("admin"));
        r.Scope("visitor_watchlist", (c, _) => c.Has("admin"));
        r.Scope("visitors", (c, _) => !c.IsAnon && !CoreArea.IsFamily(c));

        FixRelativeTimes(store);
        // Column defaults of rows written over REST (Postgres would fill them in).
        store.Changed += ch =>
        {
            // The default goes in through a second update after the insert. A JSON null and a
            // missing key both read as null here, so an explicit null active is also turned into
            // true; Postgres keeps an explicit null and applies a column default only when the
            // column is left out.
            if (ch.Type != "INSERT" || ch.Record is not { } rec) return;
            foreach (var (table, col, value) in Defaults)
                if (table == ch.Table && rec[col] is null)
                {
                    var pk = store.PrimaryKey(table);
                    store.Update(table, x => Store.Text(x[pk]) == Store.Text(rec[pk]), new JsonObject { [col] = value });
                }
        };
        r.Stand.App.Lifetime.ApplicationStarted.Register(() => AbsoluteStorageUrls(r.Stand));

        r.Routes.MapGet("/storage/v1/object/public/{bucket}/{**path}", (string bucket, string path) =>
        {
            var obj = store.Where("storage_objects", o => Store.Text(o["bucket"]) == bucket && Store.Text(o["name"]) == path).FirstOrDefault();
            return obj is null
                ? Json.Result(new { error = "Object not found" }, 404)
                : Results.Bytes(Convert.FromBase64String(Store.Text(obj["data"]) ?? ""), Store.Text(obj["content_type"]) ?? "application/octet-stream");
        });

        // ----- brands ---------------------------------------------------------------------
        // The admin-type roles see every brand and site; anyone else those of their own brand.
        r.Action("hub-people", "brands.list", c => new JsonObject
        {
            ["brands"] = Array(c.Store.Where("brands", b => c.Has("admin", "support", "hr") || Store.Text(b["id"]) == Store.Text(c.Profile?["brand_id"]))
                .OrderBy(b => Store.Text(b["name"]), StringComparer.OrdinalIgnoreCase).Select(Brand)),
        });
        r.Action("hub-people", "brands.create", CreateBrand);
        r.Action("hub-manage", "brands.update", UpdateBrand);
        r.Action("hub-manage", "brands.delete", DeleteBrand);

        // ----- locations ------------------------------------------------------------------
        r.Action("hub-people", "locations.list", c =>
        {
            var brand = c.Has("admin", "support", "hr") ? c.Str("brandId") ?? c.Str("brand_id") ?? c.Str("p_brand_id") : Store.Text(c.Profile?["brand_id"]);
            return new JsonObject
            {
                ["locations"] = Array(c.Store.Where("locations", l => brand is null || Store.Text(l["brand_id"]) == brand)
                    .OrderBy(l => Store.Text(l["name"]), StringComparer.OrdinalIgnoreCase)),
            };
        });
        r.Action("hub-people", "locations.create", CreateLocation);
        r.Action("hub-manage", "locations.update", UpdateLocation);
        r.Action("hub-manage", "locations.delete", DeleteLocation);

        // ----- terminals ------------------------------------------------------------------
        r.Action("hub-people", "terminals.list", c =>
        {
            if (!c.Has("admin", "support")) return c.Error(403, "Only admins and support can see terminals");
            string[] cols = ["id", "name", "brand_id", "location_id", "email", "type", "user_id", "created_at"];
            return new JsonObject
            {
                ["terminals"] = Array(c.Store.All("terminals").OrderBy(t => Store.Text(t["name"])).Select(t => Pick(t, cols))),
            };
        });
        r.Rpc("broadcast_send", Broadcast);

        // ----- allowed staff sign-in domains ----------------------------------------------
        r.Function("admin-config", AdminConfig);
    }

    // ----- brands -------------------------------------------------------------------------

    private static JsonObject Brand(JsonObject b) => Pick(b, "id", "name", "slug", "background_colour", "logo_url");

    private static object CreateBrand(Ctx c)
    {
        if (!c.Has("admin")) return c.Error(403, "Only admins can add brands");
        var name = (c.Str("name") ?? "").Trim();
        if (name.Length == 0) return c.Error(400, "A brand needs a name");
        if (Colour(c.Str("colour")) is not { } colour) return c.Error(400, "The colour must be #rrggbb");
        if (NameTaken(c.Store, name, null)) return c.Error(409, "A brand with that name already exists");

        var id = Store.NewId();
        var row = new JsonObject
        {
            ["id"] = id, ["name"] = name, ["slug"] = Slug(c.Store, name), ["background_colour"] = colour, ["logo_url"] = null,
        };
        if (c.Str("logo") is { Length: > 0 } logo)
        {
            if (SaveLogo(c, id, logo) is not { } url) return c.Error(400, "The logo must be a PNG or SVG image");
            row["logo_url"] = url;
        }
        return c.Ok(new { brand = Brand(c.Store.Insert("brands", row)) });
    }

    private static object UpdateBrand(Ctx c)
    {
        if (!c.Has("admin")) return c.Error(403, "Only admins can change brands");
        var id = c.Str("id");
        if (c.Store.Find("brands", "id", id) is null) return c.Error(404, "No such brand");
        var patch = new JsonObject();
        if (c.Str("name") is { } rawName)
        {
            var name = rawName.Trim();
            if (name.Length == 0) return c.Error(400, "A brand needs a name");
            if (NameTaken(c.Store, name, id)) return c.Error(409, "A brand with that name already exists");
            patch["name"] = name;
        }
        if (c.Str("colour") is { } rawColour)
        {
            if (Colour(rawColour) is not { } colour) return c.Error(400, "The colour must be #rrggbb");
            patch["background_colour"] = colour;
        }
        if (c.Str("logo") is { Length: > 0 } logo)
        {
            if (SaveLogo(c, id!, logo) is not { } url) return c.Error(400, "The logo must be a PNG or SVG image");
            patch["logo_url"] = url;
        }
        else if (c.Bool("removeLogo") == true) patch["logo_url"] = null;
        var saved = c.Store.Update("brands", b => Store.Text(b["id"]) == id, patch);
        return c.Ok(new { brand = Brand(saved[0]) });
    }

    /// <summary>
    /// Terminals block a delete outright (409). People, children or locations make it "in use"
    /// (counts, no delete) unless forced: then the brand's locations and children go, and its
    /// people stay without a brand.
    /// </summary>
    private static object DeleteBrand(Ctx c)
    {
        if (!c.Has("admin")) return c.Error(403, "Only admins can delete brands");
        var id = c.Str("id");
        if (c.Store.Find("brands", "id", id) is null) return c.Error(404, "No such brand");
        var counts = Counts(c.Store, "brand_id", id!, withLocations: true);
        if ((int)counts["terminals"]! > 0)
            return c.Error(409, $"This brand still has {counts["terminals"]} terminal(s); move or remove them first");
        var inUse = (int)counts["people"]! + (int)counts["children"]! + (int)counts["locations"]! > 0;
        if (inUse && c.Bool("force") != true)
            return new JsonObject { ["ok"] = false, ["inUse"] = true, ["counts"] = counts };

        c.Store.Write(tx =>
        {
            var children = tx.Rows("children").Where(ch => Store.Text(ch["brand_id"]) == id).Select(ch => Store.Text(ch["id"])).ToHashSet();
            tx.Delete("child_guardians", g => children.Contains(Store.Text(g["child_id"])));
            tx.Delete("children", ch => children.Contains(Store.Text(ch["id"])));
            tx.Delete("locations", l => Store.Text(l["brand_id"]) == id);
            tx.Update("profiles", p => Store.Text(p["brand_id"]) == id, new JsonObject { ["brand_id"] = null, ["location_id"] = null });
            return tx.Delete("brands", b => Store.Text(b["id"]) == id);
        });
        return c.Ok(new { inUse = false });
    }

    private static bool NameTaken(Store store, string name, string? exceptId)
        => store.Where("brands", b => Store.Text(b["id"]) != exceptId
            && string.Equals(Store.Text(b["name"])?.Trim(), name, StringComparison.OrdinalIgnoreCase)).Count > 0;

    private static string? Colour(string? raw)
        => raw is not null && Regex.IsMatch(raw.Trim(), "^#[0-9a-fA-F]{6}$") ? raw.Trim().ToLowerInvariant() : null;

    private static string Slug(Store store, string name)
    {
        var slug = Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        if (slug.Length == 0) slug = "brand";
        var taken = store.All("brands").Select(b => Store.Text(b["slug"])).ToHashSet();
        var s = slug;
        for (var n = 2; taken.Contains(s); n++) s = $"{slug}-{n}";
        return s;
    }

    /// <summary>Keeps a base64 PNG or SVG logo in storage; its public URL, or null when it isn't one.</summary>
    private static string? SaveLogo(Ctx c, string brandId, string base64)
    {
        byte[] bytes;
        try { bytes = Convert.FromBase64String(base64); }
        catch (FormatException) { return null; }
        var mime = c.Str("logoMime") ?? "image/png";
        var png = bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == (byte)'P' && bytes[2] == (byte)'N' && bytes[3] == (byte)'G';
        var svg = System.Text.Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 512)).Contains("<svg", StringComparison.OrdinalIgnoreCase);
        if (!(mime == "image/png" && png) && !(mime == "image/svg+xml" && svg)) return null;
        var name = $"{brandId}-{DateTime.UtcNow.Ticks}.{(png ? "png" : "svg")}";
        return PutObject(c, "brand-logos", name, bytes, mime);
    }

    /// <summary>Stores a file in a public bucket; its URL on the address the caller used.</summary>
    public static string PutObject(Ctx c, string bucket, string name, byte[] bytes, string contentType)
    {
        c.Store.Delete("storage_objects", o => Store.Text(o["bucket"]) == bucket && Store.Text(o["name"]) == name);
        c.Store.Insert("storage_objects", new JsonObject
        {
            ["bucket"] = bucket, ["name"] = name, ["content_type"] = contentType, ["data"] = Convert.ToBase64String(bytes),
        });
        var req = c.Http.Request;
        return $"{req.Scheme}://{req.Host}/storage/v1/object/public/{bucket}/{name}";
    }

    // ----- locations ----------------------------------------------------------------------

    private static string Address(string? number, string? street) => $"{number?.Trim()} {street?.Trim()}".Trim();

    private static object CreateLocation(Ctx c)
    {
        if (!c.Has("admin")) return c.Error(403, "Only admins can add locations");
        var brandId = c.Str("brandId") ?? c.Str("brand_id");
        if (c.Store.Find("brands", "id", brandId) is not { } brand) return c.Error(404, "No such brand");
        var street = (c.Str("street") ?? c.Str("street_name") ?? "").Trim();
        var number = (c.Str("number") ?? c.Str("street_number"))?.Trim();
        if (street.Length < 2) return c.Error(400, "The street needs at least two characters");
        var name = Address(number, street);
        var row = c.Store.Insert("locations", new JsonObject
        {
            ["brand_id"] = brandId, ["name"] = name, ["display_name"] = $"{Store.Text(brand["name"])} {name}",
            ["street_number"] = string.IsNullOrEmpty(number) ? null : number, ["street_name"] = street, ["active"] = true,
        });
        return c.Ok(new { location = row });
    }

    /// <summary>Street, number and active; a name that was the address follows the new address.</summary>
    private static object UpdateLocation(Ctx c)
    {
        if (!c.Has("admin")) return c.Error(403, "Only admins can change locations");
        var id = c.Str("id");
        if (c.Store.Find("locations", "id", id) is not { } old) return c.Error(404, "No such location");
        var patch = new JsonObject();
        if (c.Str("street") is { } street)
        {
            if (street.Trim().Length < 2) return c.Error(400, "The street needs at least two characters");
            patch["street_name"] = street.Trim();
        }
        if (c.Str("number") is { } number) patch["street_number"] = number.Trim().Length == 0 ? null : number.Trim();
        if (c.Bool("active") is { } active) patch["active"] = active;
        var oldAddress = Address(Store.Text(old["street_number"]), Store.Text(old["street_name"]));
        if (Store.Text(old["name"]) == oldAddress)
        {
            var name = Address(Store.Text(patch["street_number"] ?? old["street_number"]), Store.Text(patch["street_name"] ?? old["street_name"]));
            var brand = c.Store.Find("brands", "id", Store.Text(old["brand_id"]));
            patch["name"] = name;
            patch["display_name"] = $"{Store.Text(brand?["name"])} {name}".Trim();
        }
        var saved = c.Store.Update("locations", l => Store.Text(l["id"]) == id, patch);
        return c.Ok(new { location = saved[0] });
    }

    /// <summary>
    /// Terminals make a delete fail (counts with terminals); people or children make it "in use"
    /// unless forced, when they are left without a location.
    /// </summary>
    private static object DeleteLocation(Ctx c)
    {
        if (!c.Has("admin")) return c.Error(403, "Only admins can delete locations");
        var id = c.Str("id");
        if (c.Store.Find("locations", "id", id) is null) return c.Error(404, "No such location");
        var counts = Counts(c.Store, "location_id", id!, withLocations: false);
        if ((int)counts["terminals"]! > 0)
            return new JsonObject
            {
                ["ok"] = false, ["inUse"] = true, ["counts"] = counts,
                ["error"] = $"{counts["terminals"]} terminal(s) still sign in at this location; move or remove them first",
            };
        if ((int)counts["people"]! + (int)counts["children"]! > 0 && c.Bool("force") != true)
            return new JsonObject { ["ok"] = false, ["inUse"] = true, ["counts"] = counts };
        c.Store.Write(tx =>
        {
            var unlink = new JsonObject { ["location_id"] = null };
            tx.Update("profiles", p => Store.Text(p["location_id"]) == id, unlink);
            tx.Update("children", ch => Store.Text(ch["location_id"]) == id, unlink);
            return tx.Delete("locations", l => Store.Text(l["id"]) == id);
        });
        return c.Ok(new { inUse = false });
    }

    private static JsonObject Counts(Store store, string column, string id, bool withLocations)
    {
        int N(string table) => store.Where(table, x => Store.Text(x[column]) == id).Count;
        var o = new JsonObject { ["people"] = N("profiles"), ["children"] = N("children") };
        if (withLocations) o["locations"] = N("locations");
        o["terminals"] = N("terminals");
        return o;
    }

    // ----- terminals ----------------------------------------------------------------------

    /// <summary>
    /// <c>{p_message, p_minutes, p_title?, p_location_id? | p_terminal_id?}</c> → true; kept in
    /// <c>terminal_broadcasts</c> for the tablets to show until it runs out.
    /// </summary>
    private static object Broadcast(Ctx c)
    {
        if (!c.Has("admin")) return c.Error(403, "Only admins can send broadcasts");
        var message = (c.Str("p_message") ?? "").Trim();
        if (message.Length == 0 || message.Length > 300) return c.Error(400, "The message must be 1 to 300 characters");
        var minutes = c.Long("p_minutes") ?? 0;
        if (minutes is not (15 or 30 or 60)) return c.Error(400, "p_minutes must be 15, 30 or 60");
        var location = c.Str("p_location_id");
        var terminal = c.Str("p_terminal_id");
        if (location is not null && c.Store.Find("locations", "id", location) is null) return c.Error(404, "No such location");
        if (terminal is not null && c.Store.Find("terminals", "id", terminal) is null) return c.Error(404, "No such terminal");
        c.Store.Insert("terminal_broadcasts", new JsonObject
        {
            ["title"] = c.Str("p_title"), ["message"] = message, ["minutes"] = minutes,
            ["location_id"] = location, ["terminal_id"] = terminal, ["created_by"] = c.UserId,
            ["expires_at"] = DateTimeOffset.UtcNow.AddMinutes(minutes).ToString("o"),
        });
        return JsonValue.Create(true);
    }

    // ----- admin-config -------------------------------------------------------------------

    /// <summary>
    /// <c>{resource|key: "allowed_staff_domains", action: list|add|delete, domain?}</c> →
    /// <c>{ok, items:[{domain}]}</c> or <c>{ok:false, error}</c>.
    /// </summary>
    private static object AdminConfig(Ctx c)
    {
        var resource = c.Str("resource") ?? c.Str("key");
        if (resource != "allowed_staff_domains") return c.Error(400, "unknown resource");
        var action = c.Str("action");
        if (!c.Has("admin", "support", action == "list" ? "hr" : "admin")) return c.Error(403, "Not allowed");
        var domain = (c.Str("domain") ?? "").Trim().ToLowerInvariant();
        switch (action)
        {
            case "list":
                break;
            case "add":
                if (!Regex.IsMatch(domain, @"^([a-z0-9]([a-z0-9-]*[a-z0-9])?\.)+[a-z]{2,63}$")) return c.Fail("That is not a domain");
                if (c.Store.Find("allowed_staff_domains", "domain", domain) is not null) return c.Fail($"{domain} is already allowed");
                c.Store.Insert("allowed_staff_domains", new JsonObject { ["domain"] = domain, ["created_by"] = c.UserId });
                break;
            case "delete":
                if (c.Store.Delete("allowed_staff_domains", d => Store.Text(d["domain"]) == domain).Count == 0)
                    return c.Fail($"{domain} is not in the list");
                break;
            default:
                return c.Error(400, "unknown action");
        }
        return c.Ok(new
        {
            items = Array(c.Store.All("allowed_staff_domains").OrderBy(d => Store.Text(d["domain"]), StringComparer.Ordinal)
                .Select(d => new JsonObject { ["domain"] = Store.Text(d["domain"]) })),
        });
    }

    // ----- seed helpers -------------------------------------------------------------------

    /// <summary>Turns the seed's relative times into timestamps.</summary>
    private static void FixRelativeTimes(Store store)
    {
        foreach (var (table, columns) in RelativeTimes)
            store.Write(tx =>
            {
                foreach (var row in tx.Rows(table))
                    foreach (var col in columns)
                        if (Store.Text(row[col]) is { } t && Relative(t) is { } at)
                            row[col] = at.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'+00:00'", CultureInfo.InvariantCulture);
                return 0;
            });
    }

    /// <summary><c>now-5m</c>, <c>now-3h</c>, <c>today 09:15</c>, <c>today-1d 14:00</c>; null otherwise.</summary>
    internal static DateTimeOffset? Relative(string text)
    {
        var m = Regex.Match(text, @"^now-(\d+)([mh])$");
        if (m.Success)
        {
            var n = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            return DateTimeOffset.Now - (m.Groups[2].Value == "m" ? TimeSpan.FromMinutes(n) : TimeSpan.FromHours(n));
        }
        m = Regex.Match(text, @"^today(?:-(\d+)d)? (\d{2}):(\d{2})$");
        if (!m.Success) return null;
        var day = DateTime.Today.AddDays(-(m.Groups[1].Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0));
        var local = day.AddHours(int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)).AddMinutes(int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture));
        return new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local));
    }

    /// <summary>Seeded <c>/storage/...</c> paths become URLs on the stand-in's own address.</summary>
    private static void AbsoluteStorageUrls(StandIn stand)
    {
        var url = stand.Url;
        foreach (var (table, col) in new[] { ("brands", "logo_url"), ("visitors", "sign_in_photo_url") })
            stand.Store.Write(tx =>
            {
                foreach (var row in tx.Rows(table))
                    if (Store.Text(row[col]) is { } p && p.StartsWith("/storage/", StringComparison.Ordinal))
                        row[col] = url + p;
                return 0;
            });
    }

    private static JsonObject Pick(JsonObject row, params string[] columns)
    {
        var o = new JsonObject();
        foreach (var col in columns) o[col] = row[col]?.DeepClone();
        return o;
    }

    private static JsonArray Array(IEnumerable<JsonObject> rows) => new(rows.Select(x => (JsonNode)x).ToArray());
}
