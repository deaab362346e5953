/*
 * Draws five labelled grid lines for the scores 1 to 5. When there are points, it places each one
 * by its day within From..To and its score, and the line breaks over missing days. Any change to
 * Points, From or To triggers a redraw, and brushes come from the app's theme resources with fixed
 * fallbacks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;

/// <summary>
/// The mood curve: one point per day between <see cref="From"/> and <see cref="To"/>, on the 1–5
/// scale. Days without a reading are gaps: the line breaks there instead of sinking.
/// </summary>
public sealed class MoodChart : Control
{
    public static readonly StyledProperty<IReadOnlyList<MoodPoint>?> PointsProperty =
        AvaloniaProperty.Register<MoodChart, IReadOnlyList<MoodPoint>?>(nameof(Points));

    public static readonly StyledProperty<DateOnly> FromProperty =
        AvaloniaProperty.Register<MoodChart, DateOnly>(nameof(From));

    public static readonly StyledProperty<DateOnly> ToProperty =
        AvaloniaProperty.Register<MoodChart, DateOnly>(nameof(To));

    /// <summary>
    /// Any change to these three properties triggers a redraw.
    /// </summary>
    static MoodChart() => AffectsRender<MoodChart>(PointsProperty, FromProperty, ToProperty);

    public IReadOnlyList<MoodPoint>? Points { get => GetValue(PointsProperty); set => SetValue(PointsProperty, value); }
    public DateOnly From { get => GetValue(FromProperty); set => SetValue(FromProperty, value); }
    public DateOnly To { get => GetValue(ToProperty); set => SetValue(ToProperty, value); }

    /// <summary>Room on the left for the scale's numbers.</summary>
    private const double Left = 28, Pad = 8;

    /// <summary>
    /// Looks the key up for the current theme variant. If it is missing or is not a brush, the
    /// fallback is used.
    /// </summary>
    private static IBrush Res(string key, IBrush fallback) =>
        Application.Current?.TryGetResource(key, Application.Current.ActualThemeVariant, out var v) == true && v is IBrush b ? b : fallback;

    public override void Render(DrawingContext context)
    {
        // The plot area left after the margins. If it is zero or negative, nothing is drawn at
        // all, not even the grid.
        var w = Bounds.Width - Left - Pad;
        var h = Bounds.Height - 2 * Pad;
        if (w <= 0 || h <= 0) return;

        var grid = new Pen(Res("EdgeSoftBrush", Brushes.LightGray), 1);
        var faint = Res("FaintBrush", Brushes.Gray);
        // Score 5 sits at the top (Pad) and 1 at the bottom (Pad + h), with scores clamped to the
        // scale. With h = 100, a score of 3 gives 8 + 2/4·100 = 58.
        double Y(double score) => Pad + (5 - Math.Clamp(score, 1, 5)) / 4 * h;
        for (var s = 1; s <= 5; s++)
        {
            context.DrawLine(grid, new Point(Left, Y(s)), new Point(Left + w, Y(s)));
            var label = new FormattedText(s.ToString(), System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, Typeface.Default, 11, faint);
            // The label is right-aligned 10 px left of the plot and vertically centred on its
            // line.
            context.DrawText(label, new Point(Left - 10 - label.Width, Y(s) - label.Height / 2));
        }

        if (Points is not { Count: > 0 } points) return;
        // Span is at least 1, so From equal to To does not divide by zero. Days outside the range
        // are clamped to the edges: with From 1 March and To 31 March the span is 30, and 16 March
        // lands halfway.
        var span = Math.Max(1, To.DayNumber - From.DayNumber);
        double X(DateOnly d) => Left + Math.Clamp((d.DayNumber - From.DayNumber) / (double)span, 0, 1) * w;

        var ink = Res("TealBrightBrush", Brushes.Teal);
        var line = new Pen(ink, 2);
        MoodPoint? prev = null;
        // Sorting by day makes the neighbour check compare consecutive readings.
        foreach (var p in points.OrderBy(p => p.Day))
        {
            // Only neighbouring days are joined; a missing day breaks the line.
            if (prev is not null && p.Day.DayNumber - prev.Day.DayNumber == 1)
                context.DrawLine(line, new Point(X(prev.Day), Y(prev.Score)), new Point(X(p.Day), Y(p.Score)));
            prev = p;
        }
        // Dots are drawn after the lines so they sit on top, and every point gets one, including
        // points on a day with no neighbour.
        foreach (var p in points)
            context.DrawEllipse(ink, null, new Point(X(p.Day), Y(p.Score)), 3, 3);
    }
}
