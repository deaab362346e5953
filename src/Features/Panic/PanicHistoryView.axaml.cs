using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Panic;

public partial class PanicHistoryView : UserControl
{
    private const double NarrowBelow = 860;

    public PanicHistoryView()
    {
        InitializeComponent();

        // Re-evaluated on every resize; exactly 860 wide keeps the wide layout.
        this.SizeChanged += (_, e) =>
            Classes.Set("narrow", e.NewSize.Width < NarrowBelow);
    }
}
