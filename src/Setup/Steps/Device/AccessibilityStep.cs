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
