/*
 * Lays out the page by the scroller's width, putting the list and aside side by side at 900 or
 * wider and stacking them otherwise.
 */
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Links;

public partial class LinksPageView : UserControl
{
    private const double StackBelow = 900;

    /// <summary>
    /// Null until the first arrangement, so the first width reported always applies a layout.
    /// </summary>
    private bool? _wide;

    public LinksPageView()
    {
        InitializeComponent();
        Scroller.PropertyChanged += (_, e) =>
        {
            if (e.Property == BoundsProperty) Arrange(Scroller.Bounds.Width);
        };
    }

    /// The aside drops below the list on a narrow window — and only then.
    private void Arrange(double width)
    {
        var wide = width >= StackBelow;
        // A resize that stays on the same side of the threshold, such as 950 to 1000, leaves the
        // grid untouched.
        if (_wide == wide) return;
        _wide = wide;

        Layout.ColumnDefinitions = wide ? new("*,24,320") : new("*");
        Layout.RowDefinitions = wide ? new("Auto") : new("Auto,24,Auto");

        Grid.SetColumn(Aside, wide ? 2 : 0);
        Grid.SetRow(Aside, wide ? 0 : 2);
    }
}
