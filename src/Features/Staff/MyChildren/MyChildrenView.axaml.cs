/*
 * Lays out child cards in a grid whose column count follows the list's width, and adds keyboard
 * shortcuts for the search box. Layout passes and bounds changes both call FitColumns, which sets
 * the UniformGrid panel's column count; OnKeyDown handles Ctrl+F and Esc before falling back to
 * the base handler.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using System;

namespace ZalvoVo.Desktop.Features.Staff.MyChildren;

public partial class MyChildrenView : UserControl
{
    private const double MinCardWidth = 270;

    public MyChildrenView()
    {
        InitializeComponent();
        Cards.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<MyChildCard>((_, _) => BuildChildCard(null!));
        Cards.LayoutUpdated += (_, _) => FitColumns();      // layout changed → recompute columns
        Cards.PropertyChanged += (_, e) =>                  // resized → recompute columns
        {
            if (e.Property == Avalonia.Visual.BoundsProperty)
                FitColumns();
        };
    }

    /// Pick however many equal-width columns fit the panel.
    private void FitColumns()
    {
        if (Cards.ItemsPanelRoot is not UniformGrid grid) return;
        double width = Cards.Bounds.Width;
        if (width <= 0) return;
        // Each column gets at least MinCardWidth: 600 px gives floor(2.22) = 2, while 200 px gives
        // 0, raised to 1.
        int columns = Math.Max(1, (int)Math.Floor(width / MinCardWidth));
        // Assigning only on change keeps the resulting relayout from firing LayoutUpdated into an
        // endless loop.
        if (grid.Columns != columns) grid.Columns = columns;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.F && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
        // Esc with the search box focused clears the query.
        else if (e.Key == Key.Escape && SearchBox.IsFocused && !string.IsNullOrEmpty(SearchBox.Text))
        {
            SearchBox.Text = string.Empty;
            e.Handled = true;
        }
        else base.OnKeyDown(e);
    }
}
