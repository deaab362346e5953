/*
 * Builds the display form of a child's name from their chosen name mode and name parts, and makes
 * a short letter badge from any name string. Compose and ModeLabel both treat an unrecognised mode
 * as "full".
 */
using System.Collections.Concurrent;
using Avalonia.Media;
using Controls = Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Material.Icons;
using Material.Icons.Avalonia;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using static ZalvoVo.Desktop.Core.Svc;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Features.Auth;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.Children.Record;

/// <summary>How a child's name is presented, by their own choice (the <c>name_mode</c> enum).</summary>
internal static class ChildNames
{
    public static readonly string[] Modes = { "full", "initials", "double_barrel" };

    /// <summary>
    /// Example: double_barrel with first "Ana", dbl "Lee" and last "Ray" gives "Ana Lee-Ray". With
    /// dbl blank it gives "Ana Ray", because empty parts are dropped before joining.
    /// </summary>
    public static string Compose(
        string mode,
        string first,
        string middle,
        string last,
        string dbl,
        string firstInit,
        string middleInit,
        string lastInit
    )
    {
        return mode switch
        {
            "initials" => Join(" ", firstInit, middleInit, lastInit),
            "double_barrel" => Join(" ", first, Join("-", dbl, last)),
            _ => Join(" ", first, middle, last),
        };
    }

    /// <summary>
    /// Null parts count as empty, and each part is trimmed, so the separator never appears doubled
    /// or at either end.
    /// </summary>
    private static string Join(string sep, params string[] parts)
    {
        return string.Join(sep, parts.Select(p => (p ?? "").Trim()).Where(p => p.Length > 0));
    }

    public static string ModeLabel(string mode)
    {
        return Loc.T("child-record.name_mode." + (Modes.Contains(mode) ? mode : "full"));
    }
}

internal static class NameInitials
{
    /// <summary>
    /// Splits on spaces and hyphens: "Mary-Jane Smith" gives "MS", "anna" gives "A", and null or
    /// blank gives "?".
    /// </summary>
    public static string Of(string name)
    {
        string[] words = (name ?? "").Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries);
        return words.Length switch
        {
            0 => "?",
            1 => words[0][..1].ToUpperInvariant(),
            _ => (words[0][..1] + words[^1][..1]).ToUpperInvariant(),
        };
    }
}
