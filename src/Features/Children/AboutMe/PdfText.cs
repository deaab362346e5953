/*
 * Turns a string into glyph runs for drawing on a Skia canvas. Split walks the text rune by rune
 * and groups it into runs the face can draw, which go through PdfFace.Shape, and runs that share
 * one platform fallback typeface, which go through SimpleShape. Shape joins those runs into one
 * ShapedLine by shifting each run's offsets by the width so far. Measure and Wrap use that width,
 * and Draw turns each run into a positioned text blob. Fallback typefaces are looked up once per
 * code point, in a cache shared by all callers behind a lock.
 */
using ZalvoVo.Desktop.Core;
using static ZalvoVo.Desktop.Core.Svc;
using SkiaSharp;

namespace ZalvoVo.Desktop.Features.Children.AboutMe;

/// <summary>
/// A shaped line: glyph runs, each in the typeface it is drawn with.
/// </summary>
internal sealed class ShapedLine
{
    /// <summary>
    /// Offsets are relative to the start of the line, and each X already includes the widths of the
    /// earlier runs.
    /// </summary>
    public List<(SKTypeface TF, ushort[] Glyphs, SKPoint[] Offsets)> Runs { get; } = new();
    public float Width { get; set; }
    public float Size { get; init; }
}

/// <summary>
/// Shaping, measuring, drawing and wrapping of text.
/// </summary>
internal static class PdfText
{
    // The platform fallback typeface per code point.
    private static readonly Dictionary<int, SKTypeface?> FallbackCache = new();

    /// <summary>Shapes a line, using a platform fallback for characters the face cannot draw.</summary>
    public static ShapedLine Shape(PdfFace face, string text, float size, float tracking = 0)
    {
        var line = new ShapedLine { Size = size };
        var width = 0f;

        foreach (var (chunk, shaped, fallback) in Split(face, text))
        {
            var (gl, of, w) = shaped
                ? face.Shape(chunk, size, tracking)
                : SimpleShape(fallback ?? face.Typeface, chunk, size, tracking);
            // Each run's offsets start at zero, so shifting them by the width so far places this
            // run after the previous ones.
            for (var i = 0; i < of.Length; i++) of[i].X += width;
            line.Runs.Add((shaped ? face.Typeface : fallback ?? face.Typeface, gl, of));
            // A run's width excludes its trailing tracking, so one gap is added back after any run
            // that has glyphs. For example, runs 10 and 20 wide with tracking 1 give 10+1+20+1 =
            // 32.
            width += w + (gl.Length > 0 ? tracking : 0);
        }

        // Takes off the gap after the last run, which gives 31 in the example above. Max keeps the
        // width from going below zero.
        line.Width = Math.Max(0, width - (line.Runs.Count > 0 ? tracking : 0));
        return line;
    }

    /// <summary>The width the text would be drawn at.</summary>
    public static float Measure(PdfFace face, string text, float size, float tracking = 0) =>
        Shape(face, text, size, tracking).Width;

    /// <summary>
    /// Every run goes down as one positioned text blob.
    /// </summary>
    public static void Draw(SKCanvas canvas, ShapedLine line, float x, float baseline, SKColor colour)
    {
        using var paint = new SKPaint { IsAntialias = true, Color = colour, Style = SKPaintStyle.Fill };
        foreach (var (tf, gl, of) in line.Runs)
        {
            // A run with no glyphs has nothing to draw.
            if (gl.Length == 0) continue;
            using var font = new SKFont(tf, line.Size) { Subpixel = true, Edging = SKFontEdging.SubpixelAntialias };
            using var blobBuilder = new SKTextBlobBuilder();
            var run = blobBuilder.AllocatePositionedRun(font, gl.Length);
            var glyphs = run.GetGlyphSpan();
            var positions = run.GetPositionSpan();
            for (var i = 0; i < gl.Length; i++)
            {
                glyphs[i] = gl[i];
                // Positions are absolute on the canvas, which is why the blob is drawn at 0,0.
                positions[i] = new SKPoint(x + of[i].X, baseline + of[i].Y);
            }
            using var blob = blobBuilder.Build();
            if (blob is not null) canvas.DrawText(blob, 0, 0, paint);
        }
    }

    /// <summary>
    /// Returns the drawn width.
    /// </summary>
    public static float Draw(SKCanvas canvas, PdfFace face, string text, float size, float x, float baseline,
                             SKColor colour, float tracking = 0, SKTextAlign align = SKTextAlign.Left)
    {
        var line = Shape(face, text, size, tracking);
        // Centre and right alignment move the start left by half or all of the width, so x is the
        // anchor of the alignment.
        var shift = align switch { SKTextAlign.Center => -line.Width / 2, SKTextAlign.Right => -line.Width, _ => 0f };
        Draw(canvas, line, x + shift, baseline, colour);
        return line.Width;
    }

