using System.Reflection;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Setup.Engine;

namespace ZalvoVo.Desktop.Setup.Steps.Device;

/// <summary>
/// Falls back to the assembly version cut to three parts, then to "1.0.0", so Version is never
/// null.
/// </summary>
[SetupStep("welcome", Phase = SetupPhase.Device, Order = 0)]
public sealed class WelcomeStepViewModel : DeviceStepBase
{
    public override string TitleKey => "setup-device.welcome.rail";
    public override bool IsSkippable => false;
    public override string IconKind => "HandWave";
    public override string ContinueLabelKey => "setup-device.welcome.cta";

    /// <summary>
    /// The version stamped into the built assembly by MSBuild. The displayed
    /// version and the shipped version therefore can never drift apart.
    /// </summary>
    public string Version { get; }

    public string? Build { get; }

    public string VersionText => Build == null
        ? Loc.T("setup-device.welcome.version", Version)
        : Loc.T("setup-device.welcome.version_build", Version, Build);

    public WelcomeStepViewModel()
    {
        var assembly = typeof(WelcomeStepViewModel).Assembly;
        var informational = assembly
                                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                                ?.InformationalVersion
                            ?? assembly.GetName().Version?.ToString(3)
                            ?? "1.0.0";
        // InformationalVersion may carry a "+build" suffix; show the human
        // version, and a short build id alongside when present.
        var plus = informational.IndexOf('+');
        Version = plus < 0 ? informational : informational[..plus];
        // A trailing "+" with nothing after it leaves Build null. For "2.4.1+abcdef12345", Version
        // is "2.4.1" and Build is "abcdef1".
        if (plus >= 0 && plus + 1 < informational.Length)
        {
            var b = informational[(plus + 1)..];
            Build = b.Length > 7 ? b[..7] : b; // a build ID, not a machine fingerprint
        }
    }

    public override Task<bool> OnLeavingAsync() => Task.FromResult(true);

    /// <summary>
    /// The version text is localized, so a language change has to re-raise it.
    /// </summary>
    protected override void OnLanguageChanged() => OnPropertyChanged(nameof(VersionText));
}
