using System.Security.Cryptography;
using System.Text;

namespace ZalvoVo.Desktop.Core.Auth.Google;

/// <summary>
/// PKCE verifier + challenge pair per RFC 7636 §4.  The verifier is
/// high-entropy random ASCII (the spec requires 43–128 chars from the
/// unreserved set); the challenge is the Base64URL-unpadded SHA-256 of
/// the verifier's bytes, with method fixed to <c>S256</c>.
/// </summary>
public sealed class PkcePair
{
    /// <summary>The only transform we ever send, <c>S256</c> — <c>plain</c> has no
    /// security value once the challenge can travel inside a logged redirect.</summary>
    public const string Method = "S256";

    /// <summary>The verifier.  MUST NOT leave this process until token
    /// exchange.</summary>
    public string Verifier { get; }

    /// <summary>Base64URL-unpadded SHA-256 of <see cref="Verifier"/>, included in
    /// the authorization request; safe to send on the initial URL, the provider
    /// stores it before the user signs in.</summary>
    public string Challenge { get; }

    private PkcePair(string verifier, string challenge)
    {
        Verifier = verifier;
        Challenge = challenge;
    }

    /// <summary>
    /// Build a fresh pair.  Verifier is 32 bytes → 43 Base64URL chars, the
    /// spec's minimum, which we always sit at; plenty of entropy
    /// (2^256) for a one-shot sign-in and small enough to sit inside
    /// a URL comfortably.
    /// </summary>
    public static PkcePair Create()
    {
        // 32 bytes encode to 44 Base64 characters with one '=' pad. Trimming the pad leaves 43,
        // the RFC 7636 minimum.
        var bytes = RandomNumberGenerator.GetBytes(32);
        var verifier = OAuthRandom.Base64Url(bytes);
        return FromVerifier(verifier);
    }

    /// <summary>Build a pair from a caller-supplied verifier.  Exposed so the
    /// callback flow can be end-to-end unit-tested with a known input.</summary>
    public static PkcePair FromVerifier(string verifier)
        => new(verifier, ChallengeFor(verifier));

    /// <summary>Base64URL-unpadded SHA-256 of <paramref name="verifier"/>'s ASCII bytes.</summary>
    public static string ChallengeFor(string verifier)
    {
        // ASCII encoding matches the verifier only when it passes IsValidVerifier. FromVerifier
        // takes its input as given.
        var hash = SHA256.HashData(Encoding.ASCII.GetBytes(verifier));
        return OAuthRandom.Base64Url(hash);
    }

    /// <summary>True when <paramref name="v"/> is a valid verifier per RFC 7636
    /// §4.1 (43–128 chars from the unreserved set). Length is CHARACTERS, not a
    /// byte count; verifiers are ASCII-only by construction.</summary>
    public static bool IsValidVerifier(string v)
    {
        var len = v.Length;
        // Length is in UTF-16 chars. Any non-ASCII char fails the next check anyway.
        if (len is < 43 or > 128) return false;
        // IsAsciiLetterOrDigit rejects the non-ASCII letters and digits that char.IsLetterOrDigit
        // would accept.
        return v.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or '~');
    }

    /// <summary>Never prints the verifier or the challenge.</summary>
    public override string ToString() => "PkcePair([redacted])";
}
