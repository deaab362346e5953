using System;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Setup;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Setup.Steps.Device;

/// <summary>
/// Device phase, step 2: interface size, motion and contrast.
/// </summary>
/// <remarks>
/// This step belongs to the device setup and carries no session payload:
/// accessibility is per-device presentation. Each value is committed to the
/// settings as it changes, and saved again when the step is left.
/// </remarks>
[SetupStep("accessibility", Phase = SetupPhase.Device, Order = 2)]
public sealed partial class AccessibilityStepViewModel : DeviceStepBase
{
    /// <summary>
    /// Absolute floor of the size multiplier.
    /// </summary>
    public const double MinScale = 0.9;

    /// <summary>
    /// Ceiling of the size multiplier. The buttons stop here and Clamp pulls any stored value above
    /// it back down.
    /// </summary>
    public const double MaxScale = 1.5;

    /// <summary>
    /// One press of Smaller or Larger. Clamp snaps every value to a multiple of it, so 0.9 to 1.5
    /// gives seven sizes.
    /// </summary>
    public const double ScaleStep = 0.1;

    /// <summary>
    /// Changing this also re-evaluates whether Smaller and Larger can run, so each button disables
    /// at its limit.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TextScalePercent), nameof(IsDefaultScale))]
    [NotifyCanExecuteChangedFor(nameof(SmallerCommand), nameof(LargerCommand))]
    private double _textScale;

    [ObservableProperty]
    private bool _reducedMotion;

    [ObservableProperty]
    private bool _highContrast;

    /// <summary>
    /// True when <see cref="ReducedMotion"/> was switched on because Windows asked
    /// for it, rather than because the user did.
    /// </summary>
    /// <remarks>
    /// The checkbox stays usable; turning it off clears this flag, because the
    /// value is then the user's own choice.
    /// </remarks>
    [ObservableProperty]
    private bool _reducedMotionFromOs;

    /// <summary>
    /// Set before the probe's await, so entering the step again while the probe is still running
    /// does not start a second one.
    /// </summary>
    private bool _probedOs;

    public override string TitleKey => "setup-device.access.rail";

    public override string IconKind => "HumanHandsup";

    /// <summary>
    /// The current size as a figure someone can act on, not a factor to divide out.
    /// </summary>
    public string TextScalePercent =>
        Loc.T("setup-device.access.percent", (int)Math.Round(TextScale * 100));

    /// <summary>
    /// Uses a tolerance rather than == because the value is reached by adding and subtracting 0.1
    /// in floating point.
    /// </summary>
    public bool IsDefaultScale => Math.Abs(TextScale - 1.0) < 0.001;

    // ------------------------------------------------------------------
    // System screen reader
    // ------------------------------------------------------------------
    /// <summary>
    /// Whether the system screen reader settings can be opened -- used to hide the
    /// button where there is nothing for it to open.
    /// </summary>
    public bool CanOpenScreenReaderSettings { get; } = OsAccessibility.CanOpenScreenReaderSettings;

    /// <summary>
    /// Writes the backing fields, not the properties, so the change hooks do not fire and nothing
    /// is written back to settings. Without settings the defaults are 1.0, off and off.
    /// </summary>
    public AccessibilityStepViewModel()
    {
        var s = ZalvoVo.Desktop.Core.Svc.Settings;
        // A stored scale that is out of range, non-finite or off-step is repaired here, so the
        // first display already shows a size the buttons could reach.
        _textScale = Clamp(s?.TextScale ?? 1.0);
        _reducedMotion = s?.ReducedMotion ?? false;
        _highContrast = s?.HighContrast ?? false;
    }

    public override async System.Threading.Tasks.Task OnEnterAsync()
    {
        // Host-state probe. Shows the user THEIR setting rather than handing them
        // ours. Runs once per view model, never in design mode, never after setup
        // is complete and never over a value already switched on. It runs off the
        // UI thread with a two-second ceiling; a host that does not answer leaves
        // this Off.
        if (_probedOs
            || PageViewModel.DesignMode
            || ZalvoVo.Desktop.Core.Svc.Settings.SetupCompleted
            || ReducedMotion)
            return;
        // Marked before the await, so a timeout or any other outcome still counts as the one
        // probe.
        _probedOs = true;
        try
        {
            // WaitAsync raises TimeoutException after two seconds. It stops waiting but does not
            // cancel the background call, whose late result is ignored.
            var motionByOs = await System.Threading.Tasks.Task
                .Run(OsAccessibility.PrefersReducedMotion)
                .WaitAsync(TimeSpan.FromSeconds(2));
            // On only when Windows asked. Otherwise left to the user's own answer.
            if (motionByOs == true)
            {
                // Goes through the property, so OnReducedMotionChanged commits it to settings like
                // a user change.
                ReducedMotion = true;
                ReducedMotionFromOs = true;
            }
        }
        catch (TimeoutException)
        {
            // Host did not answer inside the ceiling: leave the Switch Off rather
            // than invent a preference the user never chose.
        }
    }