    /// <summary>Wraps at spaces; a word wider than the whole line is broken between graphemes.</summary>
    public static List<string> Wrap(PdfFace face, string text, float size, float maxWidth)
    {
        var lines = new List<string>();
        // Normalises CRLF so each "\n" starts a paragraph. A paragraph with no words still adds an
        // empty line, so blank lines are kept.
        foreach (var paragraph in text.Replace("\r\n", "\n").Split('\n'))
        {
            var words = paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) { lines.Add(""); continue; }

            var current = new System.Text.StringBuilder();
            foreach (var word in words)
            {
                // Greedy fill: words are added while the joined candidate measures within
                // maxWidth. Measuring uses no tracking.
                var candidate = current.Length == 0 ? word : current + " " + word;
                if (Measure(face, candidate, size) <= maxWidth) { current.Clear().Append(candidate); continue; }
                if (current.Length > 0) { lines.Add(current.ToString()); current.Clear(); }
                // A word that fits on its own starts the next line. Otherwise it is broken between
                // graphemes below.
                if (Measure(face, word, size) <= maxWidth) { current.Append(word); continue; }

                var piece = new System.Text.StringBuilder();
                foreach (var grapheme in SplitGraphemes(word))
                {
                    // The first grapheme of a piece always goes in, even if it alone is too wide,
                    // so the loop always makes progress.
                    if (piece.Length > 0 && Measure(face, piece + grapheme, size) > maxWidth)
                    { lines.Add(piece.ToString()); piece.Clear(); }
                    piece.Append(grapheme);
                }
                // The last piece of a broken word stays open, so the words that follow can join
                // its line.
                current.Append(piece);
            }
            if (current.Length > 0) lines.Add(current.ToString());
        }
        while (lines.Count > 1 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        return lines;
    }

    private static IEnumerable<string> SplitGraphemes(string s)
    {
        // Text elements keep combining marks and surrogate pairs together, so a break never splits
        // a visible character.
        var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator(s);
        while (enumerator.MoveNext()) yield return (string)enumerator.Current;
    }

    /// <summary>Splits the text into maximal runs that the face can draw, or that share one platform
    /// fallback typeface (null when the platform has none).</summary>
    private static IEnumerable<(string Text, bool Shaped, SKTypeface? Fallback)> Split(PdfFace face, string text)
    {
        var run = new System.Text.StringBuilder();
        // Enumerating runes rather than chars keeps surrogate pairs whole for Covers and
        // FallbackFor.
        using var enumerator = text.EnumerateRunes();
        bool? runShaped = null;
        SKTypeface? runFallback = null;
        while (enumerator.MoveNext())
        {
            var rune = enumerator.Current;
            // Whitespace and control characters count as shaped even when the face lacks them, so
            // they never split a run.
            var shaped = System.Text.Rune.IsWhiteSpace(rune)
                || System.Text.Rune.IsControl(rune)
                || face.Covers(rune.Value);
            var fallback = shaped ? null : FallbackFor(face, rune.Value);
            // A run ends when it switches between shaped and fallback, or between two fallback
            // typefaces.
            if (runShaped is not null && (runShaped != shaped || fallback != runFallback))
            { yield return (run.ToString(), runShaped.Value, runFallback); run.Clear(); }
            run.Append(rune.ToString());
            runShaped = shaped;
            runFallback = fallback;
        }
        // Empty text yields no runs.
        if (run.Length > 0) yield return (run.ToString(), runShaped ?? true, runFallback);
    }

    private static SKTypeface? FallbackFor(PdfFace face, int codepoint)
    {
        lock (FallbackCache)
        {
            // A null result is cached as well, so a character with no platform match is not looked
            // up again.
            if (FallbackCache.TryGetValue(codepoint, out var cached)) return cached;

            SKTypeface? tf = null;
            try
            {
                // The cache key is only the code point, so the typeface found for the first face
                // that asks is reused for later faces.
                tf = SKFontManager.Default.MatchCharacter(
                    face.Typeface.FamilyName, face.Typeface.FontStyle, null, codepoint);
            }
            catch { /* no platform match */ }

            FallbackCache[codepoint] = tf;
            return tf;
        }
    }

    /// <summary>
    /// Shaping without HarfBuzz: the typeface's own glyphs and advances, for fallback runs and for
    /// a face whose asset failed to load.
    /// </summary>
    public static (ushort[] Glyphs, SKPoint[] Offsets, float Width) SimpleShape(
        SKTypeface tf, string text, float size, float tracking)
    {
        using var font = new SKFont(tf, size);
        // CountGlyphs sizes the array that GetGlyphs fills.
        var glyphs = new ushort[font.CountGlyphs(text)];
        font.GetGlyphs(text, glyphs);
        var widths = new float[glyphs.Length];
        // Only advance widths are needed, so an empty span is passed for the bounds.
        font.GetGlyphWidths(glyphs, widths, Span<SKRect>.Empty);

        var offsets = new SKPoint[glyphs.Length];
        var pen = 0f;
        for (var i = 0; i < glyphs.Length; i++)
        {
            offsets[i] = new SKPoint(pen, 0);
            // Glyphs sit on the baseline with no kerning, and each advances by its width plus
            // tracking.
            pen += widths[i] + tracking;
        }
        if (glyphs.Length > 0) pen -= tracking;  // see PdfFace.Shape
        return (glyphs, offsets, pen);
    }
}
