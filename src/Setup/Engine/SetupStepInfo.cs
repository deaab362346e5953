namespace ZalvoVo.Desktop.Setup.Engine;

/// <summary>Immutable snapshot of one step's id, phase, title key and progress.</summary>
public sealed record SetupStepInfo(
    string Id, SetupPhase Phase, string TitleKey, bool Visited, bool Completed, bool Skipped);
