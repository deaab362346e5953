using System.Text.RegularExpressions;

namespace ZalvoVo.Desktop.Features.Admin.SignInDomains;

/// <summary>
/// Domain normalisation and validation for the staff sign-in domain list, so the
/// add-field can show the exact value that will be saved.
/// </summary>
internal static partial class DomainRules
{
    /// <summary>
    /// Strip a pasted email/URL down to a bare domain:
    /// <code>"Someone@Council.EXAMPLE" → "council.example"; "https://www.council.example/x" →
    /// "council.example"; "www.council.example/" → "council.example"; "council.example." →
    /// "council.example"</code>
    /// </summary>
    public static string Normalise(string? input)
    {
        string d = (input ?? "").Trim().ToLowerInvariant();
        int at = d.LastIndexOf('@');
        if (at >= 0)
        {
            d = d[(at + 1)..];
        }
        if (d.StartsWith("https://"))
        {
            d = d[8..];
        }
        else if (d.StartsWith("http://"))
        {
            d = d[7..];
        }
        if (d.StartsWith("www."))
        {
            d = d[4..];
        }
        // Everything from the first slash on, such as a path or query, is cut.
        int slash = d.IndexOf('/');
        if (slash >= 0)
        {
            d = d[..slash];
        }
        return d.Trim().TrimEnd('.');
    }

    /// <summary>A plausible public domain: dots, no spaces, 2+ char TLD.</summary>
    public static bool LooksValid(string domain) => DomainPattern().IsMatch(domain);

    /// <summary>Whether the domain belongs to a consumer email provider.</summary>
    public static bool IsPublicProvider(string domain) => PublicProviders.Contains(domain);

    /// <summary>The part after the LAST '@' of an email; null without one.</summary>
    public static string? DomainOf(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return null;
        }
        int at = email!.LastIndexOf('@');
        return at >= 0 && at != email.Length - 1 ? email[(at + 1)..].Trim().ToLowerInvariant() : null;
    }

    /// <summary>
    /// Total length is 4–253 and each label 1–63 characters with no edge hyphen. The TLD is letters
    /// only. Lower case only, so pass the output of Normalise.
    /// </summary>
    [GeneratedRegex(@"^(?=.{4,253}$)([a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z]{2,63}$")]
    private static partial Regex DomainPattern();

    /// <summary>Consumer email providers.</summary>
    private static readonly System.Collections.Generic.HashSet<string> PublicProviders =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            "gmail.com", "googlemail.com", "outlook.com", "hotmail.com", "hotmail.co.uk",
            "live.com", "live.co.uk", "msn.com", "yahoo.com", "yahoo.co.uk", "icloud.com",
            "me.com", "mac.com", "aol.com", "proton.me", "protonmail.com", "btinternet.com",
            "sky.com", "gmx.com", "mail.com",
        };
}
