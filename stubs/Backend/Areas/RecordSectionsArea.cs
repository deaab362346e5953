using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ZalvoVo.Backend.Areas;

/// <summary>
/// The child record's sections: the safeguarding tables (<c>child_incidents</c>,
/// <c>child_medication</c>, <c>child_personal_care</c>), scoped for families to their own
/// children (a parent acknowledges an incident by PATCHing <c>parent_ack_at</c>/<c>parent_ack_by</c>),
/// and signed storage URLs (<c>POST /storage/v1/object/sign/&lt;bucket&gt;/&lt;path&gt;</c> →
/// <c>{signedURL}</c>, served at <c>GET /storage/v1/object/sign/...?token=</c>) over the objects of
/// AdminArea's public storage. Observations, photos and mood check-ins are ChildrenArea's tables;
/// seed.d/record.json adds their rows and the photo files.
/// </summary>
public sealed class RecordSectionsArea : IArea
{
    private static readonly string[] Tables = ["child_incidents", "child_medication", "child_personal_care"];

    /// <summary>The key signed URLs are sealed with; new for each start.</summary>
    private readonly byte[] _signKey = RandomNumberGenerator.GetBytes(32);

    public void Map(Registry r)
    {
        foreach (var t in Tables)
            r.Scope(t, (caller, row) => !CoreArea.IsFamily(caller) || Linked(r.Store, caller, Store.Text(row["child_id"])));
        r.Stand.App.Lifetime.ApplicationStarted.Register(() => AbsolutePhotoUrls(r.Stand));

        r.Routes.MapPost("/storage/v1/object/sign/{bucket}/{**path}", async (HttpContext http, string bucket, string path) =>
        {
            var (caller, error) = r.Stand.Authenticate(http);
            if (caller is null || caller.IsAnon) return Json.Result(new { error = error ?? "sign in first" }, 401);
            if (Find(r.Store, bucket, path) is null) return Json.Result(new { error = "Object not found" }, 404);
            var body = await Json.ReadBody(http.Request) as JsonObject;
            var seconds = body?["expiresIn"] is JsonValue v && v.TryGetValue<int>(out var n) && n > 0 ? n : 60;
            var expires = DateTimeOffset.UtcNow.AddSeconds(seconds).ToUnixTimeSeconds();
            return Json.Result(new { signedURL = $"/object/sign/{bucket}/{path}?token={expires}.{Seal(bucket, path, expires)}" });
        });

        r.Routes.MapGet("/storage/v1/object/sign/{bucket}/{**path}", (string bucket, string path, string? token) =>
        {
            var parts = (token ?? "").Split('.');
            if (parts.Length != 2 || !long.TryParse(parts[0], out var expires) || parts[1] != Seal(bucket, path, expires))
                return Json.Result(new { error = "Invalid signature" }, 400);
            if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() > expires) return Json.Result(new { error = "Token has expired" }, 400);
            return Find(r.Store, bucket, path) is { } obj
                ? Results.Bytes(Convert.FromBase64String(Store.Text(obj["data"]) ?? ""), Store.Text(obj["content_type"]) ?? "application/octet-stream")
                : Json.Result(new { error = "Object not found" }, 404);
        });
    }

    private static bool Linked(Store store, Caller caller, string? childId)
        => childId is not null && store.Where("child_guardians", g =>
            Store.Text(g["child_id"]) == childId && Store.Text(g["user_id"]) == caller.UserId).Count > 0;

    private static JsonObject? Find(Store store, string bucket, string path)
        => store.Where("storage_objects", o => Store.Text(o["bucket"]) == bucket && Store.Text(o["name"]) == path).FirstOrDefault();

    private string Seal(string bucket, string path, long expires)
        => Convert.ToHexString(HMACSHA256.HashData(_signKey, Encoding.UTF8.GetBytes($"{bucket}/{path}|{expires}"))).ToLowerInvariant();

    /// <summary>Seeded incident photos given as <c>/storage/...</c> paths become URLs on the stand-in's own address.</summary>
    private static void AbsolutePhotoUrls(StandIn stand)
    {
        var url = stand.Url;
        stand.Store.Write(tx =>
        {
            foreach (var row in tx.Rows("child_incidents"))
                if (Store.Text(row["photo_url"]) is { } p && p.StartsWith("/storage/", StringComparison.Ordinal))
                    row["photo_url"] = url + p;
            return 0;
        });
    }
}
