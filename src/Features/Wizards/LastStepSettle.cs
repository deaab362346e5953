using System.Diagnostics;

namespace ZalvoVo.Desktop.Features.Wizards;

/// <summary>
/// Keeps the press that brought a wizard to its last step from also sending it: for a short
/// while after a step change, <see cref="JustArrived"/> is true.
/// </summary>
public sealed class LastStepSettle
{
    /// <summary>How long after a step change a press still counts as the arriving one.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMilliseconds(350);

    private readonly Stopwatch _sinceChange = new();

    /// <summary>Called on every step change.</summary>
    public void StepChanged() => _sinceChange.Restart();

    public bool JustArrived => _sinceChange.IsRunning && _sinceChange.Elapsed < Window;
}
