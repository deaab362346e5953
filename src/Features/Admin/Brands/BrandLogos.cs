using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Platform;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.Admin.Brands;

/// <summary>
/// Loading for the brand logo. <see cref="RemoteImages"/> decodes through Avalonia's
/// <see cref="Bitmap"/>, which has no SVG codec, so an <c>.svg</c> URL is not fetched
/// and the card shows the fallback initial instead.
/// </summary>
internal static class BrandLogos
{
    public const int MaxBytes = 5 * 1024 * 1024;
    private const int MaxEdge = 512;

    /// <summary>
    /// The query string is dropped before the extension check, so "logo.svg?v=2" counts as SVG.
    /// Null is read as empty and gives false.
    /// </summary>
    public static bool IsSvg(string? url) =>
        (url ?? "").Split('?')[0].EndsWith(".svg", StringComparison.OrdinalIgnoreCase);

    /// <summary>The logo as a decoded bitmap, or <c>null</c> for an empty or SVG URL.</summary>
    public static Task<Bitmap?> LoadAsync(string? url)
        => !string.IsNullOrWhiteSpace(url) && !IsSvg(url)
            ? RemoteImages.LoadAsync(url)
            : Task.FromResult<Bitmap?>(null);

    /// <summary>Downscale + re-encode a picked logo as PNG, at most <see cref="MaxEdge"/>
    /// on its longest edge. An SVG passes through unchanged; <c>null</c> when the image
    /// can't be decoded.</summary>
    public static (byte[] Bytes, string Mime, Bitmap? Preview)? Prepare(string name, byte[] bytes)
    {
        // SVG is judged by the file name alone. The bytes are passed on unread, and there is no
        // preview because Bitmap has no SVG codec.
        if (name.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            return (bytes, "image/svg+xml", null);
        try
        {
            using var src = new MemoryStream(bytes);
            var bmp = new Bitmap(src);
            var w = bmp.PixelSize.Width; var h = bmp.PixelSize.Height;
            // Rejecting a zero edge here keeps Math.Max(w, h) from dividing by zero below.
            if (w <= 0 || h <= 0) return null;
            // Scale is capped at 1, so small images are never enlarged. For example, 2048×1024
            // gives 0.25 and becomes 512×256.
            var scale = Math.Min(1.0, (double)MaxEdge / Math.Max(w, h));
            // The Math.Max(1, …) floor keeps a very thin image at least one pixel wide. For
            // example, 4000×3 would otherwise round to 512×0. The source bitmap is not in a using
            // block because, when no scaling is needed, it is itself the returned preview.
            Bitmap scaled = scale < 1.0
                ? bmp.CreateScaledBitmap(new PixelSize(Math.Max(1, (int)(w * scale)), Math.Max(1, (int)(h * scale))), BitmapInterpolationMode.HighQuality)
                : bmp;
            using var outMs = new MemoryStream();
            // Save encodes PNG, which the returned mime states.
            scaled.Save(outMs);
            return (outMs.ToArray(), "image/png", scaled);
        }
        catch (Exception e)
        {
            Log.Warn("brand logo decode failed: " + e.Message);
            return null;
        }
    }
}

// ----------------------------------------------------------------------------------
// Wire models. JSON keys are the API camelCase — explicit names.
// ----------------------------------------------------------------------------------

/// <summary><c>GET /api/brands</c> — org brands.</summary>
public sealed class BrandsListWire
{
    [JsonPropertyName("brands")] public List<HubBrand> Brands { get; set; }
}

/// <summary>Shared reply for create/update — carries the saved brand.</summary>
public sealed class BrandSaveWire
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("brand")] public HubBrand? Brand { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
}

/// <summary><c>DELETE /api/brands/{id}</c> — an in-use brand comes back with
/// <see cref="InUse"/> and <see cref="Counts"/>; failures carry <see cref="Error"/>.</summary>
public sealed class BrandDeleteWire
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("inUse")] public bool InUse { get; set; }
    [JsonPropertyName("counts")] public BrandInUseCounts? Counts { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
}

/// <summary>How many places use the brand, split by what they are.</summary>
public sealed class BrandInUseCounts
{
    [JsonPropertyName("people")] public int People { get; set; }
    [JsonPropertyName("children")] public int Children { get; set; }
    [JsonPropertyName("locations")] public int Locations { get; set; }
    [JsonPropertyName("terminals")] public int Terminals { get; set; }
}

/// <summary>
/// What keeps a brand from being deleted, for the delete dialog. <see cref="Counts"/>
/// is <c>null</c> when the counts are not known.
/// </summary>
public sealed class BrandInUse
{
    public BrandInUse(string brandName, BrandInUseCounts? counts)
    {
        Title = Loc.T("admin-brands.inuse.title", brandName);
        Counts = counts;
    }

    public string Title { get; }
    public BrandInUseCounts? Counts { get; }

    /// <summary>True when real counts are known.</summary>
    public bool HasCounts => Counts is not null;

    /// <summary>True when no counts are known.</summary>
    public bool CountsUnknown => Counts is null;

    /// <summary>
    /// Missing counts read as "0"; the view uses HasCounts to tell these apart from real zeros.
    /// </summary>
    public string People => (Counts?.People ?? 0).ToString(CultureInfo.CurrentCulture);
    public string Children => (Counts?.Children ?? 0).ToString(CultureInfo.CurrentCulture);
    public string Locations => (Counts?.Locations ?? 0).ToString(CultureInfo.CurrentCulture);
}

