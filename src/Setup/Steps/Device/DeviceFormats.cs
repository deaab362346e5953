using System;
using System.Globalization;
using System.Linq;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Setup.Steps.Device;

/// <summary>
/// Shared date and time presentation for the setup wizard.
/// </summary>
/// <remarks>
/// Everything keys off <c>Loc.Instance.Language</c> at the moment it is asked,
/// so binding a header to <c>Loc.Language</c> is what makes it re-render when
/// the language changes.
/// </remarks>
public static class DeviceFormats
{
    /// <summary>
    /// The calendar culture for date PRESENTATION.
    /// </summary>
    /// <remarks>
    /// Day and month names follow the wizard language when it has translations;
    /// otherwise, or for an unknown culture id, en-GB is used.
    /// </remarks>
    public static CultureInfo DisplayCulture
    {
        get
        {
            // Read on every access, so the culture always follows the current language.
            var lang = Loc.Instance.Language;
            if (Loc.Instance.HasTranslations(lang))
                try { return CultureInfo.GetCultureInfo(lang); }
                catch (CultureNotFoundException) { /* odd id: fall back below */ }
            return CultureInfo.GetCultureInfo("en-GB");
        }
    }

    /// <summary>
    /// The date formats the chooser offers.
    /// </summary>
    public static readonly string[] DatePatterns = ["dd/MM/yyyy", "d MMM yyyy", "yyyy-MM-dd", "MM/dd/yyyy"];

    public static string FormatDate(System.DateTime value, string pattern)
    {
        // Only the MMM pattern shows a month name, so only it uses the display culture. Numeric
        // patterns use the invariant culture, so "/" prints as a slash rather than the culture's
        // date separator.
        var culture = pattern.Contains("MMM", System.StringComparison.Ordinal)
            ? DisplayCulture
            : System.Globalization.CultureInfo.InvariantCulture;
        try
        {
            return value.ToString(pattern, culture);
        }
        catch (System.FormatException)
        {
            // A hand-edited pattern cannot be allowed to crash the screen reading
            // it. The safe display is a fixed, always-valid form.
            return value.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The 12-hour form adds translated am/pm text instead of a culture designator. For example,
    /// 13:05 becomes "1:05" plus pm, and 00:30 becomes "12:30" plus am.
    /// </summary>
    public static string FormatTime(System.DateTime value, bool use24Hour)
        => use24Hour
            ? value.ToString("HH:mm", CultureInfo.InvariantCulture)
            : value.ToString("h:mm", CultureInfo.InvariantCulture) + " " +
              (value.Hour < 12 ? Loc.T("setup-device.region.am") : Loc.T("setup-device.region.pm"));

    /// <summary>
    /// A long date with the month and day NAMES -- the companion to the numeric
    /// picker for a reader for whom "02/03/2026" is ambiguous.
    /// </summary>
    public static string FormatLongDate(System.DateTime value)
        => value.ToString("dddd d MMMM yyyy", DisplayCulture);

    /// <summary>
    /// Parses a day NAME (<c>"Monday"</c>) as an invariant enum name, falling
    /// back to Monday.
    /// </summary>
    public static System.DayOfWeek ParseDay(string name)
        => System.Enum.TryParse<System.DayOfWeek>(name, ignoreCase: true, out var day)
            ? day
            : System.DayOfWeek.Monday;

    // ---------------------------------------------------------------------
    // Cross-platform identity
    // ---------------------------------------------------------------------
    /// <summary>
    /// Finds the local copy of a zone by ANY of its spellings -- what we stored,
    /// its IANA name, or its Windows name.
    /// </summary>
    /// <remarks>
    /// <c>FindSystemTimeZoneById</c> looks in ONE of the two id worlds, and a
    /// profile authored elsewhere may use the other one. The id is tried as
    /// given, then converted from IANA to Windows, then from Windows to IANA.
    /// </remarks>
    public static TimeZoneInfo? TryFindZone(string? id)
    {
        // A null or blank id returns null before any lookup.
        if (string.IsNullOrWhiteSpace(id)) return null;
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (TimeZoneNotFoundException) { }
        catch (InvalidTimeZoneException) { }
        // Only reached when the id as given was not found.
        if (TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out var windows))
            try { return TimeZoneInfo.FindSystemTimeZoneById(windows); } catch { /* absent here */ }
        if (TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out var iana))
            try { return TimeZoneInfo.FindSystemTimeZoneById(iana); } catch { }
        return null;
    }