    /// <summary>
    /// Copies the current values into locals, writes all three, then saves to disk. Returning true
    /// means this step never blocks leaving.
    /// </summary>
    public override System.Threading.Tasks.Task<bool> OnLeavingAsync()
    {
        var scale = TextScale;
        var reducedMotion = ReducedMotion;
        var highContrast = HighContrast;
        UpdateSettings(s =>
        {
            s.TextScale = scale;
            s.ReducedMotion = reducedMotion;
            s.HighContrast = highContrast;
        });
        SaveSettings();
        return System.Threading.Tasks.Task.FromResult(true);
    }

    // ------------------------------------------------------------------
    // Text size
    // ------------------------------------------------------------------
    private bool CanSmaller() => TextScale > MinScale + 0.001;
    /// <summary>
    /// Both guards keep a 0.001 margin so floating-point drift near 0.9 or 1.5 still disables the
    /// button.
    /// </summary>
    private bool CanLarger() => TextScale < MaxScale - 0.001;

    /// <summary>
    /// The result can be slightly off the step, for example 1.2 + 0.1 = 1.3000000000000003.
    /// OnTextScaleChanged snaps it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSmaller))]
    private void Smaller() => TextScale -= ScaleStep;

    [RelayCommand(CanExecute = nameof(CanLarger))]
    private void Larger() => TextScale += ScaleStep;

    /// <summary>
    /// Goes through the property, so the reset is committed to settings at once.
    /// </summary>
    [RelayCommand]
    private void ResetScale() => TextScale = 1.0;

    /// <summary>
    /// The view hides this button where CanOpenScreenReaderSettings is false.
    /// </summary>
    [RelayCommand]
    private void OpenScreenReaderSettings() => OsAccessibility.OpenScreenReaderSettings();

    /// <summary>
    /// The percent text comes from Loc.T, so it must be raised again when the language changes.
    /// </summary>
    protected override void OnLanguageChanged()
        => OnPropertyChanged(nameof(TextScalePercent));

    /// <summary>
    /// Snaps to the control's step and keeps it between the floor and the ceiling.
    /// Only reads constants, so it is safe during field initialization.
    /// </summary>
    private static double Clamp(double v)
    {
        // Non-finite values fall back to the default 1.0. NaN would otherwise pass through
        // Math.Min and Math.Max unchanged.
        if (double.IsNaN(v) || double.IsInfinity(v)) v = 1.0;
        v = Math.Min(MaxScale, Math.Max(MinScale, v));

        // Keep it on the control's own steps -- a value pasted into settings
        // should not produce a size it could not have chosen.
        var steps = Math.Round(v / ScaleStep, MidpointRounding.AwayFromZero);
        // Example: 1.26 gives 12.6, which rounds to 13 steps. 13 × 0.1 = 1.3000000000000003, and
        // rounding to two places gives 1.3.
        return Math.Round(steps * ScaleStep, 2);
    }

    // Each setter commits its own value (generated OnXChanged) rather than
    // reading back a partner property -- the partner's value can be stale at
    // the moment the notification fires.
    partial void OnTextScaleChanged(double value)
    {
        // An off-step value is never committed. Assigning the snapped value re-enters this hook,
        // and on that pass the snap matches and the value is saved.
        var snapped = Clamp(value);
        if (Math.Abs(snapped - value) > 0.0001)
        {
            TextScale = snapped; // re-enter with the snapped value
            return;
        }
        UpdateSettings(s => s.TextScale = snapped);
    }

    partial void OnReducedMotionChanged(bool value)
    {
        // Only the OS flag is cleared here. Turning the setting on by hand leaves the flag as it
        // was.
        UpdateSettings(s => s.ReducedMotion = value);
        // If the user turns motion back on, it stopped being the OS's doing.
        if (!value) ReducedMotionFromOs = false;
    }

    /// <summary>
    /// Committed as it changes, like the other two values.
    /// </summary>
    partial void OnHighContrastChanged(bool value)
        => UpdateSettings(s => s.HighContrast = value);
}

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
