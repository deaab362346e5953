/*
 * Sizes the page's root panel to the scroll pane and switches three grids between stacked and
 * side-by-side layouts. Fit runs on attach and whenever the scroller's viewport or bounds change,
 * then passes a wide flag to Arrange.
 */
using Avalonia;
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Account;

public partial class AccountPageView : UserControl
{
    // Two columns only when the board is genuinely wide.
    private const double TwoColumnMinWidth = 860;
    private const double FallbackMaxWidth = 1180;
    private const double ScrollGutter = 14;
    private bool? _wide;

    public AccountPageView()
    {
        InitializeComponent();
        Scroller.PropertyChanged += (_, e) =>
        {
            if (e.Property == ScrollViewer.ViewportProperty || e.Property == BoundsProperty)
                Fit();
        };
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        Fit();
        (DataContext as AccountPageViewModel)?.OnViewShown();
    }

    // Fits the content to the measured scroll pane.
    private void Fit()
    {
        // Before first layout the viewport can be zero, so bounds are used; if both are zero, a
        // later change retries.
        double width = Scroller.Viewport.Width > 0 ? Scroller.Viewport.Width : Scroller.Bounds.Width;
        if (width <= 0) return;

        double maxW = this.TryFindResource("ContentMaxWidth", out var r) && r is double d
            ? d : FallbackMaxWidth;
        // Example: viewport 1000 gives min(986, 1180) = 986, which reaches 860, so wide.
        double w = System.Math.Max(0, System.Math.Min(width - ScrollGutter, maxW));
        // NaN means no width was set yet; the 0.5 tolerance skips sub-pixel rewrites.
        if (double.IsNaN(Root.Width) || System.Math.Abs(Root.Width - w) > 0.5)
            Root.Width = w;

        Arrange(w >= TwoColumnMinWidth);
    }

    // One column on a narrow board, side by side on a wide one.
    private void Arrange(bool wide)
    {
        // _wide starts null, so the first call always applies a layout.
        if (_wide == wide) return;
        _wide = wide;
        Pair(Columns, SecurityCard, wide);
        Pair(Footer, SignOutCard, wide);
        Pair(ParentMore, DisplayCard, wide);
    }

    private static void Pair(Grid grid, Control second, bool wide)
    {
        // Wide puts the second control in column 2 past a 20-unit gap; narrow puts it in row 2.
        grid.ColumnDefinitions = new ColumnDefinitions(wide ? "*,20,*" : "*");
        grid.RowDefinitions = new RowDefinitions(wide ? "Auto" : "Auto,20,Auto");
        Grid.SetColumn(second, wide ? 2 : 0);
        Grid.SetRow(second, wide ? 0 : 2);
    }
}
