using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalvoVo.Backend;

/// <summary>
/// One area of the stand-in (a file under Areas/). Every non-abstract class implementing this
/// with a public parameterless constructor is found by reflection and asked to
/// <see cref="Map"/> its functions, broker actions, RPCs and table rules.
/// </summary>
public interface IArea
{
    void Map(Registry r);
}

/// <summary>A reply with a status of its own: <c>{ok:false,error}</c> (200) or a non-2xx <c>{error}</c>.</summary>
public sealed record Reply(int Status, object? Body);

public delegate object? Handler(Ctx c);
public delegate Task<object?> AsyncHandler(Ctx c);

/// <summary>
/// What a handler gets: the parsed JSON body, the caller, the store and the outbox, and
/// helpers to answer. A handler returns any object (an anonymous object, a JsonNode, a
/// dictionary), serialised with its property names as written, or a <see cref="Reply"/>.
/// </summary>
public sealed class Ctx
{
    internal Ctx(StandIn stand, HttpContext http, Caller caller, JsonObject body)
    {
        Stand = stand; Http = http; Caller = caller; Body = body;
    }

    public StandIn Stand { get; }
    public HttpContext Http { get; }
    public Caller Caller { get; }
    /// <summary>The request body (for a broker, the action's fields plus <c>action</c>; for an RPC, its arguments).</summary>
    public JsonObject Body { get; }

    public Store Store => Stand.Store;
    public Outbox Outbox => Stand.Outbox;
    public Auth Auth => Stand.Auth;

    /// <summary>The caller's user id; null for the anon key.</summary>
    public string? UserId => Caller.UserId;
    /// <summary>A copy of the caller's <c>profiles</c> row, or null.</summary>
    public JsonObject? Profile => Caller.Profile;
    public IReadOnlyList<string> Roles => Caller.Roles;
    public bool Has(params string[] roles) => Caller.Has(roles);

    public JsonNode? this[string field] => Body[field];
    public string? Str(string field) => Store.Text(Body[field]);
    public bool? Bool(string field) => Body[field] is JsonValue v && v.GetValueKind() is JsonValueKind.True or JsonValueKind.False ? v.GetValue<bool>() : null;
    public long? Long(string field) => Body[field] is JsonValue v && v.GetValueKind() == JsonValueKind.Number ? (long)v.GetValue<double>() : null;

    /// <summary><c>{ok:true, ...fields}</c>.</summary>
    public JsonObject Ok(object? fields = null)
    {
        var o = new JsonObject { ["ok"] = true };
        if (fields is not null && Json.ToNode(fields) is JsonObject f)
            foreach (var (k, v) in f) o[k] = v?.DeepClone();
        return o;
    }

    /// <summary>200 <c>{ok:false, error}</c>.</summary>
    public Reply Fail(string error) => new(200, new JsonObject { ["ok"] = false, ["error"] = error });

    /// <summary>A non-2xx <c>{error}</c>.</summary>
    public Reply Error(int status, string error) => new(status, new JsonObject { ["error"] = error });
}

/// <summary>Where areas add what they serve. Shared by the whole stand-in; see <see cref="IArea"/>.</summary>
public sealed class Registry
{
    internal sealed record Fn(AsyncHandler Handler, bool Anonymous);

    internal readonly Dictionary<string, Dictionary<string, AsyncHandler>> Brokers = new(StringComparer.Ordinal);
    internal readonly HashSet<(string Function, string Action)> AnonActions = [];
    internal readonly Dictionary<string, Fn> Functions = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, Fn> Rpcs = new(StringComparer.Ordinal);
    internal readonly HashSet<string> AnonTables = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, List<Func<Caller, JsonObject, bool>>> Scopes = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, (string Table, string Key)> ForeignKeys = new(StringComparer.Ordinal);

    internal Registry(StandIn stand, IEndpointRouteBuilder routes)
    {
        Stand = stand;
        Routes = routes;
    }

    public StandIn Stand { get; }
    public Store Store => Stand.Store;
    public Outbox Outbox => Stand.Outbox;
    public Auth Auth => Stand.Auth;

    /// <summary>For routes of their own (storage, the Google stand-in): map them here.</summary>
    public IEndpointRouteBuilder Routes { get; }

    /// <summary>A broker action: <c>POST /functions/v1/&lt;function&gt;</c> with <c>{"action": action, ...}</c>. Needs a user unless <paramref name="anonymous"/>.</summary>
    public void Action(string function, string action, Handler h, bool anonymous = false) => ActionAsync(function, action, c => Task.FromResult(h(c)), anonymous);

