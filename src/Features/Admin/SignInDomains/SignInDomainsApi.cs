/*
 * Calls the admin-config function on the allowed staff domains resource to list, add or delete
 * entries. Error text inside a successful envelope is turned into an error result. Listing parses
 * the envelope items into a lower-cased, distinct, ordinally sorted list. Adding and deleting
 * share one write path that returns the envelope itself.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;

namespace ZalvoVo.Desktop.Features.Admin.SignInDomains;

/// <summary>
/// <c>admin-config</c> — reads and edits the list of domains allowed for staff sign-in.
/// </summary>
internal static class SignInDomainsApi
{
    private const string Function = "admin-config";
    private const string Resource = "allowed_staff_domains";

    /// <summary>Read the configured domains, lower-cased, de-duplicated and sorted ordinally.</summary>
    public static async Task<ApiResult<List<string>>> ListAsync(CancellationToken ct = default)
    {
        ApiResult<DomainsEnvelope> r = await Svc.Api.InvokeAsync<DomainsEnvelope>(
            Function, new { resource = Resource, action = "list" }, ct).ConfigureAwait(false);

        // There are three outcomes. A transport failure is rebuilt as a list-typed error that
        // keeps its message, status and offline flag, with offline false unless the result is an
        // Error. An Ok whose envelope error is non-blank becomes an error with no status. Anything
        // else yields the parsed domains.
        return r is ApiResult<DomainsEnvelope>.Ok o
            ? o.Value.Error is { } e && !string.IsNullOrWhiteSpace(e)
                ? new ApiResult<List<string>>.Error(e)
                : new ApiResult<List<string>>.Ok(o.Value.Domains())
            : new ApiResult<List<string>>.Error(r.ErrorMessage ?? "",
                (r as ApiResult<DomainsEnvelope>.Error)?.Status,
                (r as ApiResult<DomainsEnvelope>.Error)?.Offline ?? false);
    }

    /// <summary>Add a domain.</summary>
    public static Task<ApiResult<DomainsEnvelope>> AddAsync(string domain, CancellationToken ct = default)
        => WriteAsync("add", domain, ct);

    /// <summary>Remove a domain.</summary>
    public static Task<ApiResult<DomainsEnvelope>> DeleteAsync(string domain, CancellationToken ct = default)
        => WriteAsync("delete", domain, ct);

    private static async Task<ApiResult<DomainsEnvelope>> WriteAsync(string action, string domain, CancellationToken ct)
    {
        ApiResult<DomainsEnvelope> r = await Svc.Api.InvokeAsync<DomainsEnvelope>(
            Function, new { resource = Resource, action, domain }, ct).ConfigureAwait(false);

        // A successful call can still carry an error in the envelope.
        if (r is ApiResult<DomainsEnvelope>.Ok o && o.Value.Error is { } e && !string.IsNullOrWhiteSpace(e))
        {
            // Status and offline are left unset because the request itself went through.
            return new ApiResult<DomainsEnvelope>.Error(e);
        }
        // Transport errors pass through unchanged, as do successful envelopes without error text.
        return r;
    }
}

/// <summary>Response envelope of the <c>admin-config</c> function for domains.</summary>
internal sealed class DomainsEnvelope
{
    [JsonPropertyName("ok")] public bool? Ok { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    [JsonPropertyName("items")] public System.Text.Json.JsonElement? Items { get; set; }

    /// <summary>
    /// The domain strings, lower-trimmed. Tolerates a bare string array or
    /// <c>{domain}</c> rows.
    /// </summary>
    public List<string> Domains()
    {
        var list = new List<string>();
        // A missing or non-array items value yields an empty list rather than throwing.
        if (Items is not { ValueKind: System.Text.Json.JsonValueKind.Array } a)
        {
            return list;
        }
        foreach (System.Text.Json.JsonElement e in a.EnumerateArray())
        {
            // Example: ["A.com", {"domain":"b.com"}, 5] gives "A.com" and "b.com"; the number, and
            // any object without a string domain, map to null and are skipped.
            string? d = e.ValueKind switch
            {
                System.Text.Json.JsonValueKind.String => e.GetString(),
                System.Text.Json.JsonValueKind.Object
                    when e.TryGetProperty("domain", out var p) && p.ValueKind == System.Text.Json.JsonValueKind.String
                    => p.GetString(),
                _ => null,
            };
            if (!string.IsNullOrWhiteSpace(d))
            {
                list.Add(d!.Trim().ToLowerInvariant());
            }
        }
        // Duplicates are removed after trimming and lower-casing, so " X.org" and "x.org" collapse
        // to one entry; the ordinal sort does not depend on culture.
        return list.Distinct().OrderBy(x => x, System.StringComparer.Ordinal).ToList();
    }
}
