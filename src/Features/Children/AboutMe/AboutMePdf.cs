/*
 * Lays out and paints a child's profile sheet on A4 pages with SkiaSharp, as a whole PDF or as a
 * PNG of one page. Each entry point first calls Plan, which measures and places every chip,
 * section heading, note, bare card and emergency card into a PagePlan. DrawPage then replays one
 * page of that plan onto a canvas, so layout and painting use the same sizes. Plan tries each body
 * size from largest to smallest for a single page; when none fits, it hands over to Flow, which
 * spreads notes over extra pages at a fixed size. The faces load once and are shared by measuring
 * and drawing.
 */
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using SkiaSharp;

namespace ZalvoVo.Desktop.Features.Children.AboutMe;

/// <summary>
/// The printable "All About Me" sheet.
///
/// A document, not a screen. It is laid out for A4 paper: there is a header
/// and a footer, and a note may have to leave the page it was drawn on and
/// carry on at the top of the next.
///
/// Coordinates are PDF points with the origin at the top left.
///
/// Layout runs once and the drawing is a straight replay of that result.
/// </summary>
public static partial class AboutMePdf
{
    /// <summary>
    /// A4 width in points; paired with H, it sizes both the PDF pages and the PNG surface before
    /// scaling.
    /// </summary>
    public const float W = 595; // A4, in points.
    public const float H = 842;
    
    /// <summary>
    /// Left and right margin of all content; the emergency card, bare card and full-width notes
    /// span Margin to W - Margin.
    /// </summary>
    private const float Margin = 44;
    /// <summary>
    /// 595 - 2 * 44 = 507 points, the width of a full-width note or card.
    /// </summary>
    private const float ContentW = W - Margin * 2;
    /// <summary>
    /// 842 - 66 = 776; notes must end above this, and the footer rule and text are drawn below it.
    /// </summary>
    private const float FooterTop = H - 66;
    /// <summary>
    /// Left edge of the greeting and the chip rows, to the right of the photo frame, which ends at
    /// x = 202.
    /// </summary>
    private const float HeaderTextX = 232;
    /// <summary>
    /// Body size used when no size in BodySizes fits one page.
    /// </summary>
    private const float FlowSize = 11;
    /// <summary>
    /// Space from a note's top edge to the first text line, which leaves room for the category
    /// label drawn at Y + 20.
    /// </summary>
    private const float NoteTop = 27;
    private const float NoteBottom = 11;
    /// <summary>
    /// Vertical gap after each note; TryOnePage does not count the last note's gap against the page
    /// limit.
    /// </summary>
    private const float NoteGap = 11;
    private const float SectionH = 33;
    private const float SectionGap = 8;

    /// <summary>
    /// Page background; each page is cleared to it before the dot grid is drawn.
    /// </summary>
    private static readonly SKColor Paper = new(0xFFFBF7F0);
    private static readonly SKColor Ink = new(0xFF242B2A);
    private static readonly SKColor InkSoft = new(0xFF5E6865);
    private static readonly SKColor Teal = new(0xFF3F8686);
    private static readonly SKColor TealDeep = new(0xFF2C5F5E);
    private static readonly SKColor Cream = new(0xFFFBF7F0);
    private static readonly SKColor DotColour = new(0xFFE4DCCD);
    private static readonly SKColor Rule = new(0xFFD8D0C2);

    /// <summary>
    /// Each tone pairs a card fill, an edge colour (also used for the doodle and, darkened, the
    /// label) and a corner doodle; ToneFor picks one by item kind.
    /// </summary>
    private static readonly NoteTone Peach = new(new SKColor(0xFFFFE1D6), new SKColor(0xFFE8A891), Doodle.Plaster);
    private static readonly NoteTone Butter = new(new SKColor(0xFFFDEFCC), new SKColor(0xFFDFBE72), Doodle.Pill);
    private static readonly NoteTone Apricot = new(new SKColor(0xFFFFE8CC), new SKColor(0xFFE3AE6B), Doodle.Cross);
    private static readonly NoteTone Mint = new(new SKColor(0xFFDCEFE1), new SKColor(0xFF8FBF9E), Doodle.Heart);
    private static readonly NoteTone Sky = new(new SKColor(0xFFD9EBEE), new SKColor(0xFF8AB6BC), Doodle.Cloud);

    // The body sizes tried for a one-page sheet, largest first.
    private static readonly float[] BodySizes = [12.5f, 11.75f, 11, 10.25f, 9.5f];

    /// <summary>
    /// Colours and corner sticker shared by every note of one item kind.
    /// </summary>
    private sealed record NoteTone(SKColor Fill, SKColor Edge, Doodle Doodle);

    /// <summary>
    /// The sticker drawn in a note's corner, each drawn with vector paths.
    /// </summary>
    private enum Doodle { Plaster, Pill, Cross, Heart, Cloud }

    // ---------------------------------------------------------------- fonts

    // Faces load once.
    private static readonly Lazy<Fonts> F = new(() => new Fonts());

    /// <summary>
    /// Holds the three faces that all measuring and drawing use; a note's geometry is only right if
    /// it is drawn with the face it was wrapped with.
    /// </summary>
    private sealed class Fonts
    {
        /// <summary>
        /// Heading face, used for the greeting, section titles, initials and emergency phone
        /// number.
        /// </summary>
        public readonly PdfFace Heading = PdfFace.FromAsset("LeagueSpartan-Bold.ttf", SKFontStyle.Bold);
        public readonly PdfFace Body = PdfFace.FromAsset("Quicksand-Regular.ttf", SKFontStyle.Normal);
        public readonly PdfFace BodyBold = PdfFace.FromAsset("Quicksand-Bold.ttf", SKFontStyle.Bold);
    }

    // --------------------------------------------------------------- layout

    private enum Kind { Section, Note, Emergency, Bare }

