using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ZalvoVo.Backend.Areas;

/// <summary>
/// People and the add-someone wizards: <c>hub-people</c> people.list, brands.list,
/// locations.list, children.search, staff.create, parents.create, externals.create;
/// <c>hub-manage</c> people.* (update, badge, two-step reset, password reset, photo, permissions,
/// face status); <c>admin-config</c> (allowed staff domains); the badge verify page and the
/// avatar images.
///
/// New parents and externals get a one-time setup code (an <c>auth_codes</c> row of purpose
/// "setup", as the sign-in screen's setup flow checks it), texted or mailed to the outbox.
/// </summary>
public sealed class PeopleArea : IArea
{
    /// <summary>The characters of a setup code (no I, L, O, 0 or 1), as the sign-in screen accepts them.</summary>
    public const string SetupCodeAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    public const int SetupCodeDays = 14;
    public const int SearchLimit = 25;

    /// <summary>The person page's permission names, and the capability names they grant.</summary>
    private static readonly Dictionary<string, string> PermissionNames = new()
    {
        ["manage_children"] = CoreArea.ManageChildren,
        ["manage_people"] = CoreArea.ManagePeople,
        ["manage_about_me"] = CoreArea.ManageAboutMe,
    };

    private static readonly string[] PersonColumns =
    [
        "user_id", "email", "full_name", "display_name", "brand_id", "location_id", "job_title", "phone_number",
        "status", "created_at", "mfa_required", "has_completed_setup", "parent_2fa_method", "avatar_url",
        "schedule", "nfc_uid", "facial_enrolled", "badge_code",
    ];

    public void Map(Registry r)
    {
        r.PrimaryKey("hub_user_permissions", "user_id");
        r.PrimaryKey("allowed_staff_domains", "domain");

        r.Action("hub-people", "people.list", PeopleList);
        r.Action("hub-people", "children.search", ChildrenSearch);
        r.Action("hub-people", "staff.create", StaffCreate);
        r.Action("hub-people", "parents.create", c => CreateFamily(c, "parent"));
        r.Action("hub-people", "externals.create", c => CreateFamily(c, "external"));

        r.Action("hub-manage", "people.update", PersonUpdate);
        r.Action("hub-manage", "people.generate-badge", GenerateBadge);
        r.Action("hub-manage", "people.reset-mfa", ResetMfa);
        r.Action("hub-manage", "people.send-password-reset", SendPasswordReset);
        r.Action("hub-manage", "people.generate-photo", SetPhoto);
        r.Action("hub-manage", "people.remove-photo", RemovePhoto);
        r.Action("hub-manage", "people.set-permissions", SetPermissions);
        r.Action("hub-manage", "people.face-status", c => Managed(c, out var p) is { } no ? no
            : c.Ok(new { enrolled = p!["facial_enrolled"]?.GetValue<bool>() == true }));

        r.Routes.MapGet("/badges/staff/{code}/verify", (string code) => VerifyPage(r.Store, code));
    }

    // ----- who may do what ------------------------------------------------------------------

    private static bool ManagesPeople(Ctx c) => CoreArea.Capabilities(c.Caller)["canManagePeople"]?.GetValue<bool>() == true;

    /// <summary>The target profile of a person action, when the caller may manage them; else the refusal.</summary>
    private static Reply? Managed(Ctx c, out JsonObject? person)
    {
        person = c.Store.Find("profiles", "user_id", c.Str("userId"));
        if (!ManagesPeople(c)) return c.Error(403, "Only people managers can do this");
        if (person is null) return c.Error(404, "No such person");
        if (!c.Has("admin") && Store.Text(person["brand_id"]) != Store.Text(c.Profile?["brand_id"]))
            return c.Error(403, "This person belongs to another brand");
        return null;
    }

    private static bool Is(JsonObject row, string column, string? value) => Store.Text(row[column]) == value;

    // ----- lists ----------------------------------------------------------------------------

