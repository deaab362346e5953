using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Core.Auth.Google;

/// <summary>
/// One candidate account that <c>resolve-staff-login</c> found for a teacher's Google
/// sign-in: the email to authenticate as and the one-time password to use with it.
/// <c>tenant</c>/<c>role</c> say what that account is, for the picker's label.
/// </summary>
/// <remarks>
/// <see cref="Otp"/> and <see cref="Email"/> are credentials in everything but their
/// type and never appear in a string this type produces.
/// </remarks>
public sealed class StaffMatch
{
    /// <summary>The <c>tenants(slug)</c> the account belongs to.</summary>
    [JsonPropertyName("tenant")] public string? Tenant { get; set; }

    /// <summary>That tenant's role, for the picker's label.</summary>
    [JsonPropertyName("role")] public string? Role { get; set; }

    /// <summary>All tenant roles for a tenant-admin identity row.</summary>
    [JsonPropertyName("roles")] public List<string>? Roles { get; set; }

    /// <summary>The address the one-time code opens, which is not always the teacher's own.</summary>
    [JsonPropertyName("email")] public string? Email { get; set; }

    /// <summary>The one-time password for <see cref="Email"/>.</summary>
    [JsonPropertyName("otp")] public string? Otp { get; set; }

    /// <summary>
    /// Only the role appears. Tenant, email and code are left out.
    /// </summary>
    public override string ToString()
        => "StaffMatch(role=" + Role + ", [redacted])";
}

/// <summary>
/// Asks which Eltador account an already-verified Google sign-in belongs to — and the
/// one-time code that will open it.
/// </summary>
/// <remarks>
/// The Edge Function receives only the Google ID token and answers with the matched
/// account's email and a one-time code that the sign-in then verifies.
///
/// <para><b>Match on the CLAIMS, never the display name.</b>  Google's <c>name</c> can be
/// edited by its owner; <c>email</c> and its <c>email_verified</c> flag are the stable,
/// verified identity.  The function does that and we send it nothing else.</para>
///
/// <para><b>The address in the ANSWER is the one that was matched, not the teacher's own.</b>
/// <see cref="StaffMatch.Email"/> is therefore the authoritative one to thread through.</para>
/// </remarks>
public sealed class StaffLoginResolver
{
    /// <summary>The function's name, for errors.</summary>
    public const string Function = "resolve-staff-login";

    private readonly HttpClient _http;
    private readonly string _url;
    private readonly string _anonKey;

    public StaffLoginResolver(
        HttpClient http,
        string? baseUrl = null,
        string? anonKey = null)
    {
        _http = http;
        _url = (baseUrl ?? Config.BackendConfig.Url).TrimEnd('/') + "/functions/v1/" + Function;
        _anonKey = anonKey ?? Config.BackendConfig.AnonKey;
    }

    /// <summary>
    /// Resolve <paramref name="idToken"/> to an account.
    ///
    /// A reason in the answer is shown to the user, unless the status is 5xx; any other
    /// status of 400 or above is a service error; otherwise the first entry of
    /// <c>matches</c> is the account.  The <paramref name="idToken"/> never appears
    /// anywhere a log line could catch it.
    /// </summary>
    public async Task<(StaffMatch? Match, GoogleSignInResult? Failure)> ResolveAsync(
        string idToken, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _url);
            // The anon key goes both as apikey and as the bearer token. The ID token travels only
            // in the JSON body.
            req.Headers.Add("apikey", _anonKey);
            req.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", _anonKey);
            req.Content = new StringContent(
                JsonSerializer.Serialize(new { id_token = idToken }, Core.Http.Json.Options),
                Encoding.UTF8, "application/json");

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // Read whatever the status, because a refusal reason arrives in a 4xx body.
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            ResolveResponse? answer = null;
            try
            {
                // Default options here, so only the JsonPropertyName names bind. An empty body
                // becomes "{}" and reaches the status check: with 4xx or 5xx it is a service
                // error, with 2xx it reaches the no-match branch. The JSON literal null
                // deserializes to null and is a service error.
                answer = JsonSerializer.Deserialize<ResolveResponse>(
                    string.IsNullOrWhiteSpace(body) ? "{}" : body);
            }
            catch (JsonException) { /* an HTML error page, a truncated body */ }

            // An answer we cannot read is a service failure.  It is NOT "no account":
            // telling a teacher their account is missing is a specific claim, and this is
            // the one branch that could make it without ever having looked.
            if (answer is null)
            {
                Log.Warn($"google sign-in: {Function} answered {(int)resp.StatusCode} with a body that isn't its JSON");
                return (null, ServiceError());
            }

            // The function names the reason for a refusal in plain language, so we show
            // it rather than one flat sentence for all of them.  A 5xx is the genuine
            // "service broke" case and gets the generic line instead.
            if (!string.IsNullOrWhiteSpace(answer.Error))
            {
                Log.Warn($"google sign-in: {Function} refused ({(int)resp.StatusCode})");
                // Example: a 403 with an error string shows that string as NoAccount. A 503 with
                // one shows the generic line.
                return (null, (int)resp.StatusCode >= 500
                    ? ServiceError()
                    : GoogleSignInResult.Fail(
                        GoogleSignInOutcome.NoAccount, answer.Error.Trim()));
            }

            // An error status with no reason must never read as a verdict.
            if ((int)resp.StatusCode >= 400)
            {
                Log.Warn($"google sign-in: {Function} answered {(int)resp.StatusCode} without a message");
                return (null, ServiceError());
            }

            // Only the first match is used. Any others are ignored.
            var first = answer.Matches?.FirstOrDefault();
            if (first is null)
            {
                Log.Warn($"google sign-in: {Function} found no match");
                return (null, GoogleSignInResult.Fail(
                    GoogleSignInOutcome.NoAccount, Loc.T("auth-google.no_account")));
            }
            // A match without its email or code is a service error, not NoAccount.
            if (string.IsNullOrWhiteSpace(first.Email) || string.IsNullOrWhiteSpace(first.Otp))
            {
                Log.Warn($"google sign-in: {Function} match is missing its email or code");
                return (null, ServiceError());
            }
            return (first, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Reached only when the caller's own token was cancelled.
            return (null, GoogleSignInResult.Fail(
                GoogleSignInOutcome.Cancelled, Loc.T("auth-google.cancelled")));
        }
        catch (Exception ex) when (
            ex is HttpRequestException or IOException or SocketException or TaskCanceledException)
        {
            // An HttpClient timeout throws TaskCanceledException without ct being cancelled, so it
            // lands here as Offline. Only the exception type name is logged.
            Log.Warn($"google sign-in: {Function} unreachable ({ex.GetType().Name})");
            return (null, GoogleSignInResult.Fail(
                GoogleSignInOutcome.Offline, Loc.T("auth-google.service_unreachable")));
        }
    }

    /// <summary>
    /// The refusal is the service's, not the user's: sign-in is proven and the directory
    /// lookup did not complete.  One deliberately generic sentence, not one per status.
    /// </summary>
    private static GoogleSignInResult ServiceError()
        => GoogleSignInResult.Fail(GoogleSignInOutcome.Failed, Loc.T("auth-google.service_error"));

    /// <summary>
    /// The function's JSON: matches, an error string, or neither, each handled in ResolveAsync.
    /// </summary>
    private sealed class ResolveResponse
    {
        [JsonPropertyName("matches")] public List<StaffMatch>? Matches { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
    }
}