    /// <summary>
    /// One laid-out element at a page position. Y and Height are fixed by layout, and DrawPage
    /// reads them back without measuring again.
    /// </summary>
    private sealed record Placed(Kind Kind, float Y, float Height)
    {
        /// <summary>
        /// Defaults place an element full width at the margin; only notes set X and Width
        /// themselves.
        /// </summary>
        public float X { get; init; } = Margin;
        public float Width { get; init; } = ContentW;
        /// <summary>
        /// Rotation in degrees about the note's centre, set from Tilt(step) or fixed values for the
        /// paired notes.
        /// </summary>
        public float Tilt { get; init; }
        public string Text { get; init; } = "";
        public bool Star { get; init; }
        public AboutMeItem? Item { get; init; }
        /// <summary>
        /// The wrapped body lines of a note, or of one chunk of a note split across pages.
        /// </summary>
        public List<string> Lines { get; init; } = [];
        /// <summary>
        /// Index of the note in reading order; Uneven uses it to pick a corner set, and layout uses
        /// its parity to pick indent and tilt.
        /// </summary>
        public int Step { get; init; }
        public NoteTone Tone { get; init; } = AboutMePdf.Peach;
        /// <summary>
        /// True for every chunk of a split note after the first; Note then marks the label as
        /// continued.
        /// </summary>
        public bool Continued { get; init; }
    }

    /// <summary>
    /// The result of layout. It holds the body size every note was wrapped at and one list of
    /// elements per page. Index 0 is the first page, which also draws the chips.
    /// </summary>
    private sealed class PagePlan
    {
        public float BodySize;
        public float ChipsBottom;
        public AboutMeSheet Sheet = null!;
        /// <summary>
        /// Starts with one empty first page, so layout can add to Pages[0] right away.
        /// </summary>
        public List<List<Placed>> Pages { get; } = [new()];
        public List<(string Text, float X, float Y, float W)> Chips { get; } = [];
        /// <summary>
        /// Set only on the multi-page plan built by Flow.
        /// </summary>
        public bool Flowed;
    }

    /// <summary>
    /// Line pitch for body text, for example 11 * 1.42 = 15.62 points.
    /// </summary>
    private static float LineHeight(float size) => size * 1.42f;

    /// <summary>
    /// Card height for a note: a 27 pt top, its lines, then an 11 pt bottom; 3 lines at 11 pt give
    /// 27 + 46.86 + 11 = 84.86.
    /// </summary>
    private static float NoteHeight(int lines, float size) => NoteTop + lines * LineHeight(size) + NoteBottom;

    /// <summary>
    /// Text width inside a note, taking 36 + 26 points for padding and the corner doodle; a
    /// full-width note gives 507 - 62 = 445.
    /// </summary>
    private static float NoteTextWidth(float noteWidth) => noteWidth - 36 - 26;

    /// <summary>
    /// Odd steps are indented 22 points, so consecutive notes zigzag; a step-1 note starts at x =
    /// 66 and is 485 wide.
    /// </summary>
    private static float Indent(int step) => step % 2 == 1 ? 22 : 0;

    /// <summary>
    /// Odd steps lean right 1.1 degrees and even steps lean left 1.4, in step with Indent.
    /// </summary>
    private static float Tilt(int step) => step % 2 == 1 ? 1.1f : -1.4f;

    /// <summary>
    /// The card is taller when a contact name is printed under the phone number.
    /// </summary>
    private static float EmergencyHeight(AboutMeSheet s) => s.EmergencyName is null ? 58 : 72;

    /// <summary>
    /// Place everything before anything is drawn. The body size is decided
    /// here, once.
    /// </summary>
    private static PagePlan Plan(AboutMeSheet sheet)
    {
        // First use of F.Value loads the three faces.
        var fonts = F.Value;
        var chips = LayoutChips(sheet, fonts);
        // Notes start 22 points below the lower of y = 236 and the last chip row's bottom. One row
        // at 192 ends at 216, so y = 258; a second row at 222 ends at 246, so y = 268.
        var y = Math.Max(236f, chips.Count > 0 ? chips.Max(c => c.Y) + 24 : 0) + 22;

        // The largest body size that lets everything fit on one page wins; each try starts from a
        // fresh plan holding the same chips.
        foreach (var size in BodySizes)
        {
            var plan = new PagePlan { BodySize = size, Sheet = sheet, ChipsBottom = y };
            plan.Chips.AddRange(chips);
            if (TryOnePage(plan, y, fonts)) return plan;
        }

        // When no size fits on one page, what overflows flows onto further
        // pages rather than overlapping the footer.
        var flow = new PagePlan { BodySize = FlowSize, Sheet = sheet, ChipsBottom = y, Flowed = true };
        // Flow always works at FlowSize on a fresh plan; no single-page attempt is carried over.
        flow.Chips.AddRange(chips);
        Flow(flow, y, fonts);
        return flow;
    }

    /// <summary>Packs the place, birthday and sessions chips in a row, wrapping.</summary>
    private static List<(string Text, float X, float Y, float W)> LayoutChips(AboutMeSheet s, Fonts f)
    {
        // Only the labels the sheet has become chips, in this fixed order: place, birthday,
        // sessions.
        var labels = new List<string>();
        if (s.PlaceName is { } place) labels.Add(place);
        if (s.BirthdayLabel is { } birthday) labels.Add(Loc.T("about-me.pdf.birthday", birthday));
        if (s.SessionsLabel is { } sessions) labels.Add(sessions);

        var placed = new List<(string, float, float, float)>();
        // Row width from HeaderTextX to the right margin: 595 - 232 - 44 = 319 points.
        var maxW = W - HeaderTextX - Margin;
        var x = HeaderTextX;
        // Baseline-free top of the first chip row; later rows sit 30 points lower.
        var y = 192f;

        foreach (var label in labels)
        {
            // Trims each label so that with its 26 points of padding a chip is never wider than a
            // whole row.
            var text = Fit(f.BodyBold, label, 10.5f, maxW - 26f);
            var w = PdfText.Measure(f.BodyBold, text, 10.5f) + 26;
            // Starts a new row when the chip would cross the right margin, unless it is already
            // first on its row, so an over-wide chip never leaves an empty row behind.
            if (x + w > Margin + ContentW && x > HeaderTextX) { x = HeaderTextX; y += 30; }
            placed.Add((text, x, y, w));
            // Chips sit 7 points apart.
            x += w + 7;
        }

        return placed;
    }

