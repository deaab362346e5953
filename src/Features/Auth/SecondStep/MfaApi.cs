using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Auth;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Brokers;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Features.Account;
using static ZalvoVo.Desktop.Core.Svc;

namespace ZalvoVo.Desktop.Features.Auth.SecondStep;

/// <summary>
/// TOTP client against the GoTrue auth endpoints:
/// <list type="table">
///   <item><c>POST /factors</c> — enrol a TOTP factor.</item>
///   <item><c>POST /factors/{id}/challenge</c> — get a challenge id.</item>
///   <item><c>POST /factors/{id}/verify</c> <c>{"challenge_id", "code"}</c> — returns a fresh session.</item>
///   <item><c>DELETE /factors/{id}</c> — remove a factor.</item>
///   <item><c>GET /user</c> — the user with its factors.</item>
/// </list>
/// A <c>400/422</c> on verify means a wrong code.
/// </summary>
public static class MfaApi
{
    public static readonly string Issuer = "Re:Link Hub";

    /// <summary>Lists the user's factors (<c>GET /user → user.factors</c>).</summary>
    internal static async Task<ApiResult<List<GoTrueFactorRow>>> ListFactorsAsync(
        CancellationToken ct = default)
    {
        var me = await Api.AuthAsync<GoTrueUserFactors>(HttpMethod.Get, "user", ct: ct);
        return me switch
        {
            ApiResult<GoTrueUserFactors>.Ok o => new ApiResult<List<GoTrueFactorRow>>.Ok(o.Value?.Factors ?? []),
            ApiResult<GoTrueUserFactors>.Error e => new ApiResult<List<GoTrueFactorRow>>.Error(e.Message, e.Status, e.Offline),
            _ => new ApiResult<List<GoTrueFactorRow>>.Error(Loc.T("auth-mfa.err.generic"))
        };
    }

    /// <summary>
    /// Does the user already have a <em>verified</em> TOTP factor? Returns null when the factors can't be
    /// listed.
    /// </summary>
    public static async Task<bool?> HasVerifiedTotpAsync(CancellationToken ct = default)
    {
        if (await ListFactorsAsync(ct) is not ApiResult<List<GoTrueFactorRow>>.Ok ok)
            return null;
        // An empty factor list gives false. Null means only that listing failed.
        return ok.Value.Any(f => f.IsTotp && f.IsVerified);
    }

