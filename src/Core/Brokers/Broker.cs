using ZalvoVo.Desktop.Core.Http;

namespace ZalvoVo.Desktop.Core.Brokers;

/// <summary>
/// One Edge Function ("broker") that multiplexes many actions:
/// <c>POST /functions/v1/&lt;function&gt;</c> with the body <c>{"action":"...", ...fields}</c>.
/// The caller's Supabase JWT is attached by <see cref="SupabaseClient"/>, so this type only
/// marshals payloads.
///
/// Convention across brokers: every action returns either a typed object (success implied
/// because HTTP is 2xx) or the envelope <c>{ "ok": bool, "error"?: string }</c> parsed by
/// <see cref="OkResponse"/>.
/// </summary>
public sealed class Broker
{
    private readonly SupabaseClient _client;

    public Broker(SupabaseClient client, string function)
    {
        _client = client;
        Function = function;
    }

    public string Function { get; }

    /// <summary>
    /// Invokes <paramref name="action"/>. <paramref name="fields"/> is the payload sans the
    /// <c>action</c> discriminator, given as an anonymous object; its property names are used
    /// verbatim as keys. Properties whose value is null are dropped.
    /// </summary>
    public Task<ApiResult<T>> CallAsync<T>(string action, object? fields = null, CancellationToken ct = default)
    {
        // "action" goes in first; a property named "action" in fields overwrites it.
        var payload = new Dictionary<string, object?> { ["action"] = action };
        if (fields is not null)
        {
            // Reads only public instance properties. Nested values are passed through as they are
            // for the serializer.
            foreach (var p in fields.GetType().GetProperties())
            {
                var v = p.GetValue(fields);
                // The server sees a dropped property as absent, so this path can't send an
                // explicit null.
                if (v is not null) payload[p.Name] = v;
            }
        }
        // A failure comes back as an ApiResult error rather than an exception.
        return _client.InvokeAsync<T>(Function, payload, ct);
    }
}

/// <summary>Generic action result: the brokers' <c>{ "ok": bool, "error"?: string }</c> envelope.</summary>
public sealed class OkResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
}