    /// <summary>
    /// <c>{scope?: role, brandId?}</c> → <c>{people:[HubPerson]}</c>. An admin sees everyone (or one
    /// brand); other staff see their own brand; parents and externals are refused.
    /// </summary>
    private static object PeopleList(Ctx c)
    {
        if (!c.Has("admin", "support", "hr", "staff")) return c.Error(403, "Not allowed");
        var brand = c.Has("admin") ? c.Str("brandId") : Store.Text(c.Profile?["brand_id"]);
        var scope = c.Str("scope")?.ToLowerInvariant();
        var people = c.Store.Where("profiles", p =>
                (brand is null || Is(p, "brand_id", brand))
                && (scope is null || CoreArea.RolesOf(p).Contains(scope)))
            .OrderBy(p => Store.Text(p["full_name"]), StringComparer.OrdinalIgnoreCase)
            .Select(p => (JsonNode)PersonJson(p)).ToArray();
        return new JsonObject { ["people"] = new JsonArray(people) };
    }

    /// <summary>A profile in the people broker's shape (snake_case, as HubPerson reads it).</summary>
    public static JsonObject PersonJson(JsonObject p)
    {
        var o = new JsonObject();
        foreach (var col in PersonColumns) o[col] = p[col]?.DeepClone();
        o["name"] = p["full_name"]?.DeepClone() ?? p["display_name"]?.DeepClone() ?? p["email"]?.DeepClone();
        o["roles"] = new JsonArray(CoreArea.RolesOf(p).Select(x => (JsonNode)x).ToArray());
        return o;
    }

    /// <summary>
    /// <c>{query?, brandId?}</c> → <c>{children}</c>: active children whose name holds the query,
    /// at most 25, by name. Staff other than admins search their own brand only.
    /// </summary>
    private static object ChildrenSearch(Ctx c)
    {
        if (!c.Has("admin", "support", "hr", "staff")) return c.Error(403, "Not allowed");
        var q = (c.Str("query") ?? "").Trim();
        var brand = c.Has("admin") ? c.Str("brandId") : Store.Text(c.Profile?["brand_id"]);
        var rows = c.Store.Where("children", ch =>
                (Store.Text(ch["status"]) ?? "active") == "active"
                && (brand is null || Is(ch, "brand_id", brand))
                && (q.Length == 0 || ChildName(ch).Contains(q, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(ChildName, StringComparer.OrdinalIgnoreCase)
            .Take(SearchLimit)
            .Select(ch =>
            {
                ch["display_name"] ??= ChildName(ch);
                ch["name"] = ChildName(ch);
                return (JsonNode)ch;
            }).ToArray();
        return new JsonObject { ["children"] = new JsonArray(rows) };
    }

    private static string ChildName(JsonObject ch)
        => Store.Text(ch["display_name"]) ?? $"{Store.Text(ch["first_name"])} {Store.Text(ch["last_name"])}".Trim();

    // ----- creating accounts ----------------------------------------------------------------

    private static string Clean(string? s) => string.Join(' ', (s ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries));

    private static string Initials(string name)
    {
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch { 0 => "?", 1 => parts[0][..1].ToUpperInvariant(), _ => (parts[0][..1] + parts[^1][..1]).ToUpperInvariant() };
    }

    /// <summary>Checks the name, email and brand of a new account; the refusal, or null.</summary>
    private static Reply? CheckNew(Ctx c, string name, string email, string? brandId)
    {
        if (!c.Has("admin")) return c.Error(403, "Only administrators can add people");
        if (name.Length < 2) return c.Error(400, "A name is needed");
        if (!email.Contains('@') || email.Length < 5) return c.Error(400, "A valid email address is needed");
        if (c.Auth.UserByEmail(email) is not null || c.Store.Where("profiles", p => (Store.Text(p["email"]) ?? "").ToLowerInvariant() == email).Count > 0)
            return c.Error(409, "An account with this email address already exists");
        if (brandId is not null && c.Store.Find("brands", "id", brandId) is null) return c.Error(400, "No such brand");
        return null;
    }

    /// <summary>Adds the auth user and the profile of a new account; returns the user id.</summary>
    internal static string AddAccount(Ctx c, string name, string email, string? phone, string role, JsonObject extra)
    {
        var id = Store.NewId();
        var now = Store.Now();
        c.Store.Insert("auth_users", new JsonObject
        {
            ["id"] = id, ["email"] = email, ["password"] = null, ["phone"] = phone,
            ["created_at"] = now, ["email_confirmed_at"] = now,
        });
        var profile = new JsonObject
        {
            ["user_id"] = id, ["email"] = email, ["display_name"] = name.Split(' ')[0], ["full_name"] = name,
            ["initials"] = Initials(name), ["brand_id"] = null, ["location_id"] = null, ["job_title"] = null,
            ["phone_number"] = phone, ["parent_2fa_method"] = "none", ["mfa_required"] = false,
            ["has_completed_setup"] = false, ["status"] = "invited", ["avatar_url"] = null,
            ["roles"] = new JsonArray(role), ["permissions"] = new JsonArray(), ["created_at"] = now,
            ["is_preview_account"] = false, ["schedule"] = null, ["badge_code"] = null,
        };
        foreach (var (k, v) in extra) profile[k] = v?.DeepClone();
        c.Store.Insert("profiles", profile);
        return id;
    }

    private static string NewBadgeCode() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8));

