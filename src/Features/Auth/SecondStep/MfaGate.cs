using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Features.Account;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.Auth.SecondStep;

public enum MfaRequirement { None, EnrolTotp, TotpChallenge, OtpChallenge, CheckFailed }

/// <summary>What the second step asks of this sign-in.</summary>
public sealed record MfaDecision(MfaRequirement Requirement, string? Email = null, string? Phone = null,
    string? OtpChannel = null, bool IsStaffType = false)
{
    public static MfaDecision Through { get; } = new(MfaRequirement.None);

    public bool NeedsSecondStep => Requirement != MfaRequirement.None;
}

/// <summary>
/// Decides, after sign-in, whether the account must pass a second step. Staff-type accounts
/// (and any account the profile marks as requiring it) use an authenticator app: enrol first,
/// then a code on every fresh sign-in or a session that has not passed one (its token is not
/// aal2). Parents and externals follow their chosen method: authenticator, or a one-time code by
/// email or SMS on a fresh sign-in.
/// </summary>
public static class MfaGate
{
    public static readonly string[] StaffTypeRoles = { "admin", "support", "hr", "staff" };

    /// <summary>The account that signed in fresh and has not passed yet.</summary>
    private static string? _pendingUser;

    /// <summary>The account that passed in this run.</summary>
    private static string? _passedUser;

    public static void NoteFreshSignIn(string userId)
    {
        _pendingUser = userId;
        if (_passedUser == userId) _passedUser = null;
    }

    public static void MarkPassed()
    {
        _passedUser = Svc.Auth.UserId;
        _pendingUser = null;
    }

    public static void ForgetPending()
    {
        _pendingUser = null;
        _passedUser = null;
    }

    public static async Task<MfaDecision> EvaluateAsync(bool fresh = false)
    {
        var uid = Svc.Auth.UserId;
        if (uid is not null && _passedUser == uid && _pendingUser != uid) return MfaDecision.Through;

        var result = await Svc.People.CallAsync<MeResponse>("me");
        if (result is not ApiResult<MeResponse>.Ok { Value: { } me })
        {
            Log.Warn("second-step check failed: " + result.ErrorMessage);
            return new MfaDecision(MfaRequirement.CheckFailed);
        }

        var roles = me.Roles ?? [];
        var staff = me.Profile?.MfaRequired == true
            || roles.Any(r => StaffTypeRoles.Contains(r, StringComparer.OrdinalIgnoreCase));
        var method = staff ? TwoStepMethods.Totp : TwoStepMethods.Normalise(me.Profile?.Parent2faMethod);
        var email = me.Profile?.Email;
        var phone = me.Profile?.PhoneNumber;
        var owed = fresh || (uid is not null && _pendingUser == uid);

        return method switch
        {
            TwoStepMethods.Totp when !me.TotpEnrolled => new(MfaRequirement.EnrolTotp, email, phone, null, staff),
            TwoStepMethods.Totp when owed || !SessionIsAal2() => new(MfaRequirement.TotpChallenge, email, phone, null, staff),
            TwoStepMethods.Email or TwoStepMethods.Sms when owed => new(MfaRequirement.OtpChallenge, email, phone, method, staff),
            _ => MfaDecision.Through with { Email = email, IsStaffType = staff },
        };
    }

    /// <summary>True when the access token says a second factor was verified (<c>aal: aal2</c>).</summary>
    private static bool SessionIsAal2()
    {
        var token = Svc.Api.Session?.AccessToken;
        var parts = token?.Split('.');
        if (parts is not { Length: 3 }) return false;
        try
        {
            var b64 = parts[1].Replace('-', '+').Replace('_', '/');
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b64)));
            return doc.RootElement.TryGetProperty("aal", out var aal) && aal.GetString() == "aal2";
        }
        catch (Exception) { return false; }
    }
}

/// <summary>A started TOTP enrolment: the factor and what the authenticator app needs.</summary>
public sealed record TotpEnrolment(string FactorId, string Secret, string Uri);

/// <summary>GoTrue's reply to <c>POST /factors</c>.</summary>
public sealed class GoTrueEnrolResponse
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("totp")] public GoTrueTotp? Totp { get; set; }
}

public sealed class GoTrueTotp
{
    [JsonPropertyName("secret")] public string? Secret { get; set; }
    [JsonPropertyName("uri")] public string? Uri { get; set; }
}

/// <summary>GoTrue's reply to <c>POST /factors/{id}/challenge</c>.</summary>
public sealed class GoTrueChallenge
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
}

/// <summary>The people broker's <c>otp.send</c> reply.</summary>
public sealed class OtpSentResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
}

/// <summary><c>mfa.reset-request</c>: a code went out, or only an admin can reset this account.</summary>
public sealed class MfaResetRequested
{
    public bool Ok { get; set; }
    public bool AdminOnly { get; set; }
}

public sealed class MfaResetConfirmed
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
}

/// <summary>The challenge card's panes: the code, then the parent's reset.</summary>
public enum ChallengePane { Code, ResetSent, ResetDone }
