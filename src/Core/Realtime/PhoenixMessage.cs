/*
 * Builds outgoing Phoenix channel frames as JSON strings and reads the few fields the realtime
 * service needs from incoming ones. The join, leave and token builders all take a table name and
 * route it through TopicFor, so frames for one table share one topic. Parse is lenient: it returns
 * null only for text that is not a JSON object, and it turns any field that is absent or is not a
 * plain scalar into null or an empty string.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalvoVo.Desktop.Core.Realtime;

/// <summary>
/// One Phoenix channel message (protocol 1.0.0, JSON objects:
/// <c>{"topic","event","payload","ref","join_ref"}</c>): the frames the realtime service sends,
/// and the fields it reads from the frames it receives.
/// </summary>
public sealed class PhoenixMessage
{
    public string Topic { get; private init; } = "";
    public string Event { get; private init; } = "";
    public string? Ref { get; private init; }
    /// <summary><c>payload.status</c> of a reply or system message.</summary>
    public string? Status { get; private init; }
    /// <summary>Why a reply or system message failed; empty when none was given.</summary>
    public string Reason { get; private init; } = "";

    public static string TopicFor(string table) => "realtime:public:" + table;

    public static PhoenixMessage? Parse(ReadOnlySpan<byte> utf8)
    {
        try
        {
            // A JSON array, scalar or literal null at the root fails this test, so the method
            // returns null instead of a message with empty fields.
            if (JsonNode.Parse(utf8) is not JsonObject o) return null;
            var payload = o["payload"] as JsonObject;
            var response = payload?["response"] as JsonObject;
            // Reason tries response.reason first, then payload.message, then payload.reason, so
            // the most specific text wins.
            return new PhoenixMessage
            {
                Topic = Str(o["topic"]) ?? "",
                Event = Str(o["event"]) ?? "",
                Ref = Str(o["ref"]),
                Status = Str(payload?["status"]),
                Reason = Str(response?["reason"]) ?? Str(payload?["message"]) ?? Str(payload?["reason"]) ?? "",
            };
        }
        catch (JsonException) { return null; }
    }

    public static string Heartbeat(string @ref) => Frame("phoenix", "heartbeat", new JsonObject(), @ref);

    /// <summary>
    /// The join ref is sent as both ref and join_ref.
    /// </summary>
    public static string Join(string table, string token, string joinRef) =>
        Frame(TopicFor(table), "phx_join", new JsonObject
        {
            ["config"] = new JsonObject
            {
                ["broadcast"] = new JsonObject { ["self"] = false },
                ["presence"] = new JsonObject { ["key"] = "" },
                ["postgres_changes"] = new JsonArray(new JsonObject
                {
                    ["event"] = "*", ["schema"] = "public", ["table"] = table,
                }),
            },
            ["access_token"] = token,
        }, joinRef, joinRef);

    public static string Leave(string table, string @ref) => Frame(TopicFor(table), "phx_leave", new JsonObject(), @ref);

    public static string AccessToken(string table, string token, string @ref) =>
        Frame(TopicFor(table), "access_token", new JsonObject { ["access_token"] = token }, @ref);

    /// <summary>
    /// When joinRef is omitted, join_ref is written as JSON null, not left out.
    /// </summary>
    private static string Frame(string topic, string evt, JsonObject payload, string @ref, string? joinRef = null) =>
        new JsonObject
        {
            ["topic"] = topic, ["event"] = evt, ["payload"] = payload, ["ref"] = @ref, ["join_ref"] = joinRef,
        }.ToJsonString();

    /// <summary>
    /// A string value comes back as is. A number or boolean comes back as its JSON text, so a ref
    /// of 5 reads as "5". Objects, arrays and missing nodes give null.
    /// </summary>
    private static string? Str(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<string>(out var s) ? s
        : n is JsonValue num ? num.ToJsonString() : null;
}
