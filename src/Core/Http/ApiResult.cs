using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvoVo.Desktop.Core.Http;

/// <summary>
/// The outcome of one backend call: a value, or an error with its HTTP status and whether the
/// backend could not be reached at all.
/// </summary>
public abstract record ApiResult<T>
{
    public sealed record Ok(T Value) : ApiResult<T>;

    public sealed record Error(string Message, int? Status = null, bool Offline = false) : ApiResult<T>;

    public bool IsOk => this is Ok;

    public bool IsOffline => this is Error { Offline: true };

    /// <summary>Null on success.</summary>
    public string? ErrorMessage => (this as Error)?.Message;

    public T? ValueOrDefault => this is Ok ok ? ok.Value : default;
}

/// <summary>A GoTrue session, as the auth endpoints answer it and as it is stored on disk.</summary>
public sealed class Session
{
    [JsonPropertyName("access_token")] public string AccessToken { get; set; } = "";
    [JsonPropertyName("refresh_token")] public string RefreshToken { get; set; } = "";
    [JsonPropertyName("expires_in")] public long ExpiresIn { get; set; }
    /// <summary>Unix seconds.</summary>
    [JsonPropertyName("expires_at")] public long ExpiresAt { get; set; }
    [JsonPropertyName("user")] public SessionUser? User { get; set; }

    public bool ExpiresWithin(TimeSpan window) =>
        DateTimeOffset.FromUnixTimeSeconds(ExpiresAt) - DateTimeOffset.UtcNow < window;
}

public sealed class SessionUser
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("email")] public string? Email { get; set; }
}

/// <summary>Serializer settings shared by the client.</summary>
public static class Json
{
    /// <summary>Request and reply bodies: camelCase names, read case-insensitively; nulls are dropped.
    /// Dictionary keys pass verbatim.</summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>snake_case, for the disk cache.</summary>
    public static readonly JsonSerializerOptions Snake = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };
}

/// <summary>A request body sent exactly as the given value serializes.</summary>
public sealed record JsonBody<T>(T Value);
