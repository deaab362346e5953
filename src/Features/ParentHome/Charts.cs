/*
 * Four small Avalonia chart controls are defined here: a ring of weighted slices, a mood
 * sparkline, a row of count bars and a pill-shaped progress strip. Each control registers its
 * styled properties with AffectsRender, so setting any of them schedules a repaint. Each Render
 * override reads the current property values and Bounds and draws straight onto the
 * DrawingContext; the ring, sparkline and bars return early on null, empty or zero-sized input.
 * Pens, brushes and geometries are rebuilt on every render and no state is kept between calls. The
 * sparkline's alpha helper is also used by the bars for their dimmed colour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace ZalvoVo.Desktop.Features.ParentHome;

/// <summary>
/// Value is a weight, not an angle: a slice's share of the ring is its Value divided by the sum of
/// all positive values.
/// </summary>
public sealed record ChartSlice(double Value, IBrush Brush);

/// <summary>A ring chart of weighted slices.</summary>
public sealed class RingChart : Control
{
    public static readonly StyledProperty<IReadOnlyList<ChartSlice>?> SlicesProperty =
        AvaloniaProperty.Register<RingChart, IReadOnlyList<ChartSlice>?>(nameof(Slices));

    /// <summary>
    /// Inner radius as a fraction of the outer radius; the default 0.72 leaves a band 28% of the
    /// outer radius wide.
    /// </summary>
    public static readonly StyledProperty<double> InnerRatioProperty =
        AvaloniaProperty.Register<RingChart, double>(nameof(InnerRatio), 0.72);

    static RingChart()
    {
        AffectsRender<RingChart>(SlicesProperty, InnerRatioProperty);
    }

    public IReadOnlyList<ChartSlice>? Slices
    {
        get => GetValue(SlicesProperty);
        set => SetValue(SlicesProperty, value);
    }

    public double InnerRatio
    {
        get => GetValue(InnerRatioProperty);
        set => SetValue(InnerRatioProperty, value);
    }

    public override void Render(DrawingContext ctx)
    {
        // Zero and negative slices are dropped before the sum is taken, so they neither draw nor
        // take up any angle.
        var slices = Slices?.Where(s => s.Value > 0).ToList();
        if (slices is null || slices.Count == 0) return;

        var diameter = Math.Min(Bounds.Width, Bounds.Height);
        if (diameter <= 0) return;

        var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
        var outer = diameter / 2;
        var inner = outer * InnerRatio;
        var stroke = outer - inner;
        // The pen is centred on the middle of the band so the stroke covers exactly inner to
        // outer; diameter 100 gives outer 50, inner 36, stroke 14 and radius 43.
        var radius = inner + stroke / 2;
        var total = slices.Sum(s => s.Value);
        // A 3-degree gap is split as half at each end of every slice; a lone slice gets no gap so
        // its circle closes.
        var gap = slices.Count > 1 ? 3 * Math.PI / 180 : 0; // small separation between slices

        // Starting at -π/2 puts the first slice at the top, and with y pointing down, growing
        // angles run clockwise.
        var start = -Math.PI / 2;
        foreach (var slice in slices)
        {
            var sweep = slice.Value / total * Math.PI * 2;
            var a0 = start + gap / 2;
            var a1 = start + sweep - gap / 2;
            // start advances by the full sweep before the skip check, so a slice narrower than the
            // gap still uses up its angle and the later slices keep their positions.
            start += sweep;
            if (a1 <= a0) continue;

            var pen = new Pen(slice.Brush, stroke);
            // A single slice is drawn as a whole ellipse because an arc from a point back to
            // itself would draw nothing.
            if (slices.Count == 1)
            {
                ctx.DrawEllipse(null, pen, center, radius, radius);
                continue;
            }

            var geometry = new StreamGeometry();
            using (var g = geometry.Open())
            {
                g.BeginFigure(new Point(center.X + radius * Math.Cos(a0), center.Y + radius * Math.Sin(a0)), false);
                g.ArcTo(
                    new Point(center.X + radius * Math.Cos(a1), center.Y + radius * Math.Sin(a1)),
                    new Size(radius, radius),
                    0,
                    a1 - a0 > Math.PI,
                    SweepDirection.Clockwise);
                g.EndFigure(false);
            }
            ctx.DrawGeometry(null, pen, geometry);
        }
    }
}

/// <summary>A small filled sparkline of progress points.</summary>
public sealed class Sparkline : Control
{
    /// <summary>
    /// Day is placed on a 0 to 13 scale and Mood on a 1 to 5 scale by Pt; values outside those
    /// ranges land outside the margin.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<(int Day, double Mood)>?> PointsProperty =
        AvaloniaProperty.Register<Sparkline, IReadOnlyList<(int, double)>?>(nameof(Points));

    public static readonly StyledProperty<Color> AccentProperty =
        AvaloniaProperty.Register<Sparkline, Color>(nameof(Accent), Colors.SteelBlue);

    static Sparkline()
    {
        AffectsRender<Sparkline>(PointsProperty, AccentProperty);
    }

    public IReadOnlyList<(int Day, double Mood)>? Points
    {
        get => GetValue(PointsProperty);
        set => SetValue(PointsProperty, value);
    }

    public Color Accent
    {
        get => GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }

    public override void Render(DrawingContext ctx)
    {
        var pts = Points;
        if (pts is null || pts.Count == 0 || Bounds.Width <= 0 || Bounds.Height <= 0) return;

        var w = Bounds.Width;
        var h = Bounds.Height;
        // School days 0 to 13 span the width and mood 1 to 5 spans the height, with a 4px margin.
        // Mood 5 sits at y = 4 and mood 1 at y = h - 4.
        Point Pt(int i, double s) => new(4 + i / 13.0 * (w - 8), 4 + (1 - (s - 1) / 4.0) * (h - 8));

        // Sorting by day is what lets the run split below compare each point only with the one
        // before it.
        var ordered = pts.OrderBy(p => p.Day).ToList();

        // Split into runs of consecutive days so missing days break the line.
        var runs = new List<List<(int Day, double Mood)>>();
        foreach (var p in ordered)
        {
            // Points arrive sorted by day, so only the previous point needs checking. A repeated
            // day starts a new run.
            if (runs.Count > 0 && runs[^1][^1].Day == p.Day - 1)
                runs[^1].Add(p);
            else
                runs.Add([p]);
        }

        // Relative units stretch the gradient over the filled area's own bounds, fading from 30%
        // to 2% alpha from top to bottom.
        var areaBrush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(WithAlpha(Accent, 0.30), 0),
                new GradientStop(WithAlpha(Accent, 0.02), 1)
            }
        };
        var line = new Pen(new SolidColorBrush(Accent), 2.2, lineCap: PenLineCap.Round)
        {
            LineJoin = PenLineJoin.Round
        };
        // The filled area drops to the mood-1 line rather than to the control's bottom edge.
        var baseline = Pt(0, 1).Y;

        foreach (var run in runs)
        {
            var pts2 = run.Select(p => Pt(p.Day, p.Mood)).ToList();
            // A run of one point cannot form a curve or an area, so it is drawn as a 2.5-pixel
            // dot.
            if (pts2.Count == 1)
            {
                ctx.DrawEllipse(new SolidColorBrush(Accent), null, pts2[0], 2.5, 2.5);
                continue;
            }

            var area = new StreamGeometry();
            using (var g = area.Open())
            {
                // The area figure starts on the baseline below the first point, rises to it,
                // follows the same curve, drops to the baseline below the last point and closes.
                g.BeginFigure(new Point(pts2[0].X, baseline), true);
                g.LineTo(pts2[0]);
                Curve(g, pts2);
                g.LineTo(new Point(pts2[^1].X, baseline));
                g.EndFigure(true);
            }
            ctx.DrawGeometry(areaBrush, null, area);

            // The line is drawn as a separate open figure so the baseline and the vertical edges
            // of the area get no outline.
            var stroke = new StreamGeometry();
            using (var g = stroke.Open())
            {
                g.BeginFigure(pts2[0], false);
                Curve(g, pts2);
                g.EndFigure(false);
            }
            ctx.DrawGeometry(null, line, stroke);
        }

        // The latest day gets a larger 3.4-pixel dot drawn last, on top of whatever its run drew.
        var last = ordered[^1];
        ctx.DrawEllipse(new SolidColorBrush(Accent), null, Pt(last.Day, last.Mood), 3.4, 3.4);
    }

    /// <summary>
    /// This turns a Catmull-Rom spline into Béziers: each control point is offset from its end by
    /// one sixth of the chord between the neighbours, and at either end the missing neighbour is
    /// the endpoint itself. For points (0,0), (10,10), (20,0), the first segment gets c1
    /// (1.67,1.67) and c2 (6.67,10). The caller must already have the figure at p[0].
    /// </summary>
    private static void Curve(StreamGeometryContext gc, List<Point> p)
    {
        for (var i = 0; i < p.Count - 1; i++)
        {
            var p0 = i > 0 ? p[i - 1] : p[i];
            var p1 = p[i];
            var p2 = p[i + 1];
            var p3 = i + 2 < p.Count ? p[i + 2] : p2;
            var c1 = new Point(p1.X + (p2.X - p0.X) / 6, p1.Y + (p2.Y - p0.Y) / 6);
            var c2 = new Point(p2.X - (p3.X - p1.X) / 6, p2.Y - (p3.Y - p1.Y) / 6);
            gc.CubicBezierTo(c1, c2, p2);
        }
    }

    /// <summary>
    /// The cast truncates, so 0.30 gives alpha 76, not 77.
    /// </summary>
    internal static Color WithAlpha(Color c, double a) =>
        Color.FromArgb((byte)Math.Clamp(a * 255.0, 0, 255), c.R, c.G, c.B);
}

/// <summary>A bar chart of counts with the last bar emphasised.</summary>
public sealed class WeekBars : Control
{
    public static readonly StyledProperty<IReadOnlyList<int>?> CountsProperty =
        AvaloniaProperty.Register<WeekBars, IReadOnlyList<int>?>(nameof(Counts));

    public static readonly StyledProperty<Color> AccentProperty =
        AvaloniaProperty.Register<WeekBars, Color>(nameof(Accent), Colors.SteelBlue);

    static WeekBars()
    {
        AffectsRender<WeekBars>(CountsProperty, AccentProperty);
    }

    public IReadOnlyList<int>? Counts
    {
        get => GetValue(CountsProperty);
        set => SetValue(CountsProperty, value);
    }

    public Color Accent
    {
        get => GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }

    public override void Render(DrawingContext ctx)
    {
        var counts = Counts;
        if (counts is null || counts.Count == 0 || Bounds.Width <= 0) return;

        // The floor of 1 stops an all-zero list from dividing by zero.
        var max = Math.Max(1, counts.Max());
        var slot = Bounds.Width / counts.Count;
        var barWidth = slot * 0.62;
        for (var i = 0; i < counts.Count; i++)
        {
            // Zero or negative counts become 0.25 and heights are at least 3, so every slot shows
            // a stub; with max 8 and height 40, a count of 2 gives 10 and a count of 0 gives 3.
            var value = Math.Max(counts[i], 0.25);
            var height = Math.Max(3, value / max * Bounds.Height);
            var x = i * slot + (slot - barWidth) / 2;
            // Only the last entry gets the full accent; the earlier bars use it at 30% alpha.
            var current = i == counts.Count - 1;
            var brush = new SolidColorBrush(current ? Accent : Sparkline.WithAlpha(Accent, 0.30));
            ctx.DrawRectangle(brush, null, new RoundedRect(new Rect(x, Bounds.Height - height, barWidth, height), 4));
        }
    }
}

/// <summary>A simple track-and-fill progress strip.</summary>
public sealed class ProgressTrack : Control
{
    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<ProgressTrack, double>(nameof(Value));

    public static readonly StyledProperty<IBrush?> TrackProperty =
        AvaloniaProperty.Register<ProgressTrack, IBrush?>(nameof(Track));

    public static readonly StyledProperty<IBrush?> FillProperty =
        AvaloniaProperty.Register<ProgressTrack, IBrush?>(nameof(Fill));

    static ProgressTrack()
    {
        AffectsRender<ProgressTrack>(ValueProperty, TrackProperty, FillProperty);
    }

    public double Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public IBrush? Track
    {
        get => GetValue(TrackProperty);
        set => SetValue(TrackProperty, value);
    }

    public IBrush? Fill
    {
        get => GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public override void Render(DrawingContext ctx)
    {
        var radius = Bounds.Height / 2;
        ctx.DrawRectangle(Track, null, new RoundedRect(new Rect(0, 0, Bounds.Width, Bounds.Height), radius));
        // Value is clamped to 0..1, and the fill is at least Height wide so even 0 shows a round
        // cap; width 200 and height 8 give 100 at 0.5 and 8 at 0.
        var w = Math.Max(Bounds.Height, Bounds.Width * Math.Clamp(Value, 0, 1));
        ctx.DrawRectangle(Fill, null, new RoundedRect(new Rect(0, 0, w, Bounds.Height), radius));
    }
}
