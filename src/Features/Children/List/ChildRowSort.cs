using System;
using System.Collections;
using System.Globalization;

namespace ZalvoVo.Desktop.Features.Children.List;

/// <summary>
/// The comparers the columns use to sort.
/// </summary>
public sealed class ChildRowSort : IComparer
{
    private readonly Func<ChildRow, ChildRow, int> _primary;

    private ChildRowSort(Func<ChildRow, ChildRow, int> primary) => _primary = primary;

    /// <summary>
    /// The primary always returns 0, so name order comes entirely from the tie-break.
    /// </summary>
    public static readonly ChildRowSort Name = new((_, _) => 0);
    public static readonly ChildRowSort Location = new((a, b) => Text(a.HasLocation ? a.LocationName : null, b.HasLocation ? b.LocationName : null));
    public static readonly ChildRowSort Brand = new((a, b) => Text(a.HasBrand ? a.BrandName : null, b.HasBrand ? b.BrandName : null));
    public static readonly ChildRowSort Sessions = new((a, b) => a.SessionCount.CompareTo(b.SessionCount));
    public static readonly ChildRowSort Guardians = new((a, b) => a.GuardianCount.CompareTo(b.GuardianCount));
    /// <summary>
    /// Arguments are swapped so active rows come before inactive ones in ascending order.
    /// </summary>
    public static readonly ChildRowSort Status = new((a, b) => b.IsActive.CompareTo(a.IsActive));

    public int Compare(object? x, object? y)
    {
        // Anything that is not a ChildRow compares as equal.
        if (x is not ChildRow a || y is not ChildRow b) return 0;
        // Runs after the column's primary value — name is the tie-break for every other column, so
        // rows that agree on the primary still come out alphabetical rather than in arbitrary order.
        var c = _primary(a, b);
        if (c != 0) return c;
        c = Text(a.Name, b.Name);
        // Id as the last key makes the order total, so two children with the same name keep a
        // fixed order between sorts.
        return c != 0 ? c : string.CompareOrdinal(a.Id, b.Id);
    }

    private static int Text(string? a, string? b)
    {
        if (ReferenceEquals(a, b)) return 0;
        // Null (unset or unresolved) sorts after every name in ascending order.
        if (a is null) return 1;
        if (b is null) return -1;
        return CultureInfo.CurrentCulture.CompareInfo.Compare(a, b, CompareOptions.IgnoreCase);
    }
}
