namespace ZalvoVo.Desktop.Setup.Engine;

/// <summary>
/// Optional page chrome that a step's ViewModel may also implement. Every member has a default
/// body, so a step overrides only what it changes.
/// </summary>
public interface ISetupStepPresentation
{
    /// <summary>Loc key for the one-line caption under the page title. Null when
    ///     the page has nothing to add.</summary>
    string? SubtitleKey => null;

    /// <summary>Material icon-kind name for the icon badge, e.g.
    ///     "CheckCircleOutline". Null = no badge.</summary>
    string? IconKind => null;

    /// <summary>Loc key for the continue button. Null = no custom label.</summary>
    string? ContinueLabelKey => null;

    /// <summary>True when the page draws its own header instead of the host's.</summary>
    bool ShowsOwnHeader => false;

    /// <summary>True for full-bleed pages whose own artwork spans the whole card.</summary>
    bool IsBorderless => false;

    /// <summary>True while the step is doing background work.</summary>
    bool IsBusy => false;
}
