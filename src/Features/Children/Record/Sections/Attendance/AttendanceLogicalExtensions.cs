using System.Collections.Generic;
using Avalonia.LogicalTree;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Attendance;

/// <summary>
/// LogicalChildren helpers so we can walk a built control tree.
/// </summary>
internal static class AttendanceLogicalExtensions
{
    /// <summary>
    /// Depth-first, parents before their children; the root itself is never included.
    /// </summary>
    public static IEnumerable<T> GetLogicalDescendantsOfType<T>(this ILogical root) where T : class
    {
        foreach (var child in root.LogicalChildren)
        {
            if (child is T typed)
                yield return typed;
            // Matches are searched too, so a T nested inside another T is returned.
            foreach (var nested in GetLogicalDescendantsOfType<T>(child))
                yield return nested;
        }
    }
}
