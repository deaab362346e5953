using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using ZalvoVo.Desktop.Core.Http;

namespace ZalvoVo.Desktop.Features.Auth;

/// <summary>
/// Password-recovery step that doesn't need a regular logged-in session: it sets a new
/// password using the access token that the recovery link produced.
/// </summary>
internal static class RecoveryApi
{
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient
        {
            BaseAddress = new Uri(Core.Config.BackendConfig.Url),
            Timeout = TimeSpan.FromSeconds(30),
            DefaultRequestHeaders = { { "apikey", Core.Config.BackendConfig.AnonKey } },
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("ZalvoVo-Desktop/" + typeof(RecoveryApi).Assembly.GetName().Version);
        return client;
    }

    /// <summary>
    /// Sets a brand-new password on the account that owns the session the recovery
    /// token produced, through the <c>PUT /auth/v1/user</c> endpoint.
    /// </summary>
    public static async Task<ApiResult<bool>> SetPasswordAsync(string accessToken, string password, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Put, "/auth/v1/user")
            {
                Content = new StringContent(JsonSerializer.Serialize(new { password }), Encoding.UTF8, "application/json"),
            };
            // The recovery token goes on this request only, because the shared client's default
            // headers carry just the apikey.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var resp = await Http.SendAsync(req, ct);
            if (resp.IsSuccessStatusCode)
            {
                return new ApiResult<bool>.Ok(true);
            }
            // A body that isn't JSON, or has no usable message, gives an empty message with the
            // status still set.
            return new ApiResult<bool>.Error(
                GoTrueMessage(await resp.Content.ReadAsStringAsync(ct)) ?? "",
                (int) resp.StatusCode);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            // A 30-second timeout and a caller cancellation both surface as TaskCanceledException,
            // so both are reported as offline with no status code.
            return new ApiResult<bool>.Error("", Offline: true);
        }
    }

    // Pulls the first non-empty message field out of a GoTrue error body.
    private static string? GoTrueMessage(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            // Keys are tried in this order and the first non-blank string wins, so "msg" takes
            // precedence over "error" when a body carries both.
            foreach (var key in new[] { "msg", "error_description", "message", "error" })
            {
                if (doc.RootElement.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()))
                {
                    return value.GetString();
                }
            }
        }
        catch (JsonException)
        {
        }
        return null;
    }
}