    private static string VerifyUrl(Ctx c, string code)
        => $"{c.Http.Request.Scheme}://{c.Http.Request.Host}/badges/staff/{Uri.EscapeDataString(code)}/verify";

    /// <summary>
    /// <c>{name, email, brand_id, location_id?, schedule, job_title?}</c> →
    /// <c>{ok, userId, badgeCode, verifyUrl}</c>; 409 when the email has an account. Staff sign
    /// in with their work Google account, so there is nothing left to set up.
    /// </summary>
    private static object StaffCreate(Ctx c)
    {
        var name = Clean(c.Str("name"));
        var email = (c.Str("email") ?? "").Trim().ToLowerInvariant();
        var brandId = c.Str("brand_id");
        if (CheckNew(c, name, email, brandId) is { } refused) return refused;
        if (brandId is null) return c.Error(400, "A brand is needed");
        var locationId = c.Str("location_id");
        if (locationId is not null && c.Store.Find("locations", "id", locationId) is null) return c.Error(400, "No such location");
        var badge = NewBadgeCode();
        var id = AddAccount(c, name, email, null, "staff", new JsonObject
        {
            ["brand_id"] = brandId, ["location_id"] = locationId, ["job_title"] = c.Str("job_title"),
            ["schedule"] = c["schedule"]?.DeepClone(), ["badge_code"] = badge, ["status"] = "active",
            ["has_completed_setup"] = true,
        });
        var verify = VerifyUrl(c, badge);
        c.Outbox.Send("email", email, $"Welcome, {name}. Sign in to the nursery app with your work Google account ({email}). Your staff badge: {verify}");
        return c.Ok(new { userId = id, badgeCode = badge, verifyUrl = verify });
    }

    /// <summary>
    /// parents.create <c>{name, email, phone, brandId, childIds?}</c> → <c>{ok, userId, smsSent,
    /// setupCode, smsError}</c>; externals.create <c>{name, email, brandId?, childIds?}</c> →
    /// <c>{ok, userId, emailSent, setupCode}</c>. Links the children and sends the setup code.
    /// </summary>
    private static object CreateFamily(Ctx c, string role)
    {
        var name = Clean(c.Str("name"));
        var email = (c.Str("email") ?? "").Trim().ToLowerInvariant();
        var brandId = c.Str("brandId");
        if (CheckNew(c, name, email, brandId) is { } refused) return refused;
        var phone = c.Str("phone");
        if (role == "parent" && string.IsNullOrWhiteSpace(phone)) return c.Error(400, "A mobile number is needed");
        var childIds = (c["childIds"] as JsonArray ?? []).Select(Store.Text).OfType<string>().Distinct().ToList();
        if (childIds.FirstOrDefault(id => c.Store.Find("children", "id", id) is null) is { } missing)
            return c.Error(400, "No such child: " + missing);

        var id = AddAccount(c, name, email, phone, role, new JsonObject { ["brand_id"] = brandId });
        foreach (var child in childIds)
            c.Store.Insert("child_guardians", new JsonObject { ["child_id"] = child, ["user_id"] = id, ["relation"] = role });
        var code = NewSetupCode(c.Store, id);
        var howTo = $"open the nursery app, choose 'I have a setup code' and enter {email} and the code {code}. The code works for {SetupCodeDays} days.";
        if (role == "parent")
        {
            c.Outbox.Send("sms", phone!, $"Hello {name.Split(' ')[0]}, your nursery account is ready: {howTo}");
            return c.Ok(new { userId = id, smsSent = true, setupCode = code });
        }
        c.Outbox.Send("email", email, $"Hello {name.Split(' ')[0]}, you have been invited to the nursery app: {howTo}");
        return c.Ok(new { userId = id, emailSent = true, setupCode = code });
    }

