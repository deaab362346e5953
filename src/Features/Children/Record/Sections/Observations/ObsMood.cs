using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;

/// <summary>The 5-point mood scale and its colour. The 1–5 <c>mood_score</c> drives the
/// colour (3 = neutral), with <c>mood_label</c> preferred as the pill's word.</summary>
public static class Moods
{
    /// <summary>The localized word for a 1–5 score.</summary>
    public static string LabelFor(int score) => Loc.T($"child-sec-observations.mood.{Math.Clamp(score, 1, 5)}");

    /// <summary>The mood tone: 1 red, 2 amber, 3 neutral, 4 teal, 5 green.</summary>
    public static ObsTone ToneFor(int? score) => score switch
    {
        1 => ObsTone.Err,
        2 => ObsTone.Warn,
        3 => ObsTone.Neutral,
        4 => ObsTone.Teal,
        5 => ObsTone.Ok,
        _ => ObsTone.Neutral,
    };

    /// <summary>The pill text: the recorder's <b>own</b> mood label, else the localized
    /// word, with the score either way. Null when there is no score at all, so the pill hides.</summary>
    public static string? Pill(ObservationRow o)
    {
        // A missing or out-of-range score hides the pill even when a mood_label is present.
        if (o.Score is not { } score) return null;
        // The label is trimmed. For example, "Happy" with score 4 formats the pill from "Happy"
        // and 4.
        var word = string.IsNullOrWhiteSpace(o.MoodLabel) ? LabelFor(score) : o.MoodLabel.Trim();
        return Loc.T("child-sec-observations.mood.pill", word, score);
    }
}

/// <summary>The `zone` values. Anything outside the four is shown verbatim.</summary>
public static class Zones
{
    /// <summary>
    /// Matching ignores case and surrounding spaces. The four known zones are localized, blank
    /// gives null, and any other value is trimmed but keeps its casing.
    /// </summary>
    public static string? Label(string? zone) => zone?.Trim().ToLowerInvariant() switch
    {
        "green" or "blue" or "yellow" or "red"
            => Loc.T("child-sec-observations.zone." + zone!.Trim().ToLowerInvariant()),
        "" or null => null,
        _ => zone.Trim(),
    };

    /// <summary>
    /// Unknown values and null fall back to Neutral, so a verbatim label shows in the neutral
    /// colour.
    /// </summary>
    public static ObsTone Tone(string? zone) => zone?.Trim().ToLowerInvariant() switch
    {
        "green" => ObsTone.Ok,
        "blue" => ObsTone.Teal,
        "yellow" => ObsTone.Warn,
        "red" => ObsTone.Err,
        _ => ObsTone.Neutral,
    };
}