    /// <summary>
    /// One page, greetings and all — the common case. Returns false if the
    /// notes do not fit, so the body size can come back down.
    /// </summary>
    private static bool TryOnePage(PagePlan plan, float y, Fonts f)
    {
        // Builds everything into Pages[0] at plan.BodySize; Plan tries the sizes in turn until
        // this returns true.
        var s = plan.Sheet;
        var page = plan.Pages[0];
        var size = plan.BodySize;
        var step = 0;
        // Bottom line for notes; with a contact name the emergency card needs 72 + 14, so notes
        // must end by 776 - 86 = 690.
        var limit = FooterTop - (s.HasEmergencyContact ? EmergencyHeight(s) + 14 : 0);

        if (s.CareItems.Count > 0)
        {
            page.Add(new(Kind.Section, y, SectionH) { Text = Loc.T("about-me.section.safe") });
            y += SectionH;
            foreach (var i in s.CareItems)
            {
                // The step is taken before incrementing, so the first care note is step 0,
                // unindented and tilted left.
                var noteStep = step++;
                var x = Margin + Indent(noteStep);
                // Indented notes get narrower so their right edge stays at the margin.
                var w = W - Margin - x;
                // Wraps the item's detail to the note's own text width, so the height computed
                // next matches what Note draws.
                var lines = PdfText.Wrap(f.Body, i.Detail, size, NoteTextWidth(w));
                var h = NoteHeight(lines.Count, size);
                page.Add(new(Kind.Note, y, h)
                {
                    X = x, Width = w, Tilt = Tilt(noteStep), Item = i,
                    Lines = lines, Step = noteStep, Tone = ToneFor(i),
                });
                y += h + NoteGap;
            }
            y += SectionGap;
        }

        // Two notes sit side by side; otherwise one note spans the width.
        var person = s.PersonItems;
        if (person.Count > 0)
        {
            page.Add(new(Kind.Section, y, SectionH) { Text = Loc.T("about-me.section.know_me"), Star = true });
            y += SectionH;

            if (person.Count == 2)
            {
                // Each half is (507 - 14) / 2 = 246.5 points wide, with a 14 point gutter.
                var w = (W - Margin * 2 - 14) / 2;
                var a = PdfText.Wrap(f.Body, person[0].Detail, size, NoteTextWidth(w));
                var b = PdfText.Wrap(f.Body, person[1].Detail, size, NoteTextWidth(w));
                // Both notes take the height of the taller wrap, so the pair lines up.
                var h = NoteHeight(Math.Max(a.Count, b.Count), size);
                page.Add(new(Kind.Note, y, h)
                {
                    X = Margin, Width = w, Tilt = -1.2f, Item = person[0],
                    Lines = a, Step = step++, Tone = ToneFor(person[0]),
                });
                // The right note sits 6 points lower than the left, and y advances by that extra 6
                // below.
                page.Add(new(Kind.Note, y + 6, h)
                {
                    X = Margin + w + 14, Width = w, Tilt = 1.3f, Item = person[1],
                    Lines = b, Step = step++, Tone = ToneFor(person[1]),
                });
                y += h + 6 + NoteGap;
            }
            else
            {
                // Any other count lays out a single note for person[0] at the full content width.
                var lines = PdfText.Wrap(f.Body, person[0].Detail, size, NoteTextWidth(ContentW));
                var h = NoteHeight(lines.Count, size);
                page.Add(new(Kind.Note, y, h)
                {
                    Tilt = Tilt(step), Item = person[0], Lines = lines,
                    Step = step++, Tone = ToneFor(person[0]),
                });
                y += h + NoteGap;
            }
            y += SectionGap;
        }

        if (s.IsBare)
        {
            // The bare card has a fixed 84 point height, which BareCard also draws, plus 16 points
            // of space below.
            page.Add(new(Kind.Bare, y, 84) { Text = BareText(s) });
            y += 84 + 16;
        }

        // The last note's own breathing room is not owed.
        if (y - SectionGap - NoteGap > limit)
        {
            // Too many notes for one page at this size. The caller shrinks the
            // body and tries again; after the last size Flow's path is taken instead.
            page.Clear();
            // Leaves Pages[0] empty, although Plan builds a fresh PagePlan for the next size
            // anyway.
            return false;
        }

        if (s.HasEmergencyContact)
        {
            var h = EmergencyHeight(s);
            // Sits 4 points below the content but never lower than the footer. The limit check
            // allows y up to 19 points past the card's reserved space, so Math.Min can pull the
            // card up to FooterTop - h.
            page.Add(new(Kind.Emergency, Math.Min(y + 4, FooterTop - h), h));
        }

        return true;
    }

    /// <summary>
    /// The notes do not fit on one page. The first page carries the greeting
    /// and as much as will fit; the rest carry on at the top of following
    /// pages, a note split across pages where it must be.
    /// </summary>
    private static void Flow(PagePlan plan, float y, Fonts f)
    {
        // Unlike TryOnePage, Flow places every person item as its own indented note, splits notes
        // by whole lines across pages, and places no bare card.
        var s = plan.Sheet;
        var size = plan.BodySize;
        var lh = LineHeight(size);
        var page = plan.Pages[0];
        // The first page keeps the emergency card's space below the notes; NewPage lifts that for
        // later pages, which carry no card.
        var limit = FooterTop - (s.HasEmergencyContact ? EmergencyHeight(s) + 14 : 0);
        var step = 0;

        // Closes the current page and moves y and limit to the new one; the local functions below
        // share this captured page, y and limit.
        void NewPage()
        {
            page = [];
            plan.Pages.Add(page);
            // Continuation pages start notes at y = 104, below the slimmer band and its title.
            y = 104;
            limit = FooterTop;
        }

        void AddSection(string title, bool star, IReadOnlyList<AboutMeItem> items)
        {
            if (items.Count == 0) return;
            // Starts a new page if the heading and a two-line note would not fit together, so a
            // heading is never left alone at a page bottom.
            if (y + SectionH + NoteHeight(2, size) > limit) NewPage();

            page.Add(new(Kind.Section, y, SectionH) { Text = title, Star = star });
            y += SectionH;

            foreach (var i in items)
            {
                // Uses the shared step, which runs on across both sections, so indents and tilts
                // keep alternating.
                var x = Margin + Indent(step);
                var w = W - Margin - x;
                var lines = PdfText.Wrap(f.Body, i.Detail, size, NoteTextWidth(w));
                // False for the first chunk of an item and true for the rest.
                var carry = false;

                // An item whose wrap yields no lines places no note, but its step still advances.
                while (lines.Count > 0)
                {
                    // Whole lines that fit above the limit after a note's fixed top and bottom; at
                    // 11 pt on a fresh page, (776 - 104 - 38) / 15.62 gives 40.
                    var fits = (int)Math.Floor((limit - y - NoteTop - NoteBottom) / lh);
                    // Refuses to start a note with fewer than two lines unless the rest of the
                    // item fits; a single remaining line may take a one-line gap.
                    if (fits < 2 && lines.Count > fits) { NewPage(); continue; }

                    // Takes as many lines as fit; anything left carries over to the top of a new
                    // page.
                    var take = Math.Min(fits, lines.Count);
                    var chunk = lines.Take(take).ToList();
                    lines = lines.Skip(take).ToList();
                    var h = NoteHeight(chunk.Count, size);

                    page.Add(new(Kind.Note, y, h)
                    {
                        X = x, Width = w, Tilt = Tilt(step), Item = i,
                        Lines = chunk, Step = step, Tone = ToneFor(i), Continued = carry,
                    });
                    y += h + NoteGap;
                    carry = true;
                    // Breaks the page only when lines are still pending, so the next item
                    // continues on the current page.
                    if (lines.Count > 0) NewPage();
                }

                // Every chunk of one item shares one step, so a split note keeps its tilt, indent
                // and corner shape.
                step++;
            }
            y += SectionGap;
        }

        // Care items come before know-me items, as on the single-page sheet.
        AddSection(Loc.T("about-me.section.safe"), false, s.CareItems);
        AddSection(Loc.T("about-me.section.know_me"), true, s.PersonItems);

        // The emergency card always goes on the first page, pinned to just above the footer in the
        // space kept for it.
        if (s.HasEmergencyContact)
            plan.Pages[0].Add(new(Kind.Emergency, FooterTop - EmergencyHeight(s), EmergencyHeight(s)));
    }

