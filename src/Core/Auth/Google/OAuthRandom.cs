using System.Security.Cryptography;
using System.Text;

namespace ZalvoVo.Desktop.Core.Auth.Google;

/// <summary>
/// Secret-grade random string generation for OAuth / PKCE.
///
/// All random material here (<c>state</c>, PKCE verifier, correlation id)
/// comes from <see cref="RandomNumberGenerator"/>, never <c>System.Random</c>;
/// <c>state</c> and PKCE are CSRF/interception defences (RFC 6749 section 10.12, RFC 7636).
/// </summary>
public static class OAuthRandom
{
    /// <summary>
    /// Generate a URL-safe base64 token of <paramref name="bytes"/> of raw
    /// entropy (32 default gives ≥256 bits once Base64URL-encoded).
    /// </summary>
    public static string Token(int bytes = 32)
        => Base64Url(RandomNumberGenerator.GetBytes(bytes));

    /// <summary>URL-safe base64 without padding, as required by PKCE for the
    /// verifier and challenge.</summary>
    public static string Base64Url(ReadOnlySpan<byte> data)
        => Convert.ToBase64String(data)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    /// <summary>Inverse of <see cref="Base64Url"/> (no argument validation;
    /// callers must supply a valid Base64URL string).</summary>
    public static byte[] FromBase64Url(string s)
    {
        var padded = s.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four: 43 chars get one '=', 44 get none. A length of 1 mod 4 is
        // not valid Base64, and Convert.FromBase64String throws FormatException.
        padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');
        return Convert.FromBase64String(padded);
    }

    /// <summary>
    /// Constant-time string equality.  Safe to use for comparing
    /// secret-ish values (e.g. <c>state</c>) when cost of a timing
    /// side-channel isn't acceptable.
    /// </summary>
    public static bool FixedTimeEquals(string? a, string? b)
    {
        // A null on either side, or on both, counts as unequal.
        if (a is null || b is null) return false;
        var ab = Encoding.UTF8.GetBytes(a);
        var bb = Encoding.UTF8.GetBytes(b);
        // Unequal byte lengths return false at once. Only equal-length inputs reach the
        // constant-time comparison.
        return ab.Length == bb.Length
            && CryptographicOperations.FixedTimeEquals(ab, bb);
    }
}