    /// <summary>A fresh setup code for the account; earlier unused ones stop working.</summary>
    public static string NewSetupCode(Store store, string userId)
    {
        var code = new string(Enumerable.Range(0, 8).Select(_ => SetupCodeAlphabet[RandomNumberGenerator.GetInt32(SetupCodeAlphabet.Length)]).ToArray());
        var now = DateTimeOffset.UtcNow;
        store.Delete("auth_codes", s => Is(s, "user_id", userId) && Is(s, "purpose", "setup") && s["used_at"] is null);
        store.Insert("auth_codes", new JsonObject
        {
            ["user_id"] = userId, ["code"] = code, ["purpose"] = "setup",
            ["expires_at"] = now.AddDays(SetupCodeDays).ToString("yyyy-MM-dd'T'HH:mm:ss'+00:00'"), ["used_at"] = null,
        });
        return code;
    }

    // ----- person actions -------------------------------------------------------------------

    /// <summary><c>{userId, brandId?, locationId? ("" clears), schedule?, jobTitle?}</c> → <c>{ok}</c>.</summary>
    private static object PersonUpdate(Ctx c)
    {
        if (Managed(c, out var p) is { } no) return no;
        var patch = new JsonObject();
        if (c.Str("brandId") is { } brand)
        {
            if (c.Store.Find("brands", "id", brand) is null) return c.Error(400, "No such brand");
            if (!c.Has("admin") && brand != Store.Text(p!["brand_id"])) return c.Error(403, "Only administrators move people between brands");
            patch["brand_id"] = brand;
        }
        if (c.Str("locationId") is { } location)
        {
            if (location.Length > 0 && c.Store.Find("locations", "id", location) is null) return c.Error(400, "No such location");
            patch["location_id"] = location.Length > 0 ? location : null;
        }
        if (c["schedule"] is JsonObject schedule) patch["schedule"] = schedule.DeepClone();
        if (c.Str("jobTitle") is { } job) patch["job_title"] = job.Trim().Length > 0 ? job.Trim() : null;
        c.Store.Update("profiles", x => Is(x, "user_id", Store.Text(p!["user_id"])), patch);
        return c.Ok();
    }

    /// <summary><c>{userId}</c> → <c>{ok, badgeCode, verifyUrl}</c>: a new badge; the old one stops working.</summary>
    private static object GenerateBadge(Ctx c)
    {
        if (Managed(c, out var p) is { } no) return no;
        var code = NewBadgeCode();
        c.Store.Update("profiles", x => Is(x, "user_id", Store.Text(p!["user_id"])), new JsonObject { ["badge_code"] = code });
        return c.Ok(new { badgeCode = code, verifyUrl = VerifyUrl(c, code) });
    }

    /// <summary><c>{userId}</c> → <c>{ok, factorsRemoved}</c>: the person's sign-in app factors go.</summary>
    private static object ResetMfa(Ctx c)
    {
        if (Managed(c, out var p) is { } no) return no;
        var uid = Store.Text(p!["user_id"]);
        var gone = c.Store.Delete("auth_factors", f => Is(f, "user_id", uid));
        if (Store.Text(p["email"]) is { } email)
            c.Outbox.Send("email", email, "Your two-step sign-in was reset by an administrator. You will be asked to set it up again when you next sign in.");
        return c.Ok(new { factorsRemoved = gone.Count });
    }

