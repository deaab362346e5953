/*
 * Holds the theme and density choices for a personalisation setup step and seeds them from stored
 * settings. A theme change is written, applied and saved at once, but density is written only when
 * the step is left. Paired boolean properties expose each choice as separate toggles.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalvoVo.Desktop.Setup.Steps.Personalise;

[SetupStep("personalise.appearance", Phase = SetupPhase.Personalise, Order = 2)]
public sealed partial class AppearanceStepViewModel : PersonaliseStepBase
{
  public const string Dark = "Dark";
  public const string Light = "Light";
  public const string System = "System";

  public override string TitleKey => "setup-personalise.appearance.rail";

  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(IsDark), nameof(IsLight), nameof(IsSystem))]
  private string _theme = Dark;

  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(IsStandard), nameof(IsCompact))]
  private bool _compactDensity;

  private readonly bool _ready;

  public AppearanceStepViewModel()
  {
    var stored = Core.Svc.Settings.Theme;
    // Any stored value other than Light or System, including null, falls back to Dark.
    Theme = stored is Light or System ? Core.Svc.Settings.Theme : Dark;
    CompactDensity = Core.Svc.Settings.CompactDensity;

    // Set last so that the seeding above does not trigger OnThemeChanged's write and save.
    _ready = true;
  }

  public bool IsDark
  {
    get => Theme == Dark;
    // Setting false does nothing, so clearing one toggle never changes the theme; only the toggle
    // set to true picks it.
    set { if (value) Theme = Dark; }
  }

  public bool IsLight
  {
    get => Theme == Light;
    set { if (value) Theme = Light; }
  }

  public bool IsSystem
  {
    get => Theme == System;
    set { if (value) Theme = System; }
  }

  public bool IsStandard
  {
    get => !CompactDensity;
    set { if (value) CompactDensity = false; }
  }

  public bool IsCompact
  {
    get => CompactDensity;
    set { if (value) CompactDensity = true; }
  }

  public override Task<bool> OnLeavingAsync()
  {
    if (DesignMode) return Task.FromResult(true);
    // Theme was saved when it changed, so only density needs writing here.
    Core.Svc.Settings.CompactDensity = CompactDensity;
    SaveSettings();
    return Task.FromResult(true);
  }

  public override void ApplyDesignData()
  {
    Theme = Avalonia.Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Light ? Light : Dark;
    CompactDensity = false;
  }

  partial void OnThemeChanged(string value)
  {
    // Skips while unready, in design mode, or when the value already matches the stored one,
    // avoiding redundant applies and saves.
    if (!_ready || DesignMode || Core.Svc.Settings.Theme == value) return;
    Core.Svc.Settings.Theme = value;
    Core.Svc.ApplyTheme();
    SaveSettings();
  }
}
