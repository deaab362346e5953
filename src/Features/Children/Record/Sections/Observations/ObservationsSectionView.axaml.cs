/*
 * Toggles a "narrow" style class by control width, and lets Escape clear a non-empty search box.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;

public partial class ObservationsSectionView : UserControl
{
    private const double NarrowBelow = 540;

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        // A width of 539 gets "narrow"; 540 does not.
        Classes.Set("narrow", e.NewSize.Width < NarrowBelow);
    }

    public ObservationsSectionView()
    {
        InitializeComponent();
        SearchBox.KeyDown += (_, e) =>
        {
            // Escape on an empty box stays unhandled, so it still bubbles to parent handlers.
            if (e.Key != Key.Escape || string.IsNullOrEmpty(SearchBox.Text)) return;
            SearchBox.Text = "";
            e.Handled = true;
        };
    }
}
