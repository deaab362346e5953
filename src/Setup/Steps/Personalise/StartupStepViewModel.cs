using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Setup.Steps.Personalise;

/// <summary>The final step: start with Windows, start minimised to the tray, automatic update
/// checks and the update channel. Stable is the default.</summary>
[SetupStep("personalise.startup", Phase = SetupPhase.Personalise, Order = 5)]
public sealed partial class StartupStepViewModel : PersonaliseStepBase
{
    public const string Stable = "stable";
    public const string Beta = "beta";

    [ObservableProperty] private bool _launchAtLogin;
    [ObservableProperty] private bool _startMinimised;
    [ObservableProperty] private bool _autoCheck;
    [ObservableProperty] private string? _errorMessage;

    public override string TitleKey => "setup-personalise.startup.rail";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStable), nameof(IsBeta))]
    private string _channel = Stable;

    public StartupStepViewModel()
    {
        var settings = Core.Svc.Settings;
        LaunchAtLogin = settings.LaunchAtLogin;
        StartMinimised = settings.MinimiseToTray;
        AutoCheck = settings.AutoCheckUpdates;
        // Any stored value other than "beta" in any case, null included, falls back to Stable.
        Channel = string.Equals(settings.UpdateChannel, Beta, StringComparison.OrdinalIgnoreCase) ? Beta : Stable;
        ErrorMessage = null;
    }

    // Two-way glue over the one Channel string, so the radios behave as a real group.
    public bool IsStable
    {
        get => Channel == Stable;
        // A false write is ignored, so unchecking one radio never leaves the channel empty.
        set { if (value) Channel = Stable; }
    }

    public bool IsBeta
    {
        get => Channel == Beta;
        set { if (value) Channel = Beta; }
    }

    /// <summary>The localised text naming the app's current version.</summary>
    public string VersionText => Loc.T("setup-personalise.startup.version", AppVersion);

    private static string AppVersion
    {
        get
        {
            var assembly = typeof(StartupStepViewModel).Assembly;
            var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                       ?? assembly.GetName().Version?.ToString(3) ?? "1.0.0";
            // Drops build metadata after '+', so "1.4.2+abc123" shows as "1.4.2".
            return info.Split('+')[0];
        }
    }

    // A new choice clears any error from a previous attempt.
    partial void OnLaunchAtLoginChanged(bool value) => ErrorMessage = null;

    public override Task<bool> OnLeavingAsync()
    {
        if (DesignMode) return Task.FromResult(true);
        var settings = Core.Svc.Settings;

        // Only re-apply autostart when the choice actually changed.
        // "Start minimised" only means anything once it's launching at login, so the combination
        // that actually gets written is this one, not the raw StartMinimised flag.
        var effectiveMinimise = LaunchAtLogin && StartMinimised;
        // When autostart stays off, a changed minimise flag needs no registrar call.
        if (LaunchAtLogin != settings.LaunchAtLogin || (LaunchAtLogin && effectiveMinimise != settings.MinimiseToTray))
        {
            var enabling = LaunchAtLogin;
            var outcome = AutostartRegistrar.Apply(enabled: enabling, minimised: effectiveMinimise);
            if (!outcome.Ok)
            {
                // Revert the toggle before setting the message: this change fires
                // OnLaunchAtLoginChanged, which clears ErrorMessage.
                LaunchAtLogin = false;
                // Only enabling uses the registrar's own error key; a failed removal always shows
                // the generic removal text.
                ErrorMessage = Loc.T(enabling ? outcome.ErrorKey : "setup-personalise.startup.error.remove");
                settings.LaunchAtLogin = false;
                settings.MinimiseToTray = false;
                SaveSettings();
                // False keeps the user on this step with the error shown, after saving autostart
                // as off.
                return Task.FromResult(false);
            }
        }

        settings.LaunchAtLogin = LaunchAtLogin;
        // Minimise is stored as false whenever autostart is off.
        settings.MinimiseToTray = LaunchAtLogin && StartMinimised;
        settings.UpdateChannel = Channel;
        settings.AutoCheckUpdates = AutoCheck;
        SaveSettings();
        return Task.FromResult(true);
    }

    public override void ApplyDesignData()
    {
        LaunchAtLogin = true;
        StartMinimised = false;
        Channel = Stable;
        AutoCheck = true;
        ErrorMessage = null;
    }

}
