using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.Children.Record;

/// <summary>
/// The load-state contract every clinical-record section implements:
/// <c>Busy = true</c> before the await, <c>try/finally</c>, never
/// <c>throw</c> toward the UI — failures land in <c>Error</c>.
/// </summary>
public interface IChildRecordSection
{
    /// <summary>
    /// Loc key for the panel's section-head title.
    /// </summary>
    string TitleKey { get; }

    /// <summary>
    /// Fetch and adapt the section's data for <paramref name="child"/>.
    /// Honours the load-state contract: <c>Busy = true</c> before the await,
    /// <c>try/finally</c>, never <c>throw</c> toward the UI — failures land
    /// in <c>Error</c>.
    /// </summary>
    Task LoadAsync(HubChild child);

    /// <summary>
    /// Whether the panel appears, evaluated against the loaded child.
    /// Defaults to true.
    /// </summary>
    bool ShouldShow(HubChild child) => true;
}
