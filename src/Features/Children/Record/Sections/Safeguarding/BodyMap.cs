using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Safeguarding;

/// <summary>
/// A drawn figure — a head, a torso widening through the hips, two arms, two legs — with marked
/// points laid over it.
/// <para/>
/// Points are accepted un-ordered and mapped as-is, clamped to the area.
/// The caller matches left-right registration; this control does not interpret anatomy.
/// </summary>
public sealed class BodyMap : Control
{
    /// <summary>Width over height of the whole figure, head above toes.</summary>
    public const double Aspect = 0.5;

    /// <summary>
    /// Each point is a fraction of the control's width and height, not of the figure box. Values
    /// outside 0..1 are pinned to the edge.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<BodyPoint>?> PointsProperty =
        AvaloniaProperty.Register<BodyMap, IReadOnlyList<BodyPoint>?>(nameof(Points));

    public static readonly StyledProperty<IBrush?> InkProperty =
        AvaloniaProperty.Register<BodyMap, IBrush?>(nameof(Ink));

    public static readonly StyledProperty<IBrush?> PaperProperty =
        AvaloniaProperty.Register<BodyMap, IBrush?>(nameof(Paper));

    public static readonly StyledProperty<IBrush?> EdgeProperty =
        AvaloniaProperty.Register<BodyMap, IBrush?>(nameof(Edge));

    public static readonly StyledProperty<IBrush?> MarkProperty =
        AvaloniaProperty.Register<BodyMap, IBrush?>(nameof(Mark));

    public static readonly StyledProperty<double> RadiusProperty =
        AvaloniaProperty.Register<BodyMap, double>(nameof(Radius), 16);

    /// <summary>The paper card behind the figure. Clear it to lay the drawing over another surface.</summary>
    public static readonly StyledProperty<bool> ShowBoxProperty =
        AvaloniaProperty.Register<BodyMap, bool>(nameof(ShowBox), true);

    static BodyMap()
    {
        // Only assigning a new value redraws the control. Changing the items inside the same
        // Points list does not.
        AffectsRender<BodyMap>(
            PointsProperty, InkProperty, PaperProperty, EdgeProperty, MarkProperty, RadiusProperty,
            ShowBoxProperty);
    }

    public IReadOnlyList<BodyPoint>? Points { get => GetValue(PointsProperty); set => SetValue(PointsProperty, value); }
    public IBrush? Ink      { get => GetValue(InkProperty);      set => SetValue(InkProperty, value); }
    public IBrush? Paper    { get => GetValue(PaperProperty);    set => SetValue(PaperProperty, value); }
    public IBrush? Edge     { get => GetValue(EdgeProperty);     set => SetValue(EdgeProperty, value); }
    public IBrush? Mark     { get => GetValue(MarkProperty);     set => SetValue(MarkProperty, value); }
    public double Radius    { get => GetValue(RadiusProperty);   set => SetValue(RadiusProperty, value); }
    public bool ShowBox     { get => GetValue(ShowBoxProperty);  set => SetValue(ShowBoxProperty, value); }

    protected override Size MeasureOverride(Size availableSize) => Fit(availableSize);
    protected override Size ArrangeOverride(Size finalSize) => Fit(finalSize);

    /// <summary>The largest box of the figure's own 1:2 ratio that fits, so the shoulders are
    /// never squeezed. With no constraint at all it picks 140 x 280, a legible default.</summary>
    private static Size Fit(Size room)
    {
        var w = room.Width;
        var h = room.Height;
        if (double.IsInfinity(w) && double.IsInfinity(h)) return new Size(140, 280);
        // Width-bound when the height allows twice the width. For example, 300 x 800 gives 300 x
        // 600, while 300 x 400 falls through to 200 x 400.
        if (double.IsInfinity(h) || (!double.IsInfinity(w) && w / Aspect <= h)) return new Size(w, w / Aspect);
        // Also reached when only the width is unconstrained, so the height alone sets the size.
        return new Size(h * Aspect, h);
    }

