using System.Text.Json.Nodes;

namespace ZalvoVo.Backend.Areas;

/// <summary>
/// The Account page: <c>hub-people me.photo</c> (the account photo, kept in storage and served at
/// its <c>avatar_url</c> under the public <c>avatars</c> bucket). The two-step method and the TOTP
/// factors are in <see cref="AuthArea"/>.
/// </summary>
public sealed class AccountArea : IArea
{
    public void Map(Registry r) => r.Action("hub-people", "me.photo", MePhoto);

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
}