/// <summary>A brand knows its own text colour — so a card/table/chip can lay a label
/// straight onto this fill. <see cref="BrandColour.Contrast"/> is picked once when the
/// row is built, not per paint.</summary>
public sealed partial class BrandRow : ObservableObject
{
    public BrandRow(HubBrand brand)
    {
        Brand = brand;
        // The brushes are built once from the colour at construction. A later change to
        // Brand.BackgroundColour does not reach them, though the other properties read Brand live.
        Swatch = BrandColour.Brush(brand.BackgroundColour);
        OnSwatch = BrandColour.Contrast(brand.BackgroundColour);
    }

    public HubBrand Brand { get; }

    /// <summary>The brand's id — plain property, never notifies.</summary>
    public string? Id => Brand.Id;

    /// <summary>
    /// A blank name shows a dash, so Initial then shows the dash as well.
    /// </summary>
    public string Name => string.IsNullOrWhiteSpace(Brand.Name) ? "—" : Brand.Name;
    public string? Slug => Brand.Slug;
    public bool HasSlug => !string.IsNullOrWhiteSpace(Brand.Slug);

    /// <summary>The fill as <c>#RRGGBB</c>, or the default when no fill parses.</summary>
    public string ColourText => BrandColour.Normalise(Brand.BackgroundColour) ?? BrandColour.Default;

    /// <summary>Whether the brand has a logo URL.</summary>
    public bool HasLogoUrl => !string.IsNullOrWhiteSpace(Brand.LogoUrl);

    /// <summary>"LOGO" or "NO LOGO" — the row's status label.</summary>
    public string LogoText => HasLogoUrl ? Loc.T("admin-brands.row.logo") : Loc.T("admin-brands.row.no_logo");

    public string Meta => HasSlug ? $"{Brand.Slug} · {ColourText}" : ColourText;

    /// <summary>The brand's fill as a brush.</summary>
    public IBrush Swatch { get; }

    /// <summary>Black or white, whichever reads against <see cref="Swatch"/>.</summary>
    public IBrush OnSwatch { get; }

    /// <summary>The name's first letter — the mark used where there's no logo.</summary>
    public string Initial => Name.Length > 0 ? Name[..1].ToUpperInvariant() : "?";

    /// <summary>The logo to show, or <c>null</c> to show <see cref="Initial"/> instead.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLogo)), NotifyPropertyChangedFor(nameof(ShowInitial))]
    private Bitmap? _logo;

    public bool HasLogo => Logo is not null;
    public bool ShowInitial => Logo is null;
}

/// <summary>One entry in the edit view's colour group — a palette swatch button.
/// <see cref="Hex"/> is the swatch's <c>#RRGGBB</c>.</summary>
public sealed class ColourSwatch
{
    public ColourSwatch(string hex)
    {
        Hex = hex;
        Brush = BrandColour.Brush(hex);
        Tip = Loc.T("admin-brands.swatch_tip", hex);
    }
    public string Hex { get; }
    public IBrush Brush { get; }
    public string Tip { get; }
}

/// <summary>
/// Brand-colour parsing. A hand-typed hex goes through <see cref="Normalise"/> to
/// <c>#RRGGBB</c>. <see cref="Brush"/> falls back to the default for an unparseable fill.
/// </summary>
public static class BrandColour
{
    /// <summary>The dark default hex — the <see cref="Brush"/> fallback.</summary>
    public const string Default = "#212625";

    /// <summary>
    /// <c>#RRGGBB</c> or <c>null</c>. The leading <c>#</c> is optional and case is ignored;
    /// anything other than six hex digits is rejected.
    /// </summary>
    public static string? Normalise(string? raw)
    {
        var s = (raw ?? "").Trim();
        // Only one leading # is removed, so "##123456" fails the length check.
        if (s.StartsWith('#')) s = s[1..];
        // The three-digit short form is rejected. For example, " 3f8686 " becomes "#3F8686", while
        // "#abc" gives null.
        if (s.Length != 6 || !s.All(Uri.IsHexDigit)) return null;
        return "#" + s.ToUpperInvariant();
    }

    public static Color? Parse(string? raw) =>
        Normalise(raw) is not { } hex || !Color.TryParse(hex, out var c) ? null : c;

    /// <summary>Solid brush for a brand fill; parse failure falls back to the default.</summary>
    public static IBrush Brush(string? raw) => new SolidColorBrush(Parse(raw) ?? Color.Parse(Default));

    /// <summary>
    /// Black or white, by WCAG relative luminance — the one text colour that stays
    /// legible on <paramref name="raw"/>.
    /// </summary>
    public static IBrush Contrast(string? raw)
    {
        var c = Parse(raw) ?? Color.Parse(Default);
        static double L(byte v)
        {
            var s = v / 255.0;
            // sRGB channel to linear light. Values at or below 0.03928 use the straight-line
            // segment, so very dark channels never go through Pow.
            return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }
        var luminance = 0.2126 * L(c.R) + 0.7152 * L(c.G) + 0.0722 * L(c.B);
        // The 0.4 cut sits above the 0.179 point where black and white contrast equally, so mid
        // tones get white text. The default #212625 comes to about 0.018 and gets white; cream
        // #F4EFE6 is well above 0.4 and gets the dark fill.
        return luminance > 0.4 ? new SolidColorBrush(Color.FromRgb(0x14, 0x17, 0x16)) : Brushes.White;
    }

    /// <summary>
    /// Preset swatches — dark default, teal, blue, violet, rose, orange, amber,
    /// green, grey and cream.
    /// </summary>
    public static readonly string[] Presets =
    [
        Default, "#3F8686", "#2F5D8A", "#6B4C9A", "#B5476B",
        "#C8553D", "#D9A441", "#4E8A3E", "#8A8F98", "#F4EFE6",
    ];
}
