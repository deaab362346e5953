/*
 * Turns the launch-at-login switch into a platform registration through LaunchAtLogin, and reduces
 * the result to a success flag plus an optional localisation key for the error shown.
 */
using ZalvoVo.Desktop.Core.Platform;
using ZalvoVo.Desktop.Core.Platform.Desktop;

namespace ZalvoVo.Desktop.Setup.Steps.Personalise;

/// <summary>
/// Wires the launch at login switch to the platform's OS mechanism.
/// </summary>
internal static class AutostartRegistrar
{
  public const string MinimisedArg = "--minimised";

  public static Outcome Apply(bool enabled, bool minimised)
  {
    // Any result other than Ok or Unsupported is reported as Blocked.
    return LaunchAtLogin.Apply(enabled, minimised) switch
    {
      LaunchAtLogin.Outcome.Ok            => Outcome.Success,
      LaunchAtLogin.Outcome.Unsupported   => Outcome.Unsupported,
      _                                   => Outcome.Blocked
    };
  }

  /// <summary>
  /// Of the preset values, only Success carries a null ErrorKey.
  /// </summary>
  public readonly record struct Outcome(bool Ok, string? ErrorKey)
  {
    public static Outcome Success => new(true, null);
    public static Outcome Blocked => new(false, "setup-personalise.startup.error.blocked");
    public static Outcome Unsupported => new(false, "setup-personalise.startup.error.unsupported");
  }
}
