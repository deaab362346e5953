using System.Runtime.InteropServices;
using ZalvoVo.Desktop.Core;
using SkiaSharp;

namespace ZalvoVo.Desktop.Features.Children.AboutMe;

/// <summary>
/// One typeface, with a HarfBuzz font over the same bytes so text can be shaped before it is drawn.
/// </summary>
internal sealed class PdfFace
{
    /// <summary>
    /// The blob and face are held so they outlive the HarfBuzz font built over them.
    /// </summary>
    private readonly HarfBuzzSharp.Blob? _blob;
    private readonly HarfBuzzSharp.Face? _face;
    private readonly HarfBuzzSharp.Font? _hb;
    private readonly int _upem;

    public SKTypeface Typeface { get; }

    private PdfFace(SKTypeface typeface, HarfBuzzSharp.Blob? blob, HarfBuzzSharp.Face? face,
                    HarfBuzzSharp.Font? hb, int upem)
    {
        Typeface = typeface;
        _blob = blob;
        _face = face;
        _hb = hb;
        _upem = upem;
    }

    /// <summary>Loads an embedded font asset; a system sans is the fallback, and says so in the log.</summary>
    public static PdfFace FromAsset(string file, SKFontStyle fallbackStyle)
    {
        try
        {
            using var stream = Avalonia.Platform.AssetLoader.Open(new Uri("avares://ZalvoVo/Assets/Fonts/" + file));
            using var mem = new MemoryStream();
            stream.CopyTo(mem);
            var bytes = mem.ToArray();

            // Skia gets its own copy, independent of the managed array.
            var typeface = SKTypeface.FromData(SKData.CreateCopy(bytes));
            if (typeface is null) throw new InvalidOperationException("typeface did not load");

            // HarfBuzz gets its own native copy, released by the blob's delegate.
            var native = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, native, bytes.Length);
            var blob = new HarfBuzzSharp.Blob(native, bytes.Length,
                HarfBuzzSharp.MemoryMode.ReadOnly, () => Marshal.FreeHGlobal(native));
            var face = new HarfBuzzSharp.Face(blob, 0);
            var hb = new HarfBuzzSharp.Font(face);
            // The scale equals units per em, so positions come back in font units and Shape
            // converts them with size / upem. Example: upem 1000, size 12 and advance 500 give 6.
            hb.SetScale(face.UnitsPerEm, face.UnitsPerEm);
            return new PdfFace(typeface, blob, face, hb, face.UnitsPerEm);
        }
        catch (Exception ex)
        {
            // Unshaped: with no HarfBuzz font, Shape falls back to PdfText.SimpleShape.
            Log.Warn($"about-me: font {file} unavailable ({ex.GetType().Name}); using a system font");
            var fallback = SKTypeface.FromFamilyName("sans-serif", fallbackStyle) ?? SKTypeface.Default;
            // upem 0 is never divided by, because Shape returns early without a HarfBuzz font.
            return new PdfFace(fallback, blob: null, face: null, hb: null, upem: 0);
        }
    }

    /// <summary>Whether the character can be drawn in this typeface.</summary>
    public bool Covers(int codepoint) => Typeface.GetGlyph(codepoint) != 0;

    /// <summary>
    /// Shapes the text into glyphs and their offsets, and returns the drawn width.
    /// </summary>
    public (ushort[] Glyphs, SKPoint[] Offsets, float Width) Shape(string text, float size, float tracking)
    {
        if (_hb is null) return PdfText.SimpleShape(Typeface, text, size, tracking);

        using var buffer = new HarfBuzzSharp.Buffer();
        buffer.AddUtf16(text);
        // Direction, script and language are guessed from the text itself.
        buffer.GuessSegmentProperties();
        _hb.Shape(buffer, Array.Empty<HarfBuzzSharp.Feature>());

        var infos = buffer.GlyphInfos;
        var positions = buffer.GlyphPositions;
        var scale = size / _upem;

        var glyphs = new ushort[infos.Length];
        var offsets = new SKPoint[infos.Length];
        // Example: three glyphs advancing 5 each with tracking 1 end at 18, so the width is 17.
        // Empty text gives 0.
        var pen = 0f;
        for (var i = 0; i < infos.Length; i++)
        {
            // After shaping, Codepoint holds the glyph index, not the character.
            glyphs[i] = (ushort)infos[i].Codepoint;
            // HarfBuzz y grows upward and Skia's grows downward, hence the sign flip.
            offsets[i] = new SKPoint(pen + positions[i].XOffset * scale, -positions[i].YOffset * scale);
            pen += positions[i].XAdvance * scale + tracking;
        }

        // Trailing tracking is not part of the drawn line.
        if (infos.Length > 0) pen -= tracking;

        return (glyphs, offsets, pen);
    }
}
