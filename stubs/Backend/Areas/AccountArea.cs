using System.Text.Json.Nodes;
using OtpNet;

namespace ZalvoVo.Backend.Areas;

/// <summary>
/// The Account page: <c>hub-people me.photo</c> (the account photo, kept in the data folder and
/// served at its <c>avatar_url</c> under the public <c>avatars</c> bucket), <c>hub-people
/// me.set-2fa</c> (the two-step method), and GoTrue's TOTP factors (<c>/auth/v1/factors</c>:
/// enrol, challenge, verify, delete; listed on the user object) kept in <c>auth_factors</c>.
/// </summary>
public sealed class AccountArea : IArea
{
    private static readonly string[] Methods = ["none", "sms", "email", "totp"];

    public void Map(Registry r)
    {
        r.Action("hub-people", "me.photo", MePhoto);
        r.Action("hub-people", "me.set-2fa", SetTwoFactor);

        r.UserShape((user, row) => user["factors"] = new JsonArray(r.Store
            .Where("auth_factors", f => Store.Text(f["user_id"]) == Store.Text(row["id"]))
            .Select(f => (JsonNode)new JsonObject
            {
                ["id"] = Store.Text(f["id"]), ["factor_type"] = Store.Text(f["factor_type"]),
                ["status"] = Store.Text(f["status"]), ["friendly_name"] = Store.Text(f["friendly_name"]),
                ["created_at"] = Store.Text(f["created_at"]),
            }).ToArray()));
        r.Routes.MapPost("/auth/v1/factors", (Delegate)((HttpContext h) => Signed(r, h, Enrol)));
        r.Routes.MapPost("/auth/v1/factors/{id}/challenge", (HttpContext h, string id) => Signed(r, h, (c, _) => Challenge(c, id)));
        r.Routes.MapPost("/auth/v1/factors/{id}/verify", (HttpContext h, string id) => Signed(r, h, (c, b) => Verify(c, b, id)));
        r.Routes.MapDelete("/auth/v1/factors/{id}", (HttpContext h, string id) => Signed(r, h, (c, _) => Unenrol(c, id)));
    }

    /// <summary><c>{image: base64 JPEG, mime}</c> → <c>{ok, avatarUrl}</c>; the profile's <c>avatar_url</c> points at it.</summary>
    private static object MePhoto(Ctx c)
    {
        byte[] bytes;
        try { bytes = Convert.FromBase64String(c.Str("image") ?? ""); }
        catch (FormatException) { return c.Fail("The photo wasn't readable."); }
        if (bytes.Length == 0) return c.Fail("No photo was sent.");
        var url = AdminArea.PutObject(c, "avatars", $"{c.UserId}/{Store.NewId()}.jpg", bytes, "image/jpeg");
        c.Store.Update("profiles", p => Store.Text(p["user_id"]) == c.UserId, new JsonObject { ["avatar_url"] = url });
        return c.Ok(new { avatarUrl = url });
    }

    /// <summary><c>{method}</c> → <c>{ok, method}</c>. Staff-type accounts keep the authenticator; a text code needs a phone.</summary>
    private static object SetTwoFactor(Ctx c)
    {
        var method = (c.Str("method") ?? "").Trim().ToLowerInvariant();
        if (!Methods.Contains(method)) return c.Fail("Unknown two-step method.");
        if (method != "totp" && (c.Profile?["mfa_required"]?.GetValue<bool>() == true || c.Has("admin", "support", "hr", "staff")))
            return c.Fail("Staff accounts must use an authenticator app.");
        if (method == "sms" && string.IsNullOrWhiteSpace(Store.Text(c.Profile?["phone_number"])))
            return c.Fail("Add a mobile number before choosing text messages.");
        c.Store.Update("profiles", p => Store.Text(p["user_id"]) == c.UserId, new JsonObject { ["parent_2fa_method"] = method });
        return c.Ok(new { method });
    }

    // ----- GoTrue factors --------------------------------------------------------------------

    private static async Task<IResult> Signed(Registry r, HttpContext http, Func<Ctx, JsonObject, object?> handler)
    {
        var (caller, error) = r.Stand.Authenticate(http);
        if (caller is null || caller.IsAnon) return Json.Result(new { error = error ?? "sign in first" }, 401);
        var body = await Json.ReadBody(http.Request) as JsonObject ?? new JsonObject();
        return handler(new Ctx(r.Stand, http, caller, body), body) switch
        {
            Reply reply => Json.Result(reply.Body, reply.Status),
            var ok => Json.Result(ok),
        };
    }

    private static JsonObject? Factor(Ctx c, string id)
        => c.Store.Where("auth_factors", f => Store.Text(f["id"]) == id && Store.Text(f["user_id"]) == c.UserId).FirstOrDefault();

    /// <summary><c>{factor_type:"totp", friendly_name, issuer}</c> → <c>{id, type, totp:{secret, uri}}</c>, unverified.</summary>
    private static object Enrol(Ctx c, JsonObject body)
    {
        if (Store.Text(body["factor_type"]) != "totp") return c.Error(422, "only totp factors are supported");
        var secret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
        var issuer = Store.Text(body["issuer"]) ?? "ZalvoVo";
        var row = c.Store.Insert("auth_factors", new JsonObject
        {
            ["user_id"] = c.UserId, ["factor_type"] = "totp", ["status"] = "unverified",
            ["friendly_name"] = Store.Text(body["friendly_name"]), ["secret"] = secret,
        });
        var uri = $"otpauth://totp/{Uri.EscapeDataString(issuer)}:{Uri.EscapeDataString(c.Caller.Email ?? "")}?secret={secret}&issuer={Uri.EscapeDataString(issuer)}";
        return new JsonObject { ["id"] = Store.Text(row["id"]), ["type"] = "totp", ["totp"] = new JsonObject { ["secret"] = secret, ["uri"] = uri } };
    }

    private static object Challenge(Ctx c, string id)
    {
        if (Factor(c, id) is null) return c.Error(404, "factor not found");
        var ch = c.Store.Insert("auth_challenges", new JsonObject { ["factor_id"] = id, ["user_id"] = c.UserId });
        return new JsonObject { ["id"] = Store.Text(ch["id"]), ["expires_at"] = DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds() };
    }

    /// <summary><c>{challenge_id, code}</c>: a right code verifies the factor and answers an aal2 session.</summary>
    private static object Verify(Ctx c, JsonObject body, string id)
    {
        if (Factor(c, id) is not { } factor) return c.Error(404, "factor not found");
        var challenge = Store.Text(body["challenge_id"]);
        if (c.Store.Delete("auth_challenges", x => Store.Text(x["id"]) == challenge && Store.Text(x["factor_id"]) == id).Count == 0)
            return c.Error(422, "challenge not found");
        var totp = new Totp(Base32Encoding.ToBytes(Store.Text(factor["secret"])!));
        if (!totp.VerifyTotp(Store.Text(body["code"]) ?? "", out _, new VerificationWindow(1, 1)))
            return c.Error(422, "Invalid TOTP code entered");
        c.Store.Update("auth_factors", f => Store.Text(f["id"]) == id, new JsonObject { ["status"] = "verified" });
        return c.Auth.IssueSession(c.UserId!, c.Caller.SessionId, "aal2");
    }

    private static object Unenrol(Ctx c, string id)
        => c.Store.Delete("auth_factors", f => Store.Text(f["id"]) == id && Store.Text(f["user_id"]) == c.UserId).Count > 0
            ? new JsonObject { ["id"] = id }
            : c.Error(404, "factor not found");
}
