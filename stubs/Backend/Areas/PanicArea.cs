using System.Text.Json.Nodes;

namespace ZalvoVo.Backend.Areas;

/// <summary>
/// Panic alarms. A terminal raises one by inserting a <c>panic_alerts</c> row over REST (a test or a
/// person does it here); the open ones are <c>admin_open_panics</c> (<see cref="HomeArea"/>) and
/// the history is plain REST. <c>resolve_panic {_id}</c> sets <c>resolved</c>, <c>resolved_at</c>
/// and <c>resolved_by_name</c> (the caller's name). Every write pushes over realtime.
/// </summary>
public sealed class PanicArea : IArea
{
    public void Map(Registry r) => r.Rpc("resolve_panic", Resolve);

    private static object Resolve(Ctx c)
    {
        if (!c.Has("admin", "support")) return c.Error(403, "Only admins and support resolve panic alarms.");
        var id = c.Str("_id");
        var open = c.Store.Where("panic_alerts", p => Store.Text(p["id"]) == id);
        if (open.Count == 0) return c.Error(404, "This panic alarm no longer exists.");
        if (Store.Text(open[0]["resolved"]) == "true") return true;
        c.Store.Update("panic_alerts", p => Store.Text(p["id"]) == id, new JsonObject
        {
            ["resolved"] = true,
            ["resolved_at"] = Store.Now(),
            ["resolved_by_name"] = Store.Text(c.Profile?["full_name"]) ?? Store.Text(c.Profile?["display_name"]),
        });
        return true;
    }
}