    /// <summary>
    /// Any item kind not listed here is drawn in the Sky tone.
    /// </summary>
    private static NoteTone ToneFor(AboutMeItem item) => item.Kind switch
    {
        AboutMeItemKind.Allergies => Peach,
        AboutMeItemKind.Medication => Butter,
        AboutMeItemKind.MedicalNeeds => Apricot,
        AboutMeItemKind.Loves => Mint,
        _ => Sky,
    };

    private static string BareText(AboutMeSheet s) =>
        Loc.T("about-me.bare.pdf", AboutMeFormat.Possessive(s.FirstName));

    // ---------------------------------------------------------------- paint

    private static void DrawPage(SKCanvas c, PagePlan plan, int index, SKImage? photo)
    {
        // Draws one page of the plan. The background comes first, then the header art, then the
        // placed elements in layout order, with the footer last.
        var f = F.Value;
        var s = plan.Sheet;

        c.Clear(Paper);
        DotGrid(c);

        // Only the first page has the wave band, greeting, photo and chips; the chips were placed
        // in the band area at y = 192 and below.
        if (index == 0)
        {
            WaveBand(c);
            DrawGreeting(c, s, f);
            // The frame spans x 44 to 202 and y 40 to 226, left of HeaderTextX.
            Polaroid(c, new SKRect(Margin, 40, 202, 226), photo, s, f);
            foreach (var (text, x, y, w) in plan.Chips) Chip(c, text, x, y, w, f);
        }
        else
        {
            // Later pages open with a thin band and a title naming the child.
            ContinuationBand(c, s, f);
        }

        foreach (var item in plan.Pages[index])
        {
            switch (item.Kind)
            {
                case Kind.Section: SectionLabel(c, item.Text, item.Star, Margin, item.Y, f); break;
                // The body size decides the note's height, and the geometry
                // only holds if the face is drawn at the size it was measured
                // at — so it is threaded through rather than read off `item`.
                case Kind.Note: Note(c, item, plan.BodySize, f); break;
                case Kind.Emergency: EmergencyCard(c, s, item.Y, f); break;
                case Kind.Bare: BareCard(c, item.Text, item.Y, f); break;
            }
        }

        // The footer needs the total page count to decide whether to print page numbers.
        Footer(c, s, index, plan.Pages.Count, f);
    }

    private static void DotGrid(SKCanvas c)
    {
        // A 17 point grid of small dots from (12, 12) covers the whole page, 35 columns by 49
        // rows.
        using var dot = Fill(DotColour);
        for (var y = 12f; y < H; y += 17)
            for (var x = 12f; x < W; x += 17)
                c.DrawCircle(x, y, 0.95f, dot);
    }

    /// <summary>The teal wave band across the head of the first page.</summary>
    private static void WaveBand(SKCanvas c)
    {
        using var path = new SKPath();
        // Filled from the top edge down to a curved lower edge between about 150 and 168 points,
        // above the first chip row.
        path.MoveTo(0, 0);
        path.LineTo(W, 0);
        path.LineTo(W, 150);
        path.CubicTo(495, 186, 400, 140, 297, 158);
        path.CubicTo(195, 176, 96, 150, 0, 168);
        path.Close();
        using var ink = Fill(Teal);
        c.DrawPath(path, ink);
    }

    /// <summary>The slimmer band opening a continuation page.</summary>
    private static void ContinuationBand(SKCanvas c, AboutMeSheet s, Fonts f)
    {
        using var path = new SKPath();
        path.MoveTo(0, 0);
        path.LineTo(W, 0);
        // Lower edge runs about 58 to 76 points down, clear of notes that start at y = 104.
        path.LineTo(W, 58);
        path.CubicTo(460, 76, 330, 52, 220, 64);
        path.CubicTo(130, 74, 60, 60, 0, 70);
        path.Close();
        using var ink = Fill(Teal);
        c.DrawPath(path, ink);
        // The title is trimmed to the content width and drawn in cream on the band.
        PdfText.Draw(c, f.Heading, Fit(f.Heading, Loc.T("about-me.pdf.continued", s.Name), 18, ContentW), 18,
            Margin, 40, Cream, -0.2f);
    }

