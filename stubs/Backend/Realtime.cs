/*
 * Serves the realtime websocket. Each connection reads Phoenix JSON frames and keeps its joined
 * topics under a lock. It subscribes to the store's change event, so every write to a joined table
 * is checked against the join's token, row visibility and filters, then queued for one writer
 * loop. The read and write loops end together when the socket closes or the request is aborted.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace ZalvoVo.Backend;

/// <summary>
/// <c>/realtime/v1/websocket?apikey=..&amp;vsn=1.0.0</c>: Phoenix v1 JSON frames
/// (<c>{topic, event, payload, ref, join_ref}</c>). A client joins <c>realtime:public:&lt;table&gt;</c>
/// with <c>{config:{postgres_changes:[{event, schema, table, filter?}]}, access_token}</c>; every
/// write to that table is then pushed as <c>postgres_changes</c> until it leaves.
/// </summary>
internal sealed class Realtime(StandIn stand)
{
    public void Map(IEndpointRouteBuilder app) => app.Map("/realtime/v1/websocket", Accept);

    private async Task Accept(HttpContext http)
    {
        if (!http.WebSockets.IsWebSocketRequest)
        {
            http.Response.StatusCode = 400;
            await http.Response.WriteAsync("websocket only");
            return;
        }
        var key = (string?)http.Request.Query["apikey"] ?? http.Request.Headers["apikey"].FirstOrDefault();
        if (key != stand.Auth.AnonKey)
        {
            http.Response.StatusCode = 401;
            await http.Response.WriteAsJsonAsync(new { message = "Invalid API key" });
            return;
        }
        using var ws = await http.WebSockets.AcceptWebSocketAsync();
        await new Connection(stand, ws).RunAsync(http.RequestAborted);
    }

    /// <summary>One joined topic: its table, the caller the token gave, and its change filters.</summary>
    private sealed class Join
    {
        public required string Table;
        public required string JoinRef;
        public required string Token;
        public required Caller Caller;
        public required List<(int Id, string Event, PgQuery.Cond? Filter)> Wants;
        public bool WarnedExpired;
    }

    private sealed class Connection(StandIn stand, WebSocket ws)
    {
        private readonly Channel<string> _out = Channel.CreateUnbounded<string>();
        private readonly Dictionary<string, Join> _joins = new(StringComparer.Ordinal);
        private readonly object _gate = new();

        public async Task RunAsync(CancellationToken aborted)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(aborted);
            var writer = WriteLoop(cts.Token);
            stand.Store.Changed += OnChange;
            try { await ReadLoop(cts.Token); }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            finally
            {
                stand.Store.Changed -= OnChange;
                _out.Writer.TryComplete();
                cts.Cancel();
                try { await writer; } catch (Exception) { }
                if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                {
                    try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); }
                    catch (Exception) { }
                }
            }
        }

        private async Task WriteLoop(CancellationToken ct)
        {
            try
            {
                await foreach (var text in _out.Reader.ReadAllAsync(ct))
                    await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, ct);
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        }

        private async Task ReadLoop(CancellationToken ct)
        {
            var buffer = new byte[16 * 1024];
            using var frame = new MemoryStream();
            while (ws.State == WebSocketState.Open)
            {
                frame.SetLength(0);
                WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(buffer, ct);
                    if (r.MessageType == WebSocketMessageType.Close) return;
                    frame.Write(buffer, 0, r.Count);
                } while (!r.EndOfMessage);
                if (r.MessageType != WebSocketMessageType.Text) continue;
                JsonObject? m;
                try { m = JsonNode.Parse(frame.ToArray()) as JsonObject; }
                catch (JsonException) { continue; }
                if (m is not null) Handle(m);
            }
        }

        private void Send(string topic, string evt, JsonNode? payload, string? @ref, string? joinRef = null)
            => _out.Writer.TryWrite(new JsonObject
            {
                ["topic"] = topic,
                ["event"] = evt,
                ["payload"] = payload,
                ["ref"] = @ref,
                ["join_ref"] = joinRef,
            }.ToJsonString(Json.Options));

        private static JsonObject Ok(JsonNode? response = null)
            => new() { ["status"] = "ok", ["response"] = response ?? new JsonObject() };

        private static JsonObject Refused(string reason)
            => new() { ["status"] = "error", ["response"] = new JsonObject { ["reason"] = reason } };

        private void Handle(JsonObject m)
        {
            var topic = Store.Text(m["topic"]) ?? "";
            var evt = Store.Text(m["event"]) ?? "";
            var @ref = Store.Text(m["ref"]);
            var joinRef = Store.Text(m["join_ref"]);
            var payload = m["payload"] as JsonObject ?? new JsonObject();
            switch (evt)
            {
                case "heartbeat":
                    Send(topic, "phx_reply", Ok(), @ref);
                    break;
                case "phx_join":
                    OnJoin(topic, payload, @ref, joinRef ?? @ref);
                    break;
                case "access_token":
                    OnToken(topic, Store.Text(payload["access_token"]), @ref);
                    break;
                case "phx_leave":
                    lock (_gate) _joins.Remove(topic);
                    Send(topic, "phx_reply", Ok(), @ref, joinRef);
                    break;
                default:
                    // Broadcast and presence events get an error reply here, although Supabase
                    // Realtime serves them on the same socket.
                    Send(topic, "phx_reply", Refused("unknown event " + evt), @ref, joinRef);
                    break;
            }
        }

        private void OnJoin(string topic, JsonObject payload, string? @ref, string? joinRef)
        {
            var token = Store.Text(payload["access_token"]) ?? stand.Auth.AnonKey;
            var (caller, error) = stand.Auth.Check(token);
            if (caller is null) { Send(topic, "phx_reply", Refused(error!), @ref, joinRef); return; }

            var asked = (payload["config"]?["postgres_changes"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
            var fromTopic = topic.StartsWith("realtime:", StringComparison.Ordinal) ? topic.Split(':').Last() : topic;
            // Only the first table named in the join's bindings is used for the whole topic, so a
            // channel with bindings on several tables hears only that one table. Supabase Realtime
            // keeps each binding's own table.
            var table = asked.Select(a => Store.Text(a["table"])).FirstOrDefault(t => !string.IsNullOrEmpty(t)) ?? fromTopic;
            var wants = new List<(int, string, PgQuery.Cond?)>();
            var answer = new JsonArray();
            try
            {
                for (var i = 0; i < asked.Count; i++)
                {
                    var a = asked[i];
                    var filter = Store.Text(a["filter"]);
                    PgQuery.Cond? cond = null;
                    if (!string.IsNullOrEmpty(filter) && filter.IndexOf('=') is var eq and > 0)
                        cond = PgQuery.Filters(new QueryCollection(new Dictionary<string, Microsoft.Extensions.Primitives.StringValues>
                            { [filter[..eq]] = filter[(eq + 1)..] }));
                    var e = (Store.Text(a["event"]) ?? "*").ToUpperInvariant();
                    wants.Add((i + 1, e, cond));
                    answer.Add(new JsonObject
                    {
                        ["id"] = i + 1,
                        ["event"] = Store.Text(a["event"]) ?? "*",
                        ["schema"] = Store.Text(a["schema"]) ?? "public",
                        ["table"] = Store.Text(a["table"]) ?? table,
                        ["filter"] = filter,
                    });
                }
            }
            catch (PgError e) { Send(topic, "phx_reply", Refused("bad filter: " + e.Message), @ref, joinRef); return; }
            if (wants.Count == 0)
            {
                wants.Add((1, "*", null));
                answer.Add(new JsonObject { ["id"] = 1, ["event"] = "*", ["schema"] = "public", ["table"] = table });
            }
            lock (_gate)
                _joins[topic] = new Join { Table = table, JoinRef = joinRef ?? "", Token = token, Caller = caller, Wants = wants };
            Send(topic, "phx_reply", Ok(new JsonObject { ["postgres_changes"] = answer }), @ref, joinRef);
            Send(topic, "system", new JsonObject
            {
                ["status"] = "ok",
                ["message"] = "Subscribed to PostgreSQL",
                ["extension"] = "postgres_changes",
                ["channel"] = table,
            }, null, joinRef);
        }

        private void OnToken(string topic, string? token, string? @ref)
        {
            var (caller, error) = stand.Auth.Check(token);
            Join? j;
            lock (_gate)
            {
                _joins.TryGetValue(topic, out j);
                if (j is not null && caller is not null)
                {
                    j.Token = token!;
                    j.Caller = caller;
                    j.WarnedExpired = false;
                }
            }
            if (caller is null)
                Send(topic, "system", new JsonObject { ["status"] = "error", ["message"] = error, ["extension"] = "system", ["channel"] = j?.Table }, null, j?.JoinRef);
            else
                Send(topic, "phx_reply", Ok(), @ref, j?.JoinRef);
        }

        private void OnChange(Change c)
        {
            List<(string Topic, Join Join)> targets;
            lock (_gate) targets = _joins.Where(kv => kv.Value.Table == c.Table).Select(kv => (kv.Key, kv.Value)).ToList();
            foreach (var (topic, j) in targets)
            {
                // A token that has run out gets one system error; nothing is pushed until a new one comes.
                var (caller, error) = stand.Auth.Check(j.Token);
                if (caller is null)
                {
                    if (!j.WarnedExpired)
                    {
                        j.WarnedExpired = true;
                        Send(topic, "system", new JsonObject { ["status"] = "error", ["message"] = error, ["extension"] = "system", ["channel"] = j.Table }, null, j.JoinRef);
                    }
                    continue;
                }
                var row = c.Record ?? c.OldRecord;
                if (row is not null && !stand.Registry.Visible(c.Table, caller, row)) continue;
                var ids = j.Wants
                    .Where(w => (w.Event == "*" || w.Event == c.Type) && (w.Filter is null || (row is not null && w.Filter.Test(row))))
                    .Select(w => (JsonNode)w.Id).ToArray();
                if (ids.Length == 0) continue;
                Send(topic, "postgres_changes", new JsonObject
                {
                    ["data"] = new JsonObject
                    {
                        ["schema"] = "public",
                        ["table"] = c.Table,
                        ["type"] = c.Type,
                        ["record"] = c.Record is null ? new JsonObject() : Store.Copy(c.Record),
                        ["old_record"] = c.OldRecord is null ? new JsonObject() : Store.Copy(c.OldRecord),
                        ["commit_timestamp"] = c.At.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
                        ["errors"] = null,
                    },
                    ["ids"] = new JsonArray(ids),
                }, null, j.JoinRef);
            }
        }
    }
}
