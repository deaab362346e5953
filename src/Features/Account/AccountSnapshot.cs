using System.Text.Json.Serialization;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.Account;

/// <summary>
/// Profile + session-preference snapshot fetched on the Account page.
/// </summary>
public sealed class AccountSnapshot
{
    public bool IsPreview { get; set; }
    /// <summary>
    /// Starts as an empty instance, so readers never get null unless a caller assigns it.
    /// </summary>
    public MeResponse Me { get; set; } = new();
}

/// <summary>Direct read of <c>public.people</c>'s preview flag — see <see cref="AccountSnapshot.IsPreview"/>.</summary>
public sealed class PreviewFlagRow
{
    /// <summary>
    /// Nullable, so a missing or JSON-null column reads as null rather than false.
    /// </summary>
    [JsonPropertyName("is_preview_account")]
    public bool? IsPreviewAccount { get; set; }
}

/// <summary>Result of setting the two-step verification method.</summary>
public sealed class SetTwoFactorResponse
{
    public bool Ok { get; set; }

    /// <summary><c>totp</c>, <c>sms</c> or <c>email</c> — the normalised stored value.</summary>
    public string? Method { get; set; }
}

/// <summary>
/// Response of the profile photo upload.
/// </summary>
public sealed class MyPhotoResponse
{
    public bool Ok { get; set; }

    public string? AvatarUrl { get; set; }
}

// ── MFA enrollment (Auth /factors) ──

/// <summary>Subset of GoTrue <c>GET /user</c> used to find a TOTP factor id before <c>DELETE /factors/:id</c>.</summary>
public sealed class GoTrueUserFactors
{
    /// <summary>
    /// Null when the user payload has no "factors" key. RemoveAuthenticatorAsync treats that as no
    /// factors.
    /// </summary>
    [JsonPropertyName("factors")]
    public List<GoTrueFactorRow>? Factors { get; set; }
}

public sealed class GoTrueFactorRow
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("factor_type")]
    public string? FactorType { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    public bool IsTotp => FactorType == "totp";
    public bool IsVerified => Status == "verified";
}