    // ---------------------------------------------------------------------
    // Canonical zone ids
    // ---------------------------------------------------------------------
    // Canonicalise through the mapping before comparing, so two spellings of
    // the same zone land on the SAME catalogue entry.
    public static string? Canonical(string? id)
    {
        // A round trip from IANA to Windows and back gives one IANA name per Windows zone, so
        // different spellings compare equal. A Windows id fails the first conversion and is
        // returned unchanged, as is any id that throws.
        try
        {
            if (TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out var windows)
                && TimeZoneInfo.TryConvertWindowsIdToIanaId(windows, out var iana))
                return iana;
        }
        catch { /* the operating system does not answer for this id */ }
        return id;
    }

    /// <summary>
    /// True when the zone is the device's own zone, named in EITHER spelling.
    /// </summary>
    /// <remarks>
    /// <c>TimeZoneInfo.Local.Id</c> returns the SYSTEM spelling, so both the
    /// local id and its canonical form are matched.
    /// </remarks>
    public static bool IsLocal(TimeZoneInfo zone)
    {
        // Local.Id may be in either spelling, so the target is matched against it and against its
        // canonical form.
        var local = TimeZoneInfo.Local;
        return zone.Id == local.Id || zone.Id == Canonical(local.Id);
    }

    /// <summary>
    /// Finds the catalogue row for a zone, preferring an exact id match, then
    /// the canonically-equivalent one, and only then a zone with the same
    /// display name and the same rules.
    /// </summary>
    public static T? FindZoneRow<T>(System.Collections.Generic.IEnumerable<T> rows,
                                    TimeZoneInfo target, System.Func<T, TimeZoneInfo> zoneOf)
        where T : class
    {
        // The rows may be scanned three times, so a lazy sequence is materialised once. An
        // existing list is used as is.
        var list = rows as System.Collections.Generic.IList<T> ?? rows.ToList();
        // Computed once, outside the per-row lambda.
        var canonical = Canonical(target.Id);
        var row = list.FirstOrDefault(r => zoneOf(r).Id == target.Id);
        if (row is null)
        {
            row = list.FirstOrDefault(r => zoneOf(r).Id == canonical);
            if (row is null)
                // Accept the same NAME only with the same RULES, never an
                // unrelated zone.
                row = list.FirstOrDefault(r => zoneOf(r).DisplayName == target.DisplayName
                                               && zoneOf(r).HasSameRules(target));
        }
        // Null when no row matches on id, canonical id, or name plus rules.
        return row;
    }

    /// <summary>
    /// The id to STORE: the IANA name where one is known, otherwise the zone's
    /// own id.
    /// </summary>
    public static string StorableId(TimeZoneInfo zone)
    {
        // Windows ids convert to IANA when a mapping exists. Otherwise the Windows id is stored.
        if (zone.HasIanaId) return zone.Id;
        return TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana) ? iana : zone.Id;
    }
}

/// <summary>
/// Small value converters used by the setup steps.
/// </summary>
public static class DeviceConverters
{
    /// <summary>Applies a font multiplier to the wizard's fixed pixel sizes.</summary>
    public static readonly Avalonia.Data.Converters.IValueConverter Scale =
        new ScaleConverter();

    /// <summary>
    /// Maps a right-to-left flag to the matching flow direction.
    /// </summary>
    public static readonly Avalonia.Data.Converters.IValueConverter FlowDirection =
        new Avalonia.Data.Converters.FuncValueConverter<bool, Avalonia.Media.FlowDirection>(
            rtl => rtl ? Avalonia.Media.FlowDirection.RightToLeft : Avalonia.Media.FlowDirection.LeftToRight);

    private sealed class ScaleConverter : Avalonia.Data.Converters.IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // A non-double value scales by 1.0. The parameter is the base pixel size, parsed
            // invariantly, with 14 used when it is missing or unreadable. Example: "16" at 1.2
            // gives 19.2.
            var scale = value is double s ? s : 1.0;
            var baseSize = double.TryParse(parameter as string, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var b) ? b : 14;
            return System.Math.Round(baseSize * scale, 1);
        }

        /// <summary>
        /// One-way converter; binding back is not supported.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