    /// <summary>Polaroid frame with a cover-cropped photo, or initials.</summary>
    private static void Polaroid(SKCanvas c, SKRect r, SKImage? photo, AboutMeSheet s, Fonts f)
    {
        // The outer Save/Restore wraps the whole frame, so its rotation of 3.4 degrees against the
        // clock does not leak to later drawing.
        c.Save();
        c.RotateDegrees(-3.4f, r.MidX, r.MidY);

        // A soft drop shadow under the frame.
        using (var shadow = Fill(new SKColor(0, 0, 0, 26)))
            c.DrawRect(new SKRect(r.Left + 4, r.Top + 6, r.Right + 4, r.Bottom + 6), shadow);
        // White card, drawn after the offset shadow and before its edge line.
        using (var white = Fill(SKColors.White))
            c.DrawRect(r, white);
        using (var edge = Stroke(new SKColor(0xFFE7E0D4), 1))
            c.DrawRect(r, edge);

        // Photo area inset 10 points on three sides: 138 by 134 points, leaving a deeper strip
        // below it for the name.
        var photoRect = new SKRect(r.Left + 10, r.Top + 10, r.Right - 10, r.Top + 144);

        if (photo is not null)
        {
            // Cover-crop into the photo square: scale to fill, draw what fits.
            c.Save();
            // The clip keeps the cover-cropped image inside the photo area; Restore then lifts the
            // clip for the name and tape.
            c.ClipRect(photoRect, SKClipOperation.Intersect, true);
            DrawCover(c, photo, photoRect);
            c.Restore();
        }
        else
        {
            // With no photo, the area is filled with Sky's fill and the initials are centred in
            // it.
            using (var fill = Fill(Sky.Fill))
                c.DrawRect(photoRect, fill);
            PdfText.Draw(c, f.Heading, s.Initials, 44, photoRect.MidX, photoRect.MidY + 15,
                TealDeep, align: SKTextAlign.Center);
        }

        // The first name is trimmed to the frame width less 20 and centred 15 points above the
        // bottom edge.
        PdfText.Draw(c, f.BodyBold, Fit(f.BodyBold, s.FirstName, 12, r.Width - 20), 12,
            r.MidX, r.Bottom - 15, Ink, align: SKTextAlign.Center);

        // A strip of tape at a slight angle across the top edge.
        c.Save();
        // Tape rotates 16 degrees against the clock about a point on the frame's top edge, inside
        // the frame's own rotation.
        c.RotateDegrees(-16, r.Left + 79, r.Top);
        using (var tape = Fill(new SKColor(0xCCFDEFCC)))
            c.DrawRect(new SKRect(r.Left + 49, r.Top - 10, r.Left + 49 + 60, r.Top - 10 + 17), tape);
        c.Restore();

        // Matches the Save at the start of the method.
        c.Restore();
    }

    /// <summary>The greeting in the wave band, right of the photo: "Hi, I'm …", then the full name
    /// when it says more than the first name.</summary>
    private static void DrawGreeting(SKCanvas c, AboutMeSheet s, Fonts f)
    {
        // Same 319 point width as the chip rows, so greeting and chips share a right edge.
        var maxW = W - HeaderTextX - Margin;
        PdfText.Draw(c, f.Heading, Fit(f.Heading, Loc.T("about-me.hi", s.FirstName), 30, maxW), 30,
            HeaderTextX, 92, Cream, -0.3f);
        // The full name line is skipped when it equals the first name.
        if (s.Name != s.FirstName)
            PdfText.Draw(c, f.BodyBold, Fit(f.BodyBold, s.Name, 13, maxW), 13, HeaderTextX, 118, Cream);
    }

    private static void Chip(SKCanvas c, string text, float x, float y, float w, Fonts f)
    {
        // A 24 point tall pill; the 12 point corner radius makes fully round ends.
        var rect = new SKRect(x, y, x + w, y + 24);
        using (var fill = Fill(SKColors.White))
            c.DrawRoundRect(rect, 12, 12, fill);
        using (var edge = Stroke(new SKColor(0xFFC9D9D6), 1.3f))
            c.DrawRoundRect(rect, 12, 12, edge);
        // Text sits 13 points in, half of the 26 points of padding LayoutChips added to the width.
        PdfText.Draw(c, f.BodyBold, text, 10.5f, x + 13, y + 16, Ink);
    }

    /// <summary>A heading with a small teal wobbly underline beneath it.</summary>
    private static void SectionLabel(SKCanvas c, string text, bool star, float x, float y, Fonts f)
    {
        // The know-me heading gets a star and the care heading a filled heart, each 8 points in
        // from the heading's left.
        if (star)
        {
            Star(c, x + 8, y + 6, 8.5f, Butter.Edge);
        }
        else
        {
            Heart(c, x + 8, y + 6, 8, Peach.Edge, filled: true);
        }
        // The text starts 25 points in, past the icon; what Draw returns becomes the underline's
        // width argument.
        var end = PdfText.Draw(c, f.Heading, text, 16, x + 25, y + 12, Ink, -0.2f);
        // Wobbly underline: a gently curving teal stroke rather than straight.
        WobblyLine(c, x + 25, y + 19, end, Teal);
    }

    /// <summary>
    /// Draws one note card from its Placed record, using the size the body was wrapped at.
    /// </summary>
    private static void Note(SKCanvas c, Placed item, float size, Fonts f)
    {
        const float pad = 18;
        // The step picks the corner set, and the shadow below uses the same set so it matches the
        // card.
        var style = item.Step;
        var x = item.X;
        var w = item.Width;
        var h = item.Height;
        var rect = new SKRect(x, item.Y, x + w, item.Y + h);
        var rot = item.Tilt;
        c.Save();
        // Rotates about the card's centre so the tilt does not shift the card's position; Restore
        // at the end undoes it.
        c.RotateDegrees(rot, rect.MidX, rect.MidY);

        // A soft shadow: an offset copy drawn behind the card.
        using (var shadow = Fill(new SKColor(0, 0, 0, 18)))
            c.DrawPath(Uneven(new SKRect(rect.Left + 3, rect.Top + 4, rect.Right + 3, rect.Bottom + 4), style), shadow);

        // The card shape is filled first, then outlined in the tone's edge colour.
        using var card = Uneven(rect, style);
        using (var fill = Fill(item.Tone.Fill))
        using (var edge = Stroke(item.Tone.Edge, 1.3f))
        {
            c.DrawPath(card, fill);
            c.DrawPath(card, edge);
        }

        // The category label, then the body, every line advancing by the same
        // line height.
        var label = item.Item!.LabelUpper;
        // Chunks carried from an earlier page show a continued form of the label.
        if (item.Continued) label = Loc.T("about-me.pdf.label_continued", label);

        // The label is trimmed to the note's text width at 9 pt with 1.1 tracking, and drawn in
        // the edge colour darkened.
        PdfText.Draw(c, f.BodyBold, Fit(f.BodyBold, label, 9, NoteTextWidth(w), 1.1f), 9,
            x + pad, item.Y + 20, Darken(item.Tone.Edge), 1.1f);

        var lh = LineHeight(size);
        // First baseline: the 27 point note top plus about one text size, so the cap height sits
        // just under NoteTop.
        var baseline = item.Y + NoteTop + size * 0.98f;
        foreach (var line in item.Lines)
        {
            // Empty lines draw nothing but still advance one line height, keeping the height
            // NoteHeight gave.
            if (line.Length > 0) PdfText.Draw(c, f.Body, line, size, x + pad, baseline, Ink);
            baseline += lh;
        }

        // The doodle sits in a 22 point box 32 points in from the card's right edge, inside the 26
        // point strip NoteTextWidth keeps free.
        DrawDoodle(c, item.Tone.Doodle, rect.Right - 32, item.Y + 9, 22, item.Tone.Edge);

        c.Restore();
    }

