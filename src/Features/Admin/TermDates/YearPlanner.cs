using System;
using System.Collections.Generic;
using System.Globalization;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ZalvoVo.Desktop.Features.Admin.TermDates
{
    /// <summary>
    /// Whole academic year on one canvas — months down, days across. Every term
    /// edit needs <b>the rest</b> of the year visible (does this hol overlap the
    /// next term? how long is this half-term really? where does this PD land
    /// against a deadline?). A list can never show that.
    ///
    /// <para>Drawn, not composed: one render, everything recomputed per frame.
    /// There are only <c>12 × 31</c> cells; readability matters, throughput
    /// doesn't.</para>
    ///
    /// <para>The layout rule: the cell width is <c>(width − labelWidth) / 31</c>,
    /// so the grid fills the card whatever the window size. Height is fixed at
    /// 12 rows. Below 16px a cell has no room for a letter; the colour is the
    /// part of the meaning that must survive first.</para>
    /// </summary>
    public sealed class YearPlanner : Control
    {
        /// <summary>
        /// Calendar year in which the academic year starts: row 0 is September of Year and row 4 is
        /// January of Year + 1. A value of 0 or less draws nothing and hits nothing.
        /// </summary>
        public static readonly StyledProperty<int> YearProperty =
            AvaloniaProperty.Register<YearPlanner, int>(nameof(Year));
        /// <summary>
        /// A null list counts as empty. When terms overlap, the first term in list order that
        /// contains a day decides its kind.
        /// </summary>
        public static readonly StyledProperty<IReadOnlyList<TermItem>> TermsProperty =
            AvaloniaProperty.Register<YearPlanner, IReadOnlyList<TermItem>>(nameof(Terms));
        /// <summary>
        /// <see cref="Avalonia.Data.BindingMode.TwoWay"/>: clicking a day selects
        /// its term and writes it back to the page.
        /// </summary>
        public static readonly StyledProperty<TermItem?> SelectedTermProperty =
            AvaloniaProperty.Register<YearPlanner, TermItem?>(
                nameof(SelectedTerm),
                null,
                false,
                global::Avalonia.Data.BindingMode.TwoWay);

        /// <summary>
        /// Width of the month label column. Day columns start at this x in both Render and TryHit.
        /// </summary>
        const double LabelWidth = 64;
        const double HeaderHeight = 22;
        /// <summary>
        /// Each cell is RowHeight − 2 × Gap = 22px tall, so a gap shows between month rows.
        /// </summary>
        const double RowHeight = 26;
        const double Gap = 2;
        DateOnly? _hover;

        static YearPlanner()
        {
            // Only setting a new value repaints. Changing the Terms list in place keeps the same
            // property value and does not redraw.
            AffectsRender<YearPlanner>(YearProperty, TermsProperty, SelectedTermProperty);
        }

        /// <summary>
        /// The brushes are looked up in Render, so a theme or resource change
        /// must repaint the canvas, or it stays in the old theme.
        /// </summary>
        public YearPlanner()
        {
            Cursor = new Cursor(StandardCursorType.Hand);
            ResourcesChanged += (_, _) => InvalidateVisual();
            ActualThemeVariantChanged += (_, _) => InvalidateVisual();
        }

        public int Year
        {
            get => GetValue(YearProperty);
            set => SetValue(YearProperty, value);
        }

        public IReadOnlyList<TermItem> Terms
        {
            get => GetValue(TermsProperty);
            set => SetValue(TermsProperty, value);
        }

        public TermItem? SelectedTerm
        {
            get => GetValue(SelectedTermProperty);
            set => SetValue(SelectedTermProperty, value);
        }

        /// <summary>
        /// An unbounded width, as inside a horizontal scroll, falls back to 900. The height is
        /// always 22 + 26 × 12 = 334.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
            => new(double.IsInfinity(availableSize.Width) ? 900 : availableSize.Width,
                   HeaderHeight + RowHeight * 12);

        /// <summary>September first, the academic year's left edge</summary>
        DateOnly MonthStart(int row) => new DateOnly(Year, 9, 1).AddMonths(row);

        /// <summary>
        /// At 900px wide a cell is (900 − 64) / 31 ≈ 26.97. Letters need at least 560px, where the
        /// width is exactly 16. Below 374px the floor of 10 makes the grid run past the right edge.
        /// </summary>
        double CellWidth => Math.Max(10, (Bounds.Width - LabelWidth) / 31);

        /// <summary>
        /// Uses the fallback when the key is missing or the resource is not a brush.
        /// </summary>
        IBrush Brush(string key, IBrush fallback)
        {
            if (this.TryFindResource(key, ActualThemeVariant, out var v) && v is IBrush b)
                return b;
            return fallback;
        }

        /// <summary>A tint, i.e. the brand colour at alpha</summary>
        static IBrush Alpha(IBrush b, double a)
            => b is ISolidColorBrush s ? new ImmutableSolidColorBrush(s.Color, a) : b;

        /// <summary>
        /// The shared body font from the theme resources, or the default font
        /// when there is none.
        /// </summary>
        Typeface Face
        {
            get
            {
                if (this.TryFindResource("BodyFont", ActualThemeVariant, out var v)
                    && v is FontFamily f)
                    return new Typeface(f);
                return new Typeface(FontFamily.Default);
            }
        }

        FormattedText Text(string s, double size, IBrush brush, FontWeight weight = FontWeight.Normal)
            => new(s, Formats.Culture, FlowDirection.LeftToRight,
                   new Typeface(Face.FontFamily, FontStyle.Normal, weight), size, brush);

        /// <summary>What kind of day this date is on, and which term says so</summary>
        public DayKind KindOf(DateOnly d, out TermItem? term)
        {
            term = null;
            // A day outside every term is a weekend or a holiday, never teaching.
            foreach (var t in Terms ?? Array.Empty<TermItem>())
            {
                if (t.Contains(d)) { term = t; return t.KindOf(d); }
            }
            return TermMath.IsWeekend(d) ? DayKind.Weekend : DayKind.Holiday;
        }

        public override void Render(DrawingContext ctx)
        {
            base.Render(ctx);
            // An unset int is 0, and DateOnly rejects year 0.
            if (Year <= 0) return;
            var teal = Brush("TealBrush", Brushes.Teal);
            var tealStrong = Brush("TealBrightBrush", Brushes.Teal);
            var warn = Brush("WarnBrush", Brushes.Orange);
            var err = Brush("ErrBrush", Brushes.IndianRed);
            var edge = Brush("EdgeSoftBrush", Brushes.Gray);
            var dim = Brush("DimBrush", Brushes.Gray);
            var faint = Brush("FaintBrush", Brushes.Gray);
            var onTeal = Brush("OnTealBrush", Brushes.White);

            var teachFill = Alpha(teal, 0.30);
            var teachEdge = Alpha(teal, 0.95);
            var halfFill = Alpha(warn, 0.40);
            var pdFill = Alpha(err, 0.55);
            var offFill = Alpha(edge, 0.55);
            var slashFill = Alpha(edge, 0.08);
            var todayPen = new Pen(tealStrong, 2);

            var cw = CellWidth;
            var today = TermMath.TodayDate;

            for (int d = 1; d <= 31; d++)
            {
                var t = Text(d.ToString(CultureInfo.InvariantCulture), 10, faint);
                // Centres the number in its column, using the same x origin as the cells below.
                var x = LabelWidth + (d - 1) * cw + (cw - t.Width) / 2;
                ctx.DrawText(t, new Point(x, HeaderHeight / 2 - t.Height / 2 - 2));
            }

            for (int row = 0; row < 12; row++)
            {
                var ms = MonthStart(row);
                var y = HeaderHeight + row * RowHeight;
                // the year only where it changes: the first row and January
                var label = ms.ToString("MMM", Formats.Culture) + (row == 0 || ms.Month == 1 ? $" {ms.Year % 100:00}" : "");
                // With the 2-digit year this gives labels like "Sep 24" and "Jan 25".
                var lt = Text(label, 12, dim, FontWeight.SemiBold);
                ctx.DrawText(lt, new Point(0, y + (RowHeight - Gap - lt.Height) / 2));

                var days = DateTime.DaysInMonth(ms.Year, ms.Month);
                for (int d = 1; d <= days; d++)
                {
                    var date = new DateOnly(ms.Year, ms.Month, d);
                    var kind = KindOf(date, out var term);
                    // Selection is matched by reference, so an equal but rebuilt TermItem does not
                    // show as selected.
                    var isSel = term != null && ReferenceEquals(term, SelectedTerm);

                    // Only the selected term's teaching days change colour. Its half-term and PD
                    // days keep their usual fill.
                    IBrush fill = kind switch
                    {
                        DayKind.Teaching => isSel ? teachEdge : teachFill,
                        DayKind.HalfTerm => halfFill,
                        DayKind.PdDay => pdFill,
                        DayKind.Weekend => offFill,
                        _ => slashFill
                    };
                    // Inset 1px on each side so neighbouring days stay apart.
                    var r = new Rect(LabelWidth + (d - 1) * cw + 1, y + 1, cw - 2, RowHeight - 2 * Gap);
                    ctx.DrawRectangle(fill, null, r, 3, 3);

                    if (cw >= 16)
                    {
                        // First character of the short weekday name.
                        var letter = Formats.Weekday(date, true)[..1];
                        IBrush lb = kind switch
                        {
                            DayKind.Teaching => isSel ? onTeal : dim,
                            DayKind.Weekend or DayKind.Holiday => dim,
                            _ => faint
                        };
                        var lt2 = Text(letter, 10, lb);
                        ctx.DrawText(lt2, new Point(r.X + (r.Width - lt2.Width) / 2, r.Y + (r.Height - lt2.Height) / 2));
                    }

                    // Drawn last so the outline sits over the fill and letter. Deflating by 1
                    // keeps the 2px pen inside the cell.
                    if (date == today)
                        ctx.DrawRectangle(null, todayPen, r.Deflate(1), 3, 3);
                }
            }
        }

        /// <summary>
        /// Inverse of the Render layout. Rows use the full RowHeight, so the gap below a row hits
        /// that row. Columns past the month's last day, such as the 31st in November, hit nothing.
        /// </summary>
        bool TryHit(Point p, out DateOnly date)
        {
            date = default;
            if (Year <= 0 || p.X < LabelWidth || p.Y < HeaderHeight) return false;
            var row = (int)((p.Y - HeaderHeight) / RowHeight);
            var d = (int)((p.X - LabelWidth) / CellWidth) + 1;
            if (row < 0 || row > 11 || d < 1) return false;
            var ms = MonthStart(row);
            if (d > DateTime.DaysInMonth(ms.Year, ms.Month)) return false;
            date = new DateOnly(ms.Year, ms.Month, d);
            return true;
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            if (!TryHit(e.GetPosition(this), out var date))
            {
                _hover = null;
                ToolTip.SetIsOpen(this, false);
                return;
            }
            // Same day as before: the tip is not rebuilt on every pixel of movement.
            if (_hover == date) return;
            _hover = date;
            var kind = KindOf(date, out var term);
            var kindText = kind switch
            {
                DayKind.Teaching => Loc.T("admin-term-dates.kind.teaching"),
                DayKind.HalfTerm => Loc.T("admin-term-dates.kind.half_term"),
                DayKind.PdDay => Loc.T("admin-term-dates.kind.pd"),
                DayKind.Weekend => Loc.T("admin-term-dates.kind.weekend"),
                _ => Loc.T("admin-term-dates.kind.holiday")
            };
            // close before reopen, otherwise the tip drags behind the pointer
            // until mouse-still, because ToolTip is measured on open only
            var tip = term == null
                ? $"{Formats.Weekday(date, false)} {Formats.Date(date)} · {kindText}"
                : $"{Formats.Weekday(date, false)} {Formats.Date(date)} · {term.Name} · {kindText}";
            ToolTip.SetTip(this, tip);
            ToolTip.SetIsOpen(this, false);
            ToolTip.SetIsOpen(this, true);
        }

        protected override void OnPointerExited(PointerEventArgs e)
        {
            base.OnPointerExited(e);
            // Cleared so that re-entering on the same day reopens the tip.
            _hover = null;
            ToolTip.SetIsOpen(this, false);
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            if (!TryHit(e.GetPosition(this), out var date)) return;
            // A click outside every term keeps the previous selection.
            KindOf(date, out var term);
            // a day outside every term selects nothing
            if (term != null) SelectedTerm = term;
        }
    }
}
