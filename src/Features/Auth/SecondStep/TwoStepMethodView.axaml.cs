/*
 * Reacts to the options grid's own width changes by switching between a two-column layout with the
 * info card on the right and a single column with the card stacked below.
 */
using Avalonia;
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Auth.SecondStep;

public partial class TwoStepMethodView : UserControl
{
    /// <summary>Width below which the layout stacks into one column.</summary>
    private const double StackBelow = 660;
    /// <summary>
    /// Null until the first layout, so the first positive width always applies one.
    /// </summary>
    private bool? _stacked;

    public TwoStepMethodView()
    {
        InitializeComponent();
        OptionsGrid.PropertyChanged += (_, e) =>
        {
            if (e.Property == BoundsProperty)
                Relayout(((Rect)e.NewValue!).Width);
        };
    }

    private void Relayout(double width)
    {
        if (width <= 0) return;
        bool narrow = width < StackBelow;
        // Columns are rebuilt only when the mode flips, not on every resize.
        if (_stacked == narrow) return;
        _stacked = narrow;

        OptionsGrid.ColumnDefinitions = narrow
            ? new ColumnDefinitions("*")
            : new ColumnDefinitions("*,24,280");

        // When wide, the card sits in column 2, after the 24-wide gap column.
        Grid.SetColumn(InfoCard, narrow ? 0 : 2);
        Grid.SetRow(InfoCard, narrow ? 1 : 0);
        InfoCard.Margin = narrow ? new Thickness(0, 6, 0, 0) : default;
    }
}