    private static void EmergencyCard(SKCanvas c, AboutMeSheet s, float y, Fonts f)
    {
        // Recomputes the height from the sheet so it matches what layout reserved.
        var h = EmergencyHeight(s);
        var rect = new SKRect(Margin, y, W - Margin, y + h);
        using (var shadow = Fill(new SKColor(0, 0, 0, 16)))
            c.DrawRoundRect(new SKRect(rect.Left + 2, rect.Top + 3, rect.Right + 2, rect.Bottom + 3), 16, 16, shadow);
        using (var fill = Fill(SKColors.White))
            c.DrawRoundRect(rect, 16, 16, fill);
        using (var edge = Stroke(Teal, 1.6f)) c.DrawRoundRect(rect, 16, 16, edge);
        // A strong teal left edge.
        c.Save(); c.ClipRect(new SKRect(rect.Left, rect.Top, rect.Left + 7, rect.Bottom), SKClipOperation.Intersect, true);
        using (var band = Fill(Teal)) c.DrawRoundRect(rect, 16, 16, band);
        c.Restore();

        // Text starts 26 points into the card, and textW keeps 70 points free on the right for the
        // phone doodle.
        const float textX = Margin + 26f;
        var textW = rect.Width - 26 - 70;
        // The eyebrow is upper-cased with the app's culture and drawn small and tracked.
        PdfText.Draw(c, f.BodyBold, Loc.T("about-me.emergency.eyebrow").ToUpper(Formats.Culture), 8.5f,
            textX, y + 20, Teal, 1.2f);
        if (s.EmergencyPhone is { } phone)
            PdfText.Draw(c, f.Heading, Fit(f.Heading, phone, 21, textW), 21,
                textX, y + 44, Ink);
        // With no phone, the name moves up to where the phone would be.
        if (s.EmergencyName is { } name)
            PdfText.Draw(c, f.Body, Fit(f.Body, name, 11.5f, textW), 11.5f,
                textX, s.EmergencyPhone is null ? y + 42 : y + 61, InkSoft);

        // A small wobbly phone sketch at the card's right.
        PhoneDoodle(c, rect.Right - 46, y + (h - 28) / 2, 28, Teal);
    }

    private static void BareCard(SKCanvas c, string text, float y, Fonts f)
    {
        // Fixed 84 point height, matching what TryOnePage reserves for it.
        var rect = new SKRect(Margin, y, W - Margin, y + 84);
        using (var fill = Fill(new SKColor(0xFFF3EEE4)))
            c.DrawRoundRect(rect, 18, 18, fill);
        using (var edge = Stroke(new SKColor(0xFFCFC6B6), 1.4f))
        {
            // The dashed outline marks the card as empty space.
            edge.PathEffect = SKPathEffect.CreateDash([4, 4], 0);
            c.DrawRoundRect(rect, 18, 18, edge);
        }
        var line = rect.Top + 30;
        // At most three wrapped lines, 17 points apart from a first baseline 30 points down, fit
        // in the 84 point card.
        foreach (var l in PdfText.Wrap(f.Body, text, 12, rect.Width - 40).Take(3))
        {
            PdfText.Draw(c, f.Body, l, 12, rect.Left + 20, line, InkSoft);
            line += 17;
        }
    }

    private static void Footer(SKCanvas c, AboutMeSheet s, int index, int pages, Fonts f)
    {
        // The baseline is 32 points below FooterTop, with the dashed rule 20 points above it.
        var baseline = FooterTop + 32;
        using (var rule = Stroke(Rule, 1.2f))
        {
            rule.PathEffect = SKPathEffect.CreateDash([4, 4], 0);
            c.DrawLine(Margin, baseline - 20, W - Margin, baseline - 20, rule);
        }

        // Three items along one baseline: captured date on the left, confidentiality note centred,
        // page label on the right.
        PdfText.Draw(c, f.Body, AboutMeFormat.Captured(s.CapturedAt), 8.5f, Margin, baseline, InkSoft);
        PdfText.Draw(c, f.Body, Loc.T("about-me.pdf.confidential"), 8.5f, W / 2, baseline,
            InkSoft, align: SKTextAlign.Center);

        // A page number only when there is more than one page.
        var page = pages > 1 ? Loc.T("about-me.pdf.page_of", index + 1, pages) : "Re:Link Hub";
        // On a single page, a fixed label takes the page-number slot; otherwise it reads as page
        // index + 1 of pages.
        PdfText.Draw(c, f.BodyBold, page, 8.5f, W - Margin, baseline, Teal, align: SKTextAlign.Right);
    }

    // ------------------------------------------------------------ primitives

    /// <summary>A rounded rectangle with an unequal corner set (blob shape).</summary>
    private static SKPath Uneven(SKRect r, int step)
    {
        // Four corner sets, each a rotation of the same four radii, so neighbouring notes have
        // different shapes.
        float[][] sets = [[16,22,14,20],[22,14,20,16],[20,16,22,14],[14,20,16,22]];
        // step % 4 picks the set: step 5 uses the second set, [22, 14, 20, 16].
        var radii = sets[step % sets.Length];
        var rr = new SKRoundRect();
        // Each corner gets equal x and y radii, so every corner is a circular arc.
        rr.SetRectRadii(r, [
            new SKPoint(radii[0], radii[0]), new SKPoint(radii[1], radii[1]),
            new SKPoint(radii[2], radii[2]), new SKPoint(radii[3], radii[3]),
        ]);
        // Returned to the caller, which owns and disposes the path.
        var p = new SKPath();
        p.AddRoundRect(rr);
        return p;
    }