    public override void Render(DrawingContext context)
    {
        var size = Bounds.Size;
        if (size.Width <= 0 || size.Height <= 0) return;

        // Brushes reduce to plain colours. Missing or non-solid brushes fall back to transparent
        // paper, gray ink and an IndianRed mark.
        var paper = Solid(Paper, Colors.Transparent);
        var ink   = Solid(Ink, Colors.Gray);
        var mark  = Solid(Mark, Colors.IndianRed);

        // Strokes and marks scale against a 160-wide reference, so the figure keeps one weight
        // at every size a caller may give it.
        var sizeMul = Math.Min(size.Width, size.Height * Aspect) / 160.0;
        var frame = new Rect(size);

        if (ShowBox)
            context.DrawRectangle(new SolidColorBrush(paper),
                Edge is { } ed ? new Pen(ed, 1) : null,
                frame.Deflate(0.5), Radius, Radius);

        // Stroke and fill are ink laid over paper at 80% and 7%, so the figure follows whatever
        // paper colour is set.
        var stroke = Blend(ink, paper, 0.80);
        var fill = Blend(ink, paper, 0.07);
        // At 140 x 280 the scale is 140 / 160 = 0.875, giving a stroke of 1.75. Below about 88
        // wide the 1.1 floor takes over.
        var strokeW = Math.Max(1.1, 2.0 * sizeMul);
        var parts = PartsFor(size);

        // One pass for the linework, then the flat interior on top, which keeps the limb joints clean.
        var strokePen = new Pen(new SolidColorBrush(stroke), strokeW * 2, lineJoin: PenLineJoin.Round);
        // The pen is twice the wanted width because it is centred on each outline. Over opaque
        // paper the fill drawn next covers its inner half, leaving strokeW showing outside.
        foreach (var part in parts) context.DrawGeometry(null, strokePen, part);

        var fillBrush = new SolidColorBrush(fill);
        foreach (var part in parts) context.DrawGeometry(fillBrush, null, part);

        // Each point is drawn as a halo, a ring and a dot, in the order the points arrived.
        var points = Points;
        if (points is not { Count: > 0 }) return;

        // At a scale of 1 the halo, ring and dot have radii of 21, 13 and 8. The floors keep marks
        // visible on small maps.
        var haloR = Math.Max(4.0, 21 * sizeMul);
        var ringR = Math.Max(3.0, 13 * sizeMul);
        var dotR = Math.Max(2.2, 8 * sizeMul);
        var haloBrush = new SolidColorBrush(mark, 0.16);
        var ringBrush = new SolidColorBrush(mark, 0.34);
        var dotBrush = new SolidColorBrush(mark);

        foreach (var point in points)
        {
            var at = new Point(
                Math.Clamp(point.X, 0, 1) * size.Width,
                Math.Clamp(point.Y, 0, 1) * size.Height);
            context.DrawEllipse(haloBrush, null, at, haloR, haloR);
            context.DrawEllipse(ringBrush, null, at, ringR, ringR);
            context.DrawEllipse(dotBrush, null, at, dotR, dotR);
        }
    }

    /// <summary>A solid brush's colour with its opacity folded in; any other brush gives the fallback.</summary>
    private static Color Solid(IBrush? brush, Color fallback) =>
        brush is ISolidColorBrush s
            ? Color.FromArgb((byte)Math.Round(s.Color.A * s.Opacity), s.Color.R, s.Color.G, s.Color.B)
            : fallback;

    /// <summary>
    /// Mixes top over under by alpha. Over transparent paper it keeps top's colour with alpha as
    /// its opacity, so 0.80 gives 204. Otherwise the result is always opaque.
    /// </summary>
    private static Color Blend(Color top, Color under, double alpha)
    {
        byte Mix(byte a, byte b) => (byte)Math.Round(a * alpha + b * (1 - alpha));
        if (under.A == 0) return Color.FromArgb((byte)Math.Round(255 * alpha), top.R, top.G, top.B);
        return Color.FromRgb(Mix(top.R, under.R), Mix(top.G, under.G), Mix(top.B, under.B));
    }

    // ───── outline: blobs + tapered limbs ─────

    private Size _builtFor;
    private List<Geometry>? _parts;

