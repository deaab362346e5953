using Material.Icons;

namespace ZalvoVo.Desktop.Features.Children.Record;

/// <summary>
/// A throwaway clinical-record row: a Material icon on a tinted disc, a
/// two-line title/detail stack and an optional trailing meta line.
///
/// <para>Why a record, not a bare model class: a value type with
/// structural equality means no-op refreshes hand back an equal value.</para>
///
/// <para><c>Tone</c> is the whole colour vocabulary: <c>"teal"</c>, <c>"ok"</c>,
/// <c>"warn"</c> or <c>"err"</c> (case-sensitive). Any other value sets none
/// of the tone flags.</para>
/// </summary>
public sealed record DemoRow(
    MaterialIconKind Icon,
    string Title,
    string Detail,
    string Meta,
    string Tone = "teal")
{
    /// <summary>True for the default tone. Drives the icon/disc colour pair.</summary>
    public bool IsTeal => Tone == "teal";

    /// <summary>True for the success tone.</summary>
    public bool IsOk => Tone == "ok";

    /// <summary>True for the warning tone.</summary>
    public bool IsWarn => Tone == "warn";

    /// <summary>True for the error tone.</summary>
    public bool IsErr => Tone == "err";

    /// <summary>True when the row carries a trailing meta line to show.</summary>
    public bool HasMeta => Meta.Length > 0;
}