    /// <summary>A tiny hand-sketched doodle stamped onto a note's corner.</summary>
    private static void DrawDoodle(SKCanvas c, Doodle doodle, float x, float y, float size, SKColor colour)
    {
        // Outline paint in the tone's colour and a white fill paint, shared by every doodle shape
        // below.
        using var edge = Stroke(colour, 1.5f);
        using var fill = Fill(SKColors.White);

        c.Save();
        c.Translate(x, y);
        // Doodle shapes are drawn in a 24 unit box and scaled to size; a 22 point doodle scales by
        // about 0.917.
        c.Scale(size / 24);
        switch (doodle)
        {
            case Doodle.Plaster:
                // The plaster is turned 28 degrees about the box centre, then its centre pad is
                // drawn upright after Restore.
                c.Save(); c.RotateDegrees(-28, 12, 12);
                var p = new SKRect(2.5f, 8.5f, 21.5f, 15.5f);
                c.DrawRoundRect(p, 3.5f, 3.5f, fill); c.DrawRoundRect(p, 3.5f, 3.5f, edge);
                c.Restore(); c.DrawCircle(12, 12, 2.6f, edge);
                break;
            case Doodle.Pill:
                c.Save(); c.RotateDegrees(-36, 12, 12);
                var pill = new SKRect(4, 9, 20, 15.5f);
                c.DrawRoundRect(pill, 3.25f, 3.25f, fill); c.DrawRoundRect(pill, 3.25f, 3.25f, edge);
                // A centre line splits the pill into two halves.
                c.DrawLine(12, 9, 12, 15.5f, edge);
                c.Restore();
                break;
            case Doodle.Cross:
                using (var stem = new SKPath())
                {
                    stem.AddRoundRect(new SKRoundRect(new SKRect(9, 3, 15, 21), 2, 2));
                    stem.AddRoundRect(new SKRoundRect(new SKRect(3, 9, 21, 15), 2, 2));
                    // Merges the two bars into one outline so no inner lines show; if Simplify
                    // returns null, the two overlapping bars are drawn as they are.
                    using var cross = stem.Simplify() ?? new SKPath(stem);
                    c.DrawPath(cross, fill); c.DrawPath(cross, edge);
                }
                break;
            case Doodle.Heart:
                // The heart is drawn as an outline over a white fill, like the other doodles.
                Heart(c, 12, 11, 9, colour, filled: false, white: fill);
                break;
            case Doodle.Cloud:
                using (var cloud = new SKPath())
                {
                    // Three cubic bumps from the lower left round to the lower right, then Close
                    // draws the flat base.
                    cloud.MoveTo(5, 16.5f);
                    cloud.CubicTo(1.5f, 16f, 1.8f, 9.4f, 5.5f, 8.5f);
                    cloud.CubicTo(6.6f, 3.6f, 13.6f, 2.9f, 15.4f, 7.3f);
                    cloud.CubicTo(20.5f, 6.6f, 22.2f, 15, 18.5f, 16.5f);
                    cloud.Close();
                    c.DrawPath(cloud, fill); c.DrawPath(cloud, edge);
                }
                break;
        }
        c.Restore();
    }

    /// <summary>A wobbly outline heart, or a filled one.</summary>
    private static void Heart(SKCanvas c, float cx, float cy, float size, SKColor colour, bool filled, SKPaint? white = null)
    {
        using var path = new SKPath();
        // Starts at the bottom tip, 0.8 * size below the centre; each cubic sweeps out one lobe
        // and meets the other at the notch, 0.3 * size above.
        path.MoveTo(cx, cy + size * 0.8f);
        path.CubicTo(cx - size * 1.55f, cy - size * 0.25f, cx - size * 0.5f, cy - size * 1.05f, cx, cy - size * 0.3f);
        path.CubicTo(cx + size * 0.5f, cy - size * 1.05f, cx + size * 1.55f, cy - size * 0.25f, cx, cy + size * 0.8f);
        path.Close();
        // Filled hearts use one fill in the given colour; outline hearts may be filled white
        // first, as doodles do.
        if (filled)
        {
            using var fill = Fill(colour);
            c.DrawPath(path, fill);
        }
        else
        {
            if (white is not null) c.DrawPath(path, white);
            using var edge = Stroke(colour, 1.5f);
            c.DrawPath(path, edge);
        }
    }

    private static void Star(SKCanvas c, float cx, float cy, float r, SKColor colour)
    {
        using var path = new SKPath();
        // Ten points alternate between the outer radius and 0.44 of it, 36 degrees apart, giving a
        // five-pointed star.
        for (var i = 0; i < 10; i++)
        {
            var rr = i % 2 == 0 ? r : r * 0.44f;
            // Starting at -90 degrees puts the first outer point straight up, since y grows
            // downward.
            var angle = (i * 36 - 90) * Math.PI / 180;
            var x = cx + (float)(rr * Math.Cos(angle));
            var y = cy + (float)(rr * Math.Sin(angle));
            if (i == 0) path.MoveTo(x, y); else path.LineTo(x, y);
        }
        path.Close();
        using var fill = Fill(colour);
        c.DrawPath(path, fill);
    }

    /// <summary>A tiny wobbly phone sketch — the rounded outline with a dot.</summary>
    private static void PhoneDoodle(SKCanvas c, float x, float y, float size, SKColor colour)
    {
        // A 24 unit phone body, speaker line and button dot, scaled to size like the note doodles.
        using var edge = Stroke(colour, 1.6f);
        using var speaker = Stroke(colour, 1.4f);
        using var fill = Fill(SKColors.White);
        using var dot = Fill(colour);
        c.Save();
        c.Translate(x, y);
        c.Scale(size / 24);
        var body = new SKRect(7, 2, 17, 22);
        c.DrawRoundRect(body, 3.4f, 3.4f, fill);
        c.DrawRoundRect(body, 3.4f, 3.4f, edge);
        c.DrawLine(10.4f, 5, 13.6f, 5, speaker);
        c.DrawCircle(12, 18.6f, 1.3f, dot);
        c.Restore();
    }

