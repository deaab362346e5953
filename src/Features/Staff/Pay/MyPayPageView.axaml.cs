using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Staff.Pay;

public partial class MyPayPageView : UserControl
{
    // Responsive shape: tiles 2-up under ~700px, 4-up at surface width; the pair stacks
    // under ~820px and goes side by side otherwise.
    private const double TilesWideFrom = 700;
    private const double PairWideFrom = 820;

    // The named parts of the code-built tree that the layout pass resizes.
    private StackPanel Root = null!;
    private ScrollViewer Scroller = null!;
    private Avalonia.Controls.Primitives.UniformGrid Tiles = null!;
    private Grid Pair = null!;
    private Border EstimateCard = null!;

    private void ApplyLayout(double width)
    {
        // Cap the content column, then leave a thin margin so the column centers itself.
        double avail = System.Math.Min(width, Root.MaxWidth);
        // Clamped at zero so a viewport narrower than 14px never gives a negative width; an
        // available 1000px leaves 986.
        Root.Width = System.Math.Max(0, avail - 14);
        Tiles.Columns = avail >= TilesWideFrom ? 4 : 2;
        bool wide = avail >= PairWideFrom;
        Pair.ColumnDefinitions = new ColumnDefinitions(wide ? "*,*" : "*");
        Grid.SetColumn(EstimateCard, wide ? 1 : 0);
        Grid.SetRow(EstimateCard, wide ? 0 : 1);
        // The top margin of 12 only applies when stacked, to separate the estimate card from the
        // card above it.
        EstimateCard.Margin = wide ? new Avalonia.Thickness(0, 0, 12, 0)
                                   : new Avalonia.Thickness(0, 12, 12, 0);
    }
}
