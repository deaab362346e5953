/*
 * Serves PostgREST-style table and RPC endpoints over the Store. Each handler first resolves the
 * caller through Who and rejects unknown tables, then builds filters from the query string. The
 * registry's row scopes apply to reads, updates, deletes and embeds. Reads are filtered, ordered
 * and projected with embeds, then paged by offset and limit or by a Range header. Writes go
 * through the Store and are echoed back through Written when return=representation is asked for.
 */
using System.Text.Json.Nodes;
using static ZalvoVo.Backend.PgQuery;

namespace ZalvoVo.Backend;

/// <summary>
/// <c>/rest/v1/&lt;table&gt;</c> (GET, POST, PATCH, DELETE) and <c>/rest/v1/rpc/&lt;fn&gt;</c> over the
/// <see cref="Store"/>, in PostgREST's manner.
/// </summary>
internal sealed class Rest(StandIn stand)
{
    private Store Store => stand.Store;
    private Registry Reg => stand.Registry;

    public void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/rest/v1/{table}", (Delegate)Get);
        app.MapPost("/rest/v1/{table}", (Delegate)Post);
        app.MapPatch("/rest/v1/{table}", (Delegate)Patch);
        app.MapDelete("/rest/v1/{table}", (Delegate)Delete);
        app.MapPost("/rest/v1/rpc/{fn}", (Delegate)Rpc);
        app.MapGet("/rest/v1/rpc/{fn}", (Delegate)Rpc);
    }

    private static IResult Err(int status, string code, string message)
        => Json.Result(new JsonObject { ["code"] = code, ["message"] = message, ["details"] = null, ["hint"] = null }, status);

    private static IResult Err(PgError e) => Err(e.Status, e.Code, e.Message);

    /// <summary>The caller, or the failure reply: a user is needed unless <paramref name="anonOk"/>.</summary>
    private IResult? Who(HttpContext http, bool anonOk, out Caller caller)
    {
        caller = Caller.Anon;
        var (c, error) = stand.Authenticate(http);
        if (c is null) return Err(401, "PGRST301", error!);
        caller = c;
        if (c.IsAnon && !anonOk) return Err(401, "42501", "permission denied: sign in first");
        return null;
    }

    private IResult? NoTable(string table)
        => Store.HasTable(table) ? null
            : Err(404, "PGRST205", $"Could not find the table 'public.{table}' in the schema cache");

    private static HashSet<string> Prefer(HttpRequest req)
        => req.Headers["Prefer"].SelectMany(h => (h ?? "").Split(','))
            .Select(p => p.Trim()).Where(p => p.Length > 0).ToHashSet(StringComparer.Ordinal);

    private static bool WantsObject(HttpRequest req)
        => req.Headers.Accept.Any(a => a?.Contains("application/vnd.pgrst.object+json") == true);

    /// <summary>Rows out: an array, or one object when the caller asked for one.</summary>
    private static IResult Rows(HttpRequest req, List<JsonObject> rows, int status)
    {
        if (!WantsObject(req)) return Json.Result(new JsonArray(rows.Select(r => (JsonNode)r).ToArray()), status);
        return rows.Count == 1 ? Json.Result(rows[0], status)
            : Err(406, "PGRST116", $"JSON object requested, multiple (or no) rows returned ({rows.Count} rows)");
    }

    // ----- GET -----------------------------------------------------------------------------

    private IResult Get(HttpContext http, string table)
    {
        if (Who(http, Reg.AnonTables.Contains(table), out var caller) is { } fail) return fail;
        if (NoTable(table) is { } missing) return missing;
        try
        {
            var q = http.Request.Query;
            var where = Filters(q);
            var select = ParseSelect(q["select"]);
            var found = Store.Where(table, r => Reg.Visible(table, caller, r) && where.Test(r));
            var projected = Order(found, q["order"])
                .Select(r => Project(table, r, select, caller))
                .Where(r => r is not null).Select(r => r!).ToList();
            var total = projected.Count;
            var offset = int.TryParse(q["offset"], out var o) ? o : 0;
            int? limit = int.TryParse(q["limit"], out var l) ? l : null;
            if (http.Request.Headers.Range.FirstOrDefault() is { } range && range.Split('-') is [var a, var b]
                && int.TryParse(a, out var from))
            {
                offset = from;
                if (int.TryParse(b, out var to)) limit = to - from + 1;
            }
            var page = projected.Skip(offset).Take(limit ?? int.MaxValue).ToList();
            // Only count=exact yields a total here; count=planned and count=estimated, which
            // PostgREST also answers with a number, give * in this stub.
            var counted = Prefer(http.Request).Contains("count=exact") ? total.ToString() : "*";
            http.Response.Headers["Content-Range"] = page.Count == 0 ? $"*/{counted}" : $"{offset}-{offset + page.Count - 1}/{counted}";
            return Rows(http.Request, page, 200);
        }
        catch (PgError e) { return Err(e); }
    }

    // ----- select and embeds ---------------------------------------------------------------

    /// <summary>
    /// A row cut to <paramref name="select"/> (all of it when empty). Null when an <c>!inner</c>
    /// embed found nothing, so the row drops out.
    /// </summary>
    internal JsonObject? Project(string table, JsonObject row, List<SelectItem> select, Caller caller)
    {
        if (select.Count == 0) return Store.Copy(row);
        var o = new JsonObject();
        foreach (var item in select)
        {
            if (item.Name == "*" && item.Embed is null)
            {
                foreach (var (k, v) in row) o[k] = v?.DeepClone();
                continue;
            }
            if (item.Embed is null)
            {
                o[item.Key] = PgQuery.Get(row, item.Name)?.DeepClone();
                continue;
            }
            var embedded = Embed(table, row, item, caller);
            if (item.Inner && (embedded is null || embedded is JsonArray { Count: 0 })) return null;
            o[item.Key] = embedded;
        }
        return o;
    }

    /// <summary>
    /// An embed, one of: a column of the row (<c>child:child_id(...)</c>) → the row it points to;
    /// a table the row points to (<c>brands(...)</c> through <c>brand_id</c>, or a <c>!hint</c>
    /// column) → that row; a table pointing back at this one (<c>child_guardians(...)</c> through
    /// <c>child_id</c>) → an array of its rows.
    /// </summary>
    private JsonNode? Embed(string table, JsonObject row, SelectItem item, Caller caller)
    {
        // Forward through a column named in the item or its hint.
        if (item.Hint is { } hint && row.ContainsKey(hint) && Store.HasTable(item.Name))
        {
            var key = ForeignKey(hint) is { } fk && fk.Table == item.Name ? fk.Key : Store.PrimaryKey(item.Name);
            return One(item.Name, key, Store.Text(row[hint]), item, caller);
        }
        if (row.ContainsKey(item.Name) && ForeignKey(item.Name) is { } direct)
            return One(direct.Table, direct.Key, Store.Text(row[item.Name]), item, caller);
        if (!Store.HasTable(item.Name)) throw new PgError(400, "PGRST200", $"Could not find a relationship between '{table}' and '{item.Name}' in the schema cache");

        // Forward: a column of this row leading to the named table.
        var fwd = Singulars(item.Name).Select(s => s + "_id").FirstOrDefault(row.ContainsKey)
                  ?? row.Select(kv => kv.Key).FirstOrDefault(c => ForeignKey(c)?.Table == item.Name);
        if (fwd is not null) return One(item.Name, ForeignKey(fwd)!.Value.Key, Store.Text(row[fwd]), item, caller);

        // Reverse: a column of the named table leading here.
        var sample = Store.Where(item.Name, _ => true);
        var back = Singulars(table).Select(s => s + "_id").FirstOrDefault(c => sample.Any(r => r.ContainsKey(c)))
                   ?? sample.SelectMany(r => r.Select(kv => kv.Key)).Distinct().FirstOrDefault(c => ForeignKey(c)?.Table == table);
        if (back is null) return new JsonArray();
        var mine = Store.Text(row[ForeignKey(back)!.Value.Key]);
        var many = sample.Where(r => mine is not null && Store.Text(r[back]) == mine && Reg.Visible(item.Name, caller, r))
            .Select(r => Project(item.Name, r, item.Embed!, caller)).Where(r => r is not null).Select(r => (JsonNode)r!).ToArray();
        return new JsonArray(many);
    }

    private JsonObject? One(string table, string key, string? value, SelectItem item, Caller caller)
    {
        if (value is null) return null;
        var hit = Store.Where(table, r => Store.Text(r[key]) == value && Reg.Visible(table, caller, r)).FirstOrDefault();
        return hit is null ? null : Project(table, hit, item.Embed!, caller);
    }

    /// <summary>Where a column leads: the registered target, else <c>x_id</c> → table <c>xs</c> by its key.</summary>
    private (string Table, string Key)? ForeignKey(string column)
    {
        if (Reg.ForeignKeys.TryGetValue(column, out var fk)) return fk;
        if (!column.EndsWith("_id", StringComparison.Ordinal) || column.Length <= 3) return null;
        // Relationships come from registered entries or from this x_id to plural-table naming
        // rule, not from foreign-key constraints as in PostgREST, so a column that fits the
        // pattern leads to a matching table even with no constraint behind it.
        var t = Plural(column[..^3]);
        return Store.HasTable(t) ? (t, Store.PrimaryKey(t)) : null;
    }

    private static string Plural(string s) => s switch
    {
        "child" => "children",
        "person" => "people",
        _ when s.EndsWith('y') && s.Length > 1 && !"aeiou".Contains(s[^2]) => s[..^1] + "ies",
        _ when s.EndsWith('s') || s.EndsWith('x') || s.EndsWith("ch") || s.EndsWith("sh") => s + "es",
        _ => s + "s",
    };

    private static IEnumerable<string> Singulars(string table)
    {
        if (table == "children") yield return "child";
        if (table == "people") yield return "person";
        if (table.EndsWith("ies")) yield return table[..^3] + "y";
        if (table.EndsWith("es")) yield return table[..^2];
        if (table.EndsWith('s')) yield return table[..^1];
        yield return table;
    }

    // ----- writes --------------------------------------------------------------------------

    private async Task<IResult> Post(HttpContext http, string table)
    {
        if (Who(http, false, out var caller) is { } fail) return fail;
        if (NoTable(table) is { } missing) return missing;
        var body = await Json.ReadBody(http.Request);
        var incoming = body switch
        {
            JsonObject o => [o],
            JsonArray a when a.All(x => x is JsonObject) => a.Select(x => (JsonObject)x!).ToList(),
            _ => null,
        };
        if (incoming is null) return Err(400, "PGRST102", "the body must be a JSON object or an array of objects");

        var prefer = Prefer(http.Request);
        var merge = prefer.Contains("resolution=merge-duplicates");
        var ignore = prefer.Contains("resolution=ignore-duplicates");
        var q = http.Request.Query;
        var pk = Store.PrimaryKey(table);
        var keys = ((string?)q["on_conflict"] ?? pk).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        List<JsonObject> written;
        try
        {
            // Inserts and upserts pass no row scope check in this stub, unlike Postgres row-level
            // security, where an insert or update policy can refuse a row.
            written = Store.Write(tx =>
            {
                var done = new List<JsonObject>();
                var rows = tx.Rows(table);
                foreach (var item in incoming)
                {
                    var values = keys.Select(k => Store.Text(item[k])).ToArray();
                    var existing = values.All(v => v is not null)
                        ? rows.FirstOrDefault(r => keys.Select(k => Store.Text(r[k])).SequenceEqual(values))
                        : null;
                    if (existing is null) { done.Add(tx.Insert(table, item)); continue; }
                    if (ignore) continue;
                    if (!merge) throw new PgError(409, "23505", $"duplicate key value violates unique constraint \"{table}_{string.Join("_", keys)}_key\"");
                    var old = Store.Copy(existing);
                    foreach (var (k, v) in item) existing[k] = v?.DeepClone();
                    if (existing.ContainsKey("updated_at") && !item.ContainsKey("updated_at")) existing["updated_at"] = Store.Now();
                    tx.Report(table, "UPDATE", existing, old);
                    done.Add(Store.Copy(existing));
                }
                return done;
            });
        }
        catch (PgError e) { return Err(e); }
        return Written(http, table, written, caller, 201);
    }

    private async Task<IResult> Patch(HttpContext http, string table)
    {
        if (Who(http, false, out var caller) is { } fail) return fail;
        if (NoTable(table) is { } missing) return missing;
        if (await Json.ReadBody(http.Request) is not JsonObject patch) return Err(400, "PGRST102", "the body must be a JSON object");
        try
        {
            var where = Filters(http.Request.Query);
            var rows = Store.Update(table, r => Reg.Visible(table, caller, r) && where.Test(r), patch);
            return Written(http, table, rows, caller, 200);
        }
        catch (PgError e) { return Err(e); }
    }

    private IResult Delete(HttpContext http, string table)
    {
        if (Who(http, false, out var caller) is { } fail) return fail;
        if (NoTable(table) is { } missing) return missing;
        try
        {
            var where = Filters(http.Request.Query);
            var rows = Store.Delete(table, r => Reg.Visible(table, caller, r) && where.Test(r));
            return Written(http, table, rows, caller, 200);
        }
        catch (PgError e) { return Err(e); }
    }

    /// <summary><c>return=representation</c> → the rows (cut by <c>select</c>); otherwise an empty 201/204.</summary>
    private IResult Written(HttpContext http, string table, List<JsonObject> rows, Caller caller, int status)
    {
        if (!Prefer(http.Request).Contains("return=representation"))
            return Results.StatusCode(status == 201 ? 201 : 204);
        var select = ParseSelect(http.Request.Query["select"]);
        var list = rows.Select(r => Project(table, r, select, caller)).Where(r => r is not null).Select(r => r!).ToList();
        return Rows(http.Request, list, status);
    }

    // ----- rpc -----------------------------------------------------------------------------

    private async Task<IResult> Rpc(HttpContext http, string fn)
    {
        if (!Reg.Rpcs.TryGetValue(fn, out var f))
        {
            var (c, error) = stand.Authenticate(http);
            if (c is null) return Err(401, "PGRST301", error!);
            return Err(404, "PGRST202", $"Could not find the function public.{fn} in the schema cache");
        }
        if (Who(http, f.Anonymous, out var caller) is { } fail) return fail;
        JsonObject args;
        if (HttpMethods.IsGet(http.Request.Method))
        {
            args = new JsonObject();
            // Every query value becomes a JSON string, whereas PostgREST casts GET arguments to
            // the function's parameter types; a handler reading one with Long or Bool therefore
            // gets null.
            foreach (var (k, v) in http.Request.Query) args[k] = (string?)v;
        }
        else if (await Json.ReadBody(http.Request) is JsonObject o) args = o;
        else return Err(400, "PGRST102", "the arguments must be a JSON object");
        return await stand.Run(f.Handler, new Ctx(stand, http, caller, args));
    }
}
