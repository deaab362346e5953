using ZalvoVo.Desktop.Core.Settings;
using ZalvoVo.Desktop.Core.Ui;

namespace ZalvoVo.Desktop.Features.Settings;

/// <summary>
/// Applies the language and theme <i>settings</i> — setting one switches the UI language or the
/// theme at once. The animations and text-size switches are handled globally by
/// <see cref="Accessibility"/>.
/// </summary>
public static class AppearanceApplier
{
    /// <summary>Whether interface animations are on — the inverse of the reduced-motion flag.</summary>
    public static bool AnimationsEnabled => !Accessibility.ReducedMotion;

    /// <summary>The combined text scale, from the size setting and the accessibility preference.</summary>
    public static double TextScale => Accessibility.TextScale;

    /// <summary>The lower bound of the text-size scale, so screens can place their three samples.</summary>
    public static double MinScale => Accessibility.MinScale;

    /// <summary>The upper bound of the text-size scale.</summary>
    public static double MaxScale => Accessibility.MaxScale;

    /// <summary>Applies language, theme and accessibility now.</summary>
    public static void Apply(AppSettings settings) => Accessibility.Apply(settings);
}
