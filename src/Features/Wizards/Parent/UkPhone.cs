/*
 * Normalises free-typed phone input to E.164 and classifies it. Parse strips separators via Clean,
 * turns a leading 00 into +, and assumes the UK for numbers without a plus. It then applies UK
 * mobile, UK 1/2/3-prefixed or international length rules, and any failure yields Invalid with no
 * E164. Pretty, also used by Display, spaces out UK mobiles only.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZalvoVo.Desktop.Features.Wizards.Parent;

/// <summary>
/// Classifies a phone number normalised to E.164.
/// </summary>
public enum PhoneKind
{
    Empty,
    UkMobile,
    UkOther,
    International,
    Invalid,
}

public readonly record struct PhoneParse(PhoneKind Kind, string? E164)
{
    /// <summary>
    /// True exactly for UkMobile, UkOther and International, since only those results carry an E164
    /// value.
    /// </summary>
    public bool IsUsable => E164 is not null;
    public string Display => E164 is null ? "" : UkPhone.Pretty(E164);
}

public static partial class UkPhone
{
    [GeneratedRegex(@"[\s\-().]")]
    private static partial Regex Separators();

    public static string Clean(string? raw)
        => Separators().Replace((raw ?? "").Trim(), "");

    public static PhoneParse Parse(string? raw)
    {
        var c = Clean(raw);
        if (c.Length == 0) return new PhoneParse(PhoneKind.Empty, null);

        // For example, "0033123456789" becomes "+33123456789".
        if (c.StartsWith("00", StringComparison.Ordinal)) c = "+" + c[2..];
        var hasPlus = c.StartsWith('+');
        var digits = hasPlus ? c[1..] : c;
        if (digits.Length == 0 || !digits.All(char.IsAsciiDigit))
            return new PhoneParse(PhoneKind.Invalid, null);

        string e164;
        if (hasPlus) e164 = "+" + digits;
        else if (digits.StartsWith('0')) e164 = "+44" + digits[1..];
        else if (digits.StartsWith("44", StringComparison.Ordinal) && digits.Length == 12) e164 = "+" + digits;
        else e164 = "+44" + digits;

        // Drops a trunk zero typed after the code, so "+44 (0)20 7946 0000" becomes
        // "+442079460000".
        if (e164.StartsWith("+440", StringComparison.Ordinal)) e164 = "+44" + e164[4..];

        if (e164.StartsWith("+44", StringComparison.Ordinal))
        {
            var rest = e164[3..];
            if (rest.StartsWith('7'))
                return rest.Length == 10
                    ? new PhoneParse(PhoneKind.UkMobile, e164)
                    : new PhoneParse(PhoneKind.Invalid, null);

            // For example, "+442079460000" leaves rest "2079460000": length 10, starting with '2',
            // so UkOther.
            var uk = rest.Length is 9 or 10 && rest[0] is '1' or '2' or '3';
            return uk ? new PhoneParse(PhoneKind.UkOther, e164) : new PhoneParse(PhoneKind.Invalid, null);
        }

        // Counts digits after the plus; 8 to 15 are accepted.
        var n = e164.Length - 1;
        return n >= 8 && n <= 15 ? new PhoneParse(PhoneKind.International, e164) : new PhoneParse(PhoneKind.Invalid, null);
    }

    /// <summary>
    /// For example, "+447700900123" (13 characters) becomes "+44 7700 900123".
    /// </summary>
    public static string Pretty(string e164)
        => e164.StartsWith("+447", StringComparison.Ordinal) && e164.Length == 13
            ? "+44 " + e164.Substring(3, 4) + " " + e164[7..]
            : e164;
}