    /// <summary>A short wobbly underline curving under a section heading.</summary>
    private static void WobblyLine(SKCanvas c, float x, float y, float width, SKColor colour)
    {
        using var path = new SKPath();
        path.MoveTo(x, y);
        // Two quadratic curves dip and rise about 2 points around y over the given width, so the
        // line reads as hand drawn.
        path.QuadTo(x + width * 0.25f, y - 2.4f, x + width * 0.5f, y - 0.5f);
        path.QuadTo(x + width * 0.75f, y + 1.8f, x + width, y - 1.4f);
        using var edge = Stroke(colour, 2.6f);
        edge.StrokeCap = SKStrokeCap.Round;
        c.DrawPath(path, edge);
    }

    /// <summary>
    /// Each call returns a new paint that the caller disposes, which is why the drawing code wraps
    /// these in using.
    /// </summary>
    private static SKPaint Fill(SKColor colour) => new() { IsAntialias = true, Color = colour, Style = SKPaintStyle.Fill };
    private static SKPaint Stroke(SKColor colour, float width) => new()
    {
        IsAntialias = true, Color = colour, Style = SKPaintStyle.Stroke, StrokeWidth = width,
    };

    /// <summary>
    /// Scales each channel by 0.6 and truncates, with full opacity; a channel of 200 becomes 120.
    /// </summary>
    private static SKColor Darken(SKColor c) => new(
        (byte)(c.Red * 0.6f), (byte)(c.Green * 0.6f), (byte)(c.Blue * 0.6f), 255);

    /// <summary>Cuts text to a measured width, ending it with an ellipsis.</summary>
    private static string Fit(PdfFace face, string text, float size, float maxWidth, float tracking = 0)
    {
        // Text that already fits comes back unchanged, with no ellipsis.
        if (PdfText.Measure(face, text, size, tracking) <= maxWidth) return text;

        // Drops one character at a time until the text with an ellipsis fits, stopping at one
        // character; trailing spaces are trimmed before the ellipsis is added.
        var s = text;
        while (s.Length > 1 && PdfText.Measure(face, s + "…", size, tracking) > maxWidth) s = s[..^1];
        return s.TrimEnd() + "…";
    }

    /// <summary>Decodes the stored photo, or null when it cannot be drawn.</summary>
    private static SKImage? Decode(byte[]? jpeg)
    {
        // Null or empty data means no photo, and the polaroid falls back to initials.
        if (jpeg is null || jpeg.Length == 0) return null;
        // A decode failure is logged by exception type only and treated as no photo.
        try { return SKImage.FromEncodedData(jpeg); }
        catch (Exception e) { Log.Warn("about-me: photo not drawable: " + e.GetType().Name); return null; }
    }

    /// <summary>Centre-crops the source into the destination so no aspect is
    /// distorted — it fills the frame and takes what overflows.</summary>
    private static void DrawCover(SKCanvas c, SKImage img, SKRect dest)
    {
        // The larger of the two ratios makes the image cover the area. A 400 by 300 image into 138
        // by 134 scales by 0.447, so a 309 by 300 centre region is drawn and 45.5 pixels are cut
        // from each side.
        var scale = Math.Max(dest.Width / img.Width, dest.Height / img.Height);
        var srcW = dest.Width / scale;
        var srcH = dest.Height / scale;
        var src = new SKRect(
            (img.Width - srcW) / 2,
            (img.Height - srcH) / 2,
            (img.Width + srcW) / 2,
            (img.Height + srcH) / 2);
        // High filter quality is used because the photo is usually scaled down.
        using var paint = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.High };
        c.DrawImage(img, src, dest, paint);
    }

    // ----------------------------------------------------------- entry points

    public static byte[] Build(AboutMeSheet sheet, byte[]? photoJpeg)
    {
        // Layout runs once, and every page is then painted from this one plan.
        var plan = Plan(sheet);

        // The decoded image is disposed once the document has been serialised —
        // the backing JPEG bytes remain owned by the caller.
        using var photo = Decode(photoJpeg);
        using var stream = new MemoryStream();
        // Title, subject and creator text are set in the PDF metadata, with a 300 dpi raster
        // resolution and an encoding quality of 92.
        var meta = new SKDocumentPdfMetadata
        {
            Title = Loc.T("about-me.pdf.doc_title", sheet.Name),
            Subject = Loc.T("about-me.pdf.doc_subject"),
            Creator = "Re:Link Hub",
            Producer = "Re:Link Hub",
            Creation = DateTime.Now,
            Modified = DateTime.Now,
            RasterDpi = 300,
            EncodingQuality = 92,
        };

        // Each page is begun at A4 size, painted by DrawPage, then ended, in plan order.
        using (var document = SKDocument.CreatePdf(stream, meta)!)
        {
            for (var i = 0; i < plan.Pages.Count; i++)
            {
                DrawPage(document.BeginPage(W, H), plan, i, photo);
                document.EndPage();
            }
            // Closing finishes the PDF into the stream before the bytes are copied out.
            document.Close();
        }

        // Copies the finished PDF into a new byte array for the caller.
        return stream.ToArray();
    }

    /// <summary>What the page prints like, as a PNG, for the parent's preview.</summary>
    public static byte[] RenderPng(AboutMeSheet sheet, byte[]? photoJpeg, float scale, int page = 0)
    {
        // Runs the same layout as Build, so the preview page matches the printed one.
        var plan = Plan(sheet);
        using var photo = Decode(photoJpeg);
        // Pixel size is the A4 point size times scale, rounded up; a scale of 2 gives 1190 by
        // 1684.
        using var surface = SKSurface.Create(new SKImageInfo(
            (int)Math.Ceiling(W * scale), (int)Math.Ceiling(H * scale), SKColorType.Rgba8888, SKAlphaType.Premul))!;
        var c = surface.Canvas;
        c.Clear(Paper);
        // Scaling the canvas lets DrawPage keep working in points.
        c.Scale(scale);
        // Out-of-range page numbers are clamped to the first or last page of the plan.
        DrawPage(c, plan, Math.Clamp(page, 0, plan.Pages.Count - 1), photo);
        c.Flush();
        using var image = surface.Snapshot();
        // Encodes the snapshot as PNG and returns its bytes.
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// Runs the full layout just to count its pages, so the result matches what Build would
    /// produce.
    /// </summary>
    public static int PageCount(AboutMeSheet sheet) => Plan(sheet).Pages.Count;
}
