using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;

/// <summary>
/// Turns the emphasis a writer typed — pairs of asterisks — into runs, so the
/// stored text stays exactly what was typed and no consumer ever renders its
/// markers.
/// </summary>
public static class ObservationText
{
    /// <summary>
    /// The text as runs, with the emphasised ones flagged. An unclosed marker
    /// leaves its words bold through the end, and a text of nothing but markers
    /// has no runs.
    /// </summary>
    public static List<(string Text, bool Emphasis)> Runs(string? raw)
    {
        var runs = new List<(string Text, bool Emphasis)>();
        if (string.IsNullOrEmpty(raw)) return runs;

        var open = false;
        var buffer = new System.Text.StringBuilder();
        for (var i = 0; i < raw.Length; i++)
        {
            // Only a pair toggles emphasis. A lone asterisk is dropped, so "a*b" shows as "ab".
            if (raw[i] == '*' && i + 1 < raw.Length && raw[i + 1] == '*')
            {
                // The buffered text is flushed under the state it was typed in. Nothing between
                // two markers gives no run, so "****" yields none.
                if (buffer.Length > 0) { runs.Add((buffer.ToString(), open)); buffer.Clear(); }
                open = !open;
                i++;
            }
            else if (raw[i] != '*') buffer.Append(raw[i]);
        }
        // Text after an unclosed marker keeps open set, and so stays bold.
        if (buffer.Length > 0) runs.Add((buffer.ToString(), open));
        return runs;
    }

    /// <summary>The text with its markers gone and runs of whitespace
    /// collapsed to single spaces.</summary>
    public static string Plain(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var joined = string.Concat(Runs(raw).Select(r => r.Text));
        // A null separator splits on any whitespace, so "a \n  b" becomes "a b".
        return string.Join(' ', joined.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }
}

public sealed class ObservationTextBlock : TextBlock
{
    public static readonly StyledProperty<string?> SourceProperty =
        AvaloniaProperty.Register<ObservationTextBlock, string?>(nameof(Source));

    public string? Source { get => GetValue(SourceProperty); set => SetValue(SourceProperty, value); }

    /// <summary>
    /// Picks up the theme's TextBlock styles, which would otherwise not apply to this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(TextBlock);

    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == SourceProperty) Rebuild();
    }

    private void Rebuild()
    {
        var runs = new InlineCollection();
        foreach (var (text, emphasis) in ObservationText.Runs(Source))
        {
            var run = new Run(text);
            if (emphasis) run.FontWeight = Avalonia.Media.FontWeight.Bold;
            runs.Add(run);
        }
        Inlines = runs;
    }
}

/// <summary>
/// A text block that shortens to whole words when it cannot show what it holds.
///
/// The bound text is kept whole and only a copy is measured and shown, so a
/// narrow layout pass never loses the sentence for a later, wider one.
/// Shortening to words is also what the sentence is owed: a cut through a
/// photo count or a name says something that is not true.
///
/// The search runs only when the room or the text actually change.
/// </summary>
public sealed class ExcerptTextBlock : TextBlock
{
    public static readonly StyledProperty<string?> FullTextProperty =
        AvaloniaProperty.Register<ExcerptTextBlock, string?>(nameof(FullText));

    private string? _fittedFor;

    public string? FullText { get => GetValue(FullTextProperty); set => SetValue(FullTextProperty, value); }

    protected override Type StyleKeyOverride => typeof(TextBlock);

    /// <summary>
    /// A new FullText triggers a measure pass, which is where the fit runs.
    /// </summary>
    static ExcerptTextBlock() => AffectsMeasure<ExcerptTextBlock>(FullTextProperty);

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        var full = FullText ?? "";
        var room = availableSize.Width - Padding.Left - Padding.Right;
        // The check is by reference, so an equal string in a new instance only costs one extra
        // fit.
        if (!ReferenceEquals(full, _fittedFor) || !room.Equals(_fittedWidth))
        {
            _fittedFor = full;
            _fittedWidth = room;
            var fitted = Fit(full, room);
            // Written only when it differs, so measuring does not invalidate itself.
            // SetCurrentValue leaves any binding on Text in place.
            if (!string.Equals(Text, fitted, StringComparison.Ordinal))
                SetCurrentValue(TextProperty, fitted);
        }
        return base.MeasureOverride(availableSize);
    }

    private string Fit(string full, double width)
    {
        var max = MaxLines;
        // A MaxLines of zero or less sets no limit. An infinite width, as in a horizontal stack,
        // leaves nothing to fit against.
        if (max <= 0 || double.IsInfinity(width) || width <= 0 || full.Length == 0)
            return full;
        if (Lines(full, width) <= max) return full;

        var breaks = new System.Collections.Generic.List<int>();
        for (var i = 1; i < full.Length; i++)
            if (full[i] == ' ' && full[i - 1] != ' ') breaks.Add(i);
        // A single word cannot be shortened to words, so it is shown whole.
        if (breaks.Count == 0) return full;

        string Shortened(int b) =>
            full[..breaks[b]].TrimEnd(',', ';', ':', '.', ' ') + "…";

        // Measure is expensive and the sentence can have many break points,
        // so find the largest count of words that fits rather than testing
        // each one: the longest shortening that still fits is the whole
        // point.
        int lo = 0, hi = breaks.Count - 1, best = 0;
        // best starts at 0, so the first word is kept even if it alone overflows.
        while (lo <= hi)
        {
            var mid = (lo + hi) / 2;
            if (Lines(Shortened(mid), width) <= max)
            {
                best = mid;
                lo = mid + 1;
            }
            else hi = mid - 1;
        }
        return Shortened(best);
    }

    private int Lines(string text, double width)
    {
        using var layout = new Avalonia.Media.TextFormatting.TextLayout(
            text, new Avalonia.Media.Typeface(FontFamily, FontStyle, FontWeight, FontStretch),
            FontSize, Foreground, TextAlignment, Avalonia.Media.TextWrapping.Wrap, null, null,
            FlowDirection, width, double.PositiveInfinity, LineHeight, LetterSpacing, 0, null);
        return layout.TextLines.Count;
    }

    // First measure has not happened yet; NaN never equals a real width, so it
    // always runs the fit once.
    private double _fittedWidth = double.NaN;
}
