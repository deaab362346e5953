/*
 * Loads the control's markup and, on Ctrl+F, focuses the search box with its text selected.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace ZalvoVo.Desktop.Features.Children.AboutMe;

public partial class AboutMeOfflineView : UserControl
{
    public AboutMeOfflineView()
    {
        InitializeComponent();
        KeyDown += OnKeyDown;
    }

    // Ctrl+F → the search box.
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.F &&
            e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            // Marking the press handled keeps handlers further up the tree from acting on it.
            e.Handled = true;
        }
    }
}