    /// <summary>
    /// <c>{userId}</c> → <c>{ok, emailSent}</c>. An account that has finished setup is mailed how to
    /// reset its password from the sign-in screen; one that has not gets a fresh setup code.
    /// </summary>
    private static object SendPasswordReset(Ctx c)
    {
        if (Managed(c, out var p) is { } no) return no;
        var email = Store.Text(p!["email"]);
        if (email is null) return c.Ok(new { emailSent = false });
        if (p["has_completed_setup"]?.GetValue<bool>() == false)
        {
            var code = NewSetupCode(c.Store, Store.Text(p["user_id"])!);
            c.Outbox.Send("email", email, $"Your new setup code is {code}: open the nursery app, choose 'I have a setup code' and enter {email} and the code. It works for {SetupCodeDays} days.");
        }
        else
            c.Outbox.Send("email", email, "An administrator asked for your password to be reset: open the nursery app, choose 'Forgot password' and follow the steps.");
        return c.Ok(new { emailSent = true });
    }

    /// <summary><c>{userId, base64, contentType}</c> → <c>{ok, avatarUrl}</c>.</summary>
    private static object SetPhoto(Ctx c)
    {
        if (Managed(c, out var p) is { } no) return no;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(c.Str("base64") ?? ""); }
        catch (FormatException) { return c.Error(400, "The photo is not base64"); }
        if (bytes.Length == 0) return c.Error(400, "No photo");
        var uid = Store.Text(p!["user_id"])!;
        var url = AdminArea.PutObject(c, "avatars", $"{uid}/{Store.NewId()}.jpg", bytes, c.Str("contentType") ?? "image/jpeg");
        c.Store.Update("profiles", x => Is(x, "user_id", uid), new JsonObject { ["avatar_url"] = url });
        return c.Ok(new { avatarUrl = url });
    }

    private static object RemovePhoto(Ctx c)
    {
        if (Managed(c, out var p) is { } no) return no;
        c.Store.Update("profiles", x => Is(x, "user_id", Store.Text(p!["user_id"])), new JsonObject { ["avatar_url"] = null });
        return c.Ok();
    }

    /// <summary>
    /// <c>{userId, permissions:[manage_children|manage_people|manage_about_me]}</c> → <c>{ok, permissions}</c>.
    /// Kept in <c>hub_user_permissions</c> and granted through the profile's permissions.
    /// </summary>
    private static object SetPermissions(Ctx c)
    {
        if (Managed(c, out var p) is { } no) return no;
        var wanted = (c["permissions"] as JsonArray ?? []).Select(Store.Text).OfType<string>()
            .Where(PermissionNames.ContainsKey).Distinct().ToList();
        var uid = Store.Text(p!["user_id"])!;
        c.Store.Delete("hub_user_permissions", x => Is(x, "user_id", uid));
        c.Store.Insert("hub_user_permissions", new JsonObject
        {
            ["user_id"] = uid, ["permissions"] = new JsonArray(wanted.Select(x => (JsonNode)x).ToArray()),
        });
        var granted = (p["permissions"] as JsonArray ?? []).Select(Store.Text).OfType<string>()
            .Where(x => !PermissionNames.ContainsValue(x))
            .Concat(wanted.Select(w => PermissionNames[w])).ToList();
        c.Store.Update("profiles", x => Is(x, "user_id", uid), new JsonObject { ["permissions"] = new JsonArray(granted.Select(x => (JsonNode)x).ToArray()) });
        return c.Ok(new { permissions = wanted });
    }

    // ----- admin-config ---------------------------------------------------------------------

    // ----- pages and images -----------------------------------------------------------------

    /// <summary>What scanning a staff badge shows: whose it is, or that it is not valid (any more).</summary>
    private static IResult VerifyPage(Store store, string code)
    {
        var p = store.Find("profiles", "badge_code", code);
        var body = p is null
            ? "<h1>Badge not valid</h1><p>This badge is not, or no longer, a staff badge.</p>"
            : $"<h1>{WebUtility.HtmlEncode(Store.Text(p["full_name"]))}</h1><p>{WebUtility.HtmlEncode(Store.Text(p["job_title"]) ?? "Staff")}</p>"
              + $"<p>{WebUtility.HtmlEncode(Store.Text(store.Find("brands", "id", Store.Text(p["brand_id"]))?["name"]) ?? "")}</p><p>Valid staff badge.</p>";
        return Results.Content($"<!doctype html><meta charset=\"utf-8\"><title>Staff badge</title><body style=\"font-family:sans-serif\">{body}</body>",
            "text/html", statusCode: p is null ? 404 : 200);
    }
}
