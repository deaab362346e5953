using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace ZalvoVo.Desktop.Core.Config;

/// <summary>
/// The brand's window icon, wordmark and "part of" lockup. The images shipped here are blank
/// placeholders of the right size; the artwork is not part of this source.
/// </summary>
public static class BrandAssets
{
    public static string AppName => Localization.Loc.T("core.app_name");

    public static WindowIcon Icon { get; } = new(Open("Icons/app-64.png"));

    public static IImage Logo { get; } = new Bitmap(Open("Brand/logo.png"));

    public static IImage PartOf { get; } = new Bitmap(Open("Brand/part-of.png"));

    /// <summary>The thin rule between the wordmark and the lockup.</summary>
    public static IBrush RuleBrush { get; } = new SolidColorBrush(Color.Parse("#D5DDE2"));

    private static Stream Open(string file) => AssetLoader.Open(new Uri("avares://ZalvoVo/Assets/" + file));
}