    /// <summary>
    /// Starts a TOTP enrolment: removes any leftover <em>unverified</em> TOTP factors first, then
    /// <c>POST /factors</c>.
    /// </summary>
    public static async Task<ApiResult<TotpEnrolment>> EnrolTotpAsync(CancellationToken ct = default)
    {
        // Runs first so leftover unverified factors don't pile up. Any failure in it, including a
        // failed listing, is swallowed and enrolment goes on.
        await UnenrolUnverifiedAsync(ct);

        // GoTrue requires a unique friendly name per factor per user, so the name gets a short
        // base-36 suffix taken from the current time.
        var suffix = ToBase36(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // Four base-36 digits wrap every 36^4 = 1,679,616 ms (about 28 minutes), so the suffix
        // repeats on that cycle. Math.Min keeps a suffix shorter than four characters, such as
        // "0", whole.
        suffix = suffix[^Math.Min(4, suffix.Length)..].ToUpperInvariant();
        var body = new { factor_type = "totp", friendly_name = $"{Issuer} {suffix}", issuer = Issuer };

        var r = await Api.AuthAsync<GoTrueEnrolResponse>(HttpMethod.Post, "factors", body, ct);
        if (r is ApiResult<GoTrueEnrolResponse>.Ok ok
            && ok.Value is { } f && !string.IsNullOrEmpty(f.Id)
            && !string.IsNullOrEmpty(f.Totp?.Secret) && !string.IsNullOrEmpty(f.Totp?.Uri))
            return new ApiResult<TotpEnrolment>.Ok(new TotpEnrolment(f.Id, f.Totp.Secret, f.Totp.Uri));

        var error = r as ApiResult<GoTrueEnrolResponse>.Error;
        // Only the status and the offline flag are logged.
        Log.Warn($"TOTP enrol failed ({error?.Status?.ToString() ?? "no status"}{(error?.Offline == true ? ", offline" : "")})");
        var msg = error?.Offline == true
            ? Loc.T("auth-mfa.err.offline")
            : Loc.T("auth-mfa.enrol.start_failed");
        return new ApiResult<TotpEnrolment>.Error(msg, error?.Status, error?.Offline ?? false);
    }

    /// <summary>
    /// Challenge + verify in one step: <c>POST /factors/{factorId}/challenge</c> → <c>POST
    /// /factors/{factorId}/verify</c>, adopting the fresh session GoTrue returns.
    /// </summary>
    public static async Task<MfaOutcome> ChallengeAndVerifyAsync(string factorId, string code,
        CancellationToken ct = default)
    {
        // Everything but ASCII digits is dropped, so "123 456" and "123-456" both pass. The
        // cleaned code must have exactly six digits, and a null code throws.
        var clean = new string(code.Where(char.IsAsciiDigit).ToArray());
        if (clean.Length != 6)
            return new MfaOutcome.Failed(Loc.T("auth-mfa.err.need_six"));

        var chal = await Api.AuthAsync<GoTrueChallenge>(
            HttpMethod.Post, $"factors/{Uri.EscapeDataString(factorId)}/challenge", new { }, ct);
        // A failed challenge goes through the same mapping as a failed verify, so a 400/422 here
        // also reads as a wrong, retryable code.
        if (chal is ApiResult<GoTrueChallenge>.Error ce)
            return MapVerifyError(ce.Status, ce.Offline);

        // An Ok challenge without an id is a generic failure, not a wrong code.
        var challengeId = (chal as ApiResult<GoTrueChallenge>.Ok)?.Value?.Id;
        if (string.IsNullOrEmpty(challengeId))
            return new MfaOutcome.Failed(Loc.T("auth-mfa.err.verify_failed"));

        var vr = await Api.AuthAsync<Session>(
            HttpMethod.Post, $"factors/{Uri.EscapeDataString(factorId)}/verify",
            new { challenge_id = challengeId, code = clean }, ct);

        switch (vr)
        {
            case ApiResult<Session>.Ok ok:
                // The session is adopted only when both tokens are present. A verify that succeeds
                // without them still counts as Ok and keeps the current session.
                if (ok.Value is { } s && !string.IsNullOrEmpty(s.AccessToken) && !string.IsNullOrEmpty(s.RefreshToken))
                    Api.AdoptSession(s);   // fresh aal2 session
                else
                    Log.Warn("TOTP verify returned no session; keeping the current one");
                return MfaOutcome.Ok;
            case ApiResult<Session>.Error ve:
                return MapVerifyError(ve.Status, ve.Offline);
            default:
                return new MfaOutcome.Failed(Loc.T("auth-mfa.err.verify_failed"));
        }
    }

    /// <summary>
    /// Code-only verification for users who already have a factor: uses their first verified TOTP
    /// factor. Same outcome semantics as <see cref="ChallengeAndVerifyAsync"/>.
    /// </summary>
    public static async Task<MfaOutcome> VerifyExistingAsync(string code, CancellationToken ct = default)
    {
        var factors = await ListFactorsAsync(ct);
        if (factors is not ApiResult<List<GoTrueFactorRow>>.Ok ok)
            return new MfaOutcome.Failed(factors is ApiResult<List<GoTrueFactorRow>>.Error { Offline: true }
                ? Loc.T("auth-mfa.err.offline") : Loc.T("auth-mfa.err.reach"));

        // Only the first verified TOTP factor in list order is used. Any others are ignored.
        var factor = ok.Value.FirstOrDefault(f => f.IsTotp && f.IsVerified);
        if (factor is null)
            return new MfaOutcome.Failed(Loc.T("auth-mfa.err.no_factor"));

        return await ChallengeAndVerifyAsync(factor.Id, code, ct);
    }

    /// <summary>Best-effort removal of any <em>un</em>verified TOTP factors.</summary>
    public static async Task UnenrolUnverifiedAsync(CancellationToken ct = default)
    {
        // If the factors can't be listed, nothing is removed. A failed delete is logged and the
        // loop goes on to the next factor.
        if (await ListFactorsAsync(ct) is not ApiResult<List<GoTrueFactorRow>>.Ok ok) return;
        foreach (var f in ok.Value.Where(f => f.IsTotp && !f.IsVerified))
            if (!(await Api.AuthAsync<bool>(HttpMethod.Delete, $"factors/{Uri.EscapeDataString(f.Id)}", ct: ct)).IsOk)
                Log.Warn("could not remove an unverified TOTP factor (ignored)");
    }

    /// <summary>
    /// Removes <em>every</em> TOTP factor on the account — verified or not (<c>DELETE /factors/{id}</c>).
    /// Stops at the first failure.
    /// </summary>
    public static async Task<MfaOutcome> UnenrolAllTotpAsync(CancellationToken ct = default)
    {
        if (await ListFactorsAsync(ct) is not ApiResult<List<GoTrueFactorRow>>.Ok ok)
            return new MfaOutcome.Failed(Loc.T("auth-mfa.err.unenrol"));

        // Deletes run in list order. Factors removed before a failed delete stay removed.
        foreach (var f in ok.Value.Where(f => f.IsTotp))
            if (!(await Api.AuthAsync<bool>(HttpMethod.Delete, $"factors/{Uri.EscapeDataString(f.Id)}", ct: ct)).IsOk)
                return new MfaOutcome.Failed(Loc.T("auth-mfa.err.unenrol"));

        return MfaOutcome.Ok;
    }

    /// <summary>
    /// Offline wins over any status. Only 400/422 gets the retry flag; 429 and other statuses do
    /// not.
    /// </summary>
    private static MfaOutcome MapVerifyError(int? status, bool offline)
    {
        if (offline) return new MfaOutcome.Failed(Loc.T("auth-mfa.err.offline"));
        // 400/422: wrong (or expired) code — retry.
        if (status is 400 or 422)
            return new MfaOutcome.Failed(Loc.T("auth-mfa.err.wrong_code"), true);
        if (status == 429)
            return new MfaOutcome.Failed(Loc.T("auth-mfa.err.too_many"));
        return new MfaOutcome.Failed(Loc.T("auth-mfa.err.verify_failed"));
    }

    private static string ToBase36(long value)
    {
        // Zero and negative values both give "0".
        if (value <= 0) return "0";
        const string digits = "0123456789abcdefghijklmnopqrstuvwxyz";
        var stack = new Stack<char>();
        // Digits come out least significant first, and the stack reverses them. For example, 71
        // gives 71 % 36 = 35 ('z') and then 1, so the result is "1z".
        while (value > 0) { stack.Push(digits[(int)(value % 36)]); value /= 36; }
        return new string(stack.ToArray());
    }

    // ----- People API wrappers ----------------------------------------------------------------

    /// <summary><c>otp.send</c> — send a one-time code to the given channel.</summary>
    internal static Task<ApiResult<OtpSentResponse>> OtpSendAsync(string channel,
        CancellationToken ct = default)
        => Core.Svc.People.CallAsync<OtpSentResponse>("otp.send", new { channel }, ct);

    /// <summary><c>otp.verify</c> — check a one-time code for the given channel.</summary>
    internal static Task<ApiResult<OkResponse>> OtpVerifyAsync(string channel, string code,
        CancellationToken ct = default)
        => Core.Svc.People.CallAsync<OkResponse>("otp.verify", new { channel, code }, ct);

    /// <summary><c>me.set-2fa</c> — set the user's own second-factor method.</summary>
    internal static Task<ApiResult<SetTwoFactorResponse>> SetTwoFactorAsync(string method,
        CancellationToken ct = default)
        => Core.Svc.People.CallAsync<SetTwoFactorResponse>("me.set-2fa", new { method }, ct);

    /// <summary><c>mfa.reset-request</c> — request a recovery link for the given address.</summary>
    internal static Task<ApiResult<MfaResetRequested>> ResetRequestAsync(string email,
        CancellationToken ct = default)
        => Core.Svc.People.CallAsync<MfaResetRequested>("mfa.reset-request", new { email }, ct);

    /// <summary>
    /// <c>mfa.reset-confirm</c> — confirms the recovery code (from <see cref="ResetRequestAsync"/>).
    /// </summary>
    internal static Task<ApiResult<MfaResetConfirmed>> ResetConfirmAsync(string email, string code,
        CancellationToken ct = default)
        => Core.Svc.People.CallAsync<MfaResetConfirmed>("mfa.reset-confirm", new { email, code }, ct);
}
