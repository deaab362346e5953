using Material.Icons;

namespace ZalvoVo.Desktop.Features.Account;

/// <summary>The stored two-step verification method keys.</summary>
public static class TwoStepMethods
{
    /// <summary>
    /// Normalise's switch arms use these constants, so changing a key's text changes what it
    /// accepts.
    /// </summary>
    public const string None = "none";
    public const string Sms = "sms";
    public const string Email = "email";
    public const string Totp = "totp";

    /// <summary>Maps any raw value to one of the known keys; anything unknown is <see cref="None"/>.</summary>
    public static string Normalise(string? raw) => raw?.Trim().ToLowerInvariant() switch
    {
        Sms => Sms,
        Email => Email,
        Totp => Totp,
        _ => None,
    };
}

/// <summary>One icon + label + value row of the profile; a blank value shows the missing text instead.</summary>
public sealed class DetailRow
{
    private readonly string _missingText;

    public DetailRow(MaterialIconKind icon, string label, string? value, string missingText, string? secondary = null)
    {
        _missingText = missingText;
        Icon = icon;
        Label = label;
        // Whitespace-only counts as missing, so IsMissing is true and DisplayValue falls back to
        // the missing text.
        Value = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        Secondary = string.IsNullOrWhiteSpace(secondary) ? null : secondary.Trim();
    }

    public MaterialIconKind Icon { get; }
    public string Label { get; }
    public string? Value { get; }
    public string? Secondary { get; }
    public bool IsMissing => Value is null;
    public string DisplayValue => Value ?? _missingText;
    public bool HasSecondary => Secondary is not null;
    public bool IsLast { get; set; }
}

/// <summary>A role badge; admin/support are teal, HR is the warning colour.</summary>
public sealed class RoleChip
{
    public RoleChip(string label, string? role)
    {
        Label = label;
        // Exact, case-sensitive match: "Admin" gets neither colour, and a null role gets none.
        IsTeal = role is "admin" or "support";
        IsWarn = role == "hr";
    }

    public string Label { get; }
    public bool IsTeal { get; }
    public bool IsWarn { get; }
}