    private List<Geometry> PartsFor(Size size)
    {
        // The outline depends only on the size, so the same geometry list is reused until the size
        // changes.
        if (_parts is not null && _builtFor == size) return _parts;
        _builtFor = size;
        return _parts = BuildOutline(size);
    }

    private static List<Geometry> BuildOutline(Size size)
    {
        var parts = new List<Geometry>();

        // A capsule-limb standing figure, centred in the area. Fractions of the figure's own box.
        var fw = Math.Min(size.Width, size.Height / 2.0);
        // The figure box keeps a 1:2 ratio and is centred. For 300 x 400, fw is 200, fh is 400,
        // and the box starts 50 in from the left.
        var fh = fw * 2.0;
        var ox = (size.Width - fw) / 2.0;
        var oy = (size.Height - fh) / 2.0;
        double Px(double fx) => ox + fx * fw;
        double Py(double fy) => oy + fy * fh;
        // Radii are fractions of the figure width, so at fw 200 the head at 0.145 has radius 29.
        double R(double fr) => fr * fw;

        void Blob(double fx, double fy, double fr)
        {
            var r = R(fr);
            parts.Add(new EllipseGeometry(new Rect(Px(fx) - r, Py(fy) - r, r * 2, r * 2)));
        }

        // A limb is a capsule: a circle at each end, joined by a rectangle of the same half-width.
        void Limb(double fx1, double fy1, double fx2, double fy2, double fr)
        {
            Blob(fx1, fy1, fr);
            Blob(fx2, fy2, fr);
            var x1 = Px(fx1);
            var y1 = Py(fy1);
            var x2 = Px(fx2);
            var y2 = Py(fy2);
            var rr = R(fr);
            var dx = x2 - x1;
            var dy = y2 - y1;
            var len = Math.Sqrt(dx * dx + dy * dy);
            // With both ends at one point there is no direction, so only the end circles are kept.
            if (len <= 0.0001) return;
            // (nx, ny) is the segment's unit normal scaled to the radius, which places the
            // rectangle's two long sides.
            var nx = -dy / len * rr;
            var ny = dx / len * rr;
            var corridor = new StreamGeometry();
            using (var g = corridor.Open())
            {
                g.BeginFigure(new Point(x1 + nx, y1 + ny), true);
                g.LineTo(new Point(x2 + nx, y2 + ny));
                g.LineTo(new Point(x2 - nx, y2 - ny));
                g.LineTo(new Point(x1 - nx, y1 - ny));
                g.EndFigure(true);
            }
            parts.Add(corridor);
        }

        // A zero-width area gives an empty outline.
        if (fw <= 0) return parts;

        // head, neck, shoulders and trunk
        Blob(0.50, 0.088, 0.145);  // head
        Limb(0.50, 0.112, 0.50, 0.142, 0.058);  // neck
        Limb(0.34, 0.172, 0.66, 0.172, 0.062);  // shoulders
        Limb(0.50, 0.180, 0.50, 0.250, 0.168);  // chest
        Limb(0.50, 0.250, 0.50, 0.318, 0.142);  // waist
        Limb(0.50, 0.318, 0.50, 0.352, 0.158);  // hips
        // arms and legs mirrored about the midline, arms drawn before the legs
        var sides = new double[] { -1, 1 };
        for (var s = 0; s < sides.Length; s++)
        {
            var side = sides[s];
            // Reflects across the midline: on the side -1 pass, 0.355 becomes 0.645.
            double Mx(double fx) => 0.5 + side * (fx - 0.5);
            Limb(Mx(0.355), 0.192, Mx(0.205), 0.300, 0.058);  // upper arm
            Limb(Mx(0.205), 0.300, Mx(0.135), 0.428, 0.050);  // forearm
            Blob(Mx(0.125), 0.452, 0.054);                    // hand
            Limb(Mx(0.412), 0.348, Mx(0.388), 0.62, 0.088);   // thigh
            Limb(Mx(0.388), 0.620, Mx(0.378), 0.880, 0.066);  // shin
            Blob(Mx(0.372), 0.915, 0.070);                    // foot
        }

        return parts;
    }
}