    public void ActionAsync(string function, string action, AsyncHandler h, bool anonymous = false)
    {
        if (anonymous) AnonActions.Add((function, action));
        if (!Brokers.TryGetValue(function, out var actions)) Brokers[function] = actions = new(StringComparer.Ordinal);
        if (!actions.TryAdd(action, h)) throw new InvalidOperationException($"{function} {action} mapped twice");
    }

    /// <summary>A plain edge function (no <c>action</c>). <paramref name="anonymous"/> lets the anon key call it.</summary>
    public void Function(string name, Handler h, bool anonymous = false) => FunctionAsync(name, c => Task.FromResult(h(c)), anonymous);

    public void FunctionAsync(string name, AsyncHandler h, bool anonymous = false)
    {
        if (!Functions.TryAdd(name, new Fn(h, anonymous))) throw new InvalidOperationException(name + " mapped twice");
    }

    /// <summary>An RPC: <c>POST /rest/v1/rpc/&lt;name&gt;</c>, the body being its arguments.</summary>
    public void Rpc(string name, Handler h, bool anonymous = false) => RpcAsync(name, c => Task.FromResult(h(c)), anonymous);

    public void RpcAsync(string name, AsyncHandler h, bool anonymous = false)
    {
        if (!Rpcs.TryAdd(name, new Fn(h, anonymous))) throw new InvalidOperationException("rpc " + name + " mapped twice");
    }

    /// <summary>Lets the anon key read (GET) a table over REST.</summary>
    public void AnonRead(string table) => AnonTables.Add(table);

    /// <summary>
    /// Row scoping: over REST (reads, updates, deletes) and realtime, a caller sees a row of
    /// <paramref name="table"/> only when every scope of the table says so.
    /// </summary>
    public void Scope(string table, Func<Caller, JsonObject, bool> visible)
    {
        if (!Scopes.TryGetValue(table, out var list)) Scopes[table] = list = [];
        list.Add(visible);
    }

    /// <summary>
    /// Where an embed through <paramref name="column"/> leads (<c>alias:column(cols)</c>). Without an
    /// entry, <c>x_id</c> leads to table <c>xs</c> (children, people, ...) by <c>id</c>.
    /// </summary>
    public void ForeignKey(string column, string table, string key = "id") => ForeignKeys[column] = (table, key);

    /// <summary>The column upserts and new rows key on for a table (default <c>id</c>).</summary>
    public void PrimaryKey(string table, string column) => Store.SetPrimaryKey(table, column);

    /// <summary>Adds fields to the GoTrue user object (<c>GET /auth/v1/user</c>, sessions).</summary>
    public void UserShape(Action<JsonObject, JsonObject> add) => Auth.UserShapers.Add(add);

    internal bool Visible(string table, Caller caller, JsonObject row)
        => !Scopes.TryGetValue(table, out var list) || list.All(f => f(caller, row));

    internal void MapAreas()
    {
        var areas = typeof(IArea).Assembly.GetTypes()
            .Where(t => typeof(IArea).IsAssignableFrom(t) && t is { IsAbstract: false, IsInterface: false }
                        && t.GetConstructor(Type.EmptyTypes) is not null)
            .OrderBy(t => t.FullName, StringComparer.Ordinal);
        foreach (var t in areas) ((IArea)Activator.CreateInstance(t)!).Map(this);
    }
}

/// <summary>JSON helpers: property names kept as written.</summary>
public static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = null,
        DictionaryKeyPolicy = null,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static JsonNode? ToNode(object? o) => o switch
    {
        null => null,
        JsonNode n => n,
        _ => JsonSerializer.SerializeToNode(o, o.GetType(), Options),
    };

    /// <summary>A JSON reply with a status.</summary>
    public static IResult Result(object? body, int status = 200)
        => Results.Content(ToNode(body)?.ToJsonString(Options) ?? "null", "application/json", statusCode: status);

    /// <summary>The request body as an object ({} when empty); null when it isn't JSON.</summary>
    public static async Task<JsonNode?> ReadBody(HttpRequest req)
    {
        using var sr = new StreamReader(req.Body);
        var text = await sr.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(text)) return new JsonObject();
        try { return JsonNode.Parse(text); }
        catch (JsonException) { return null; }
    }
}
