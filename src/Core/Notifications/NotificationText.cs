using System.Text.RegularExpressions;

namespace ZalvoVo.Desktop.Core.Notifications;

/// <summary>Shapes notification text: clipped to a length, children's names taken out.</summary>
public static class NotificationText
{
    /// <summary>Cuts at <paramref name="max"/> characters, ending with an ellipsis when cut.</summary>
    public static string Clip(string text, int max)
    {
        text = text.Trim();
        return text.Length <= max ? text : text[..(max - 1)].TrimEnd() + "…";
    }

    /// <summary>Replaces each given name (whole words, any case) with <paramref name="placeholder"/>.</summary>
    public static string Redact(string? text, IEnumerable<string?>? names, string placeholder)
    {
        if (string.IsNullOrEmpty(text) || names is null) return text ?? "";
        // Longer names first, so "Mia Rose" goes before "Mia" would split it.
        foreach (var name in names.Where(n => !string.IsNullOrWhiteSpace(n)).OrderByDescending(n => n!.Length))
            text = Regex.Replace(text, @"\b" + Regex.Escape(name!.Trim()) + @"\b", placeholder, RegexOptions.IgnoreCase);
        return text;
    }
}
