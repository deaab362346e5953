using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace ZalvoVo.Desktop.Features.Admin.Settings;

/// <summary>
/// Settings page: a toolbar filter over the settings groups, each group
/// listing its links as tool cards. Unavailable links are dimmed and marked.
/// </summary>
public partial class AdminSettingsView : UserControl
{
    public AdminSettingsView()
    {
        InitializeComponent();
        KeyDown += OnViewKeyDown;
        // The box's handler runs before the view's, since KeyDown bubbles up from the focused box.
        FilterBox.KeyDown += OnFilterKeyDown;
    }

    /// <summary>ctrl+F → filter.</summary>
    private void OnViewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.F && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            FilterBox.Focus();
            // Selecting the text lets the next keystroke replace the old filter.
            FilterBox.SelectAll();
            e.Handled = true;
        }
    }

    /// <summary>
    /// The filter box: <c>Esc</c> clears a non-empty filter, and <c>Enter</c>
    /// opens the first match.
    /// </summary>
    private void OnFilterKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not AdminSettingsViewModel vm) return;
        // An empty filter leaves Esc unhandled, so it keeps bubbling to outer handlers.
        if (e.Key == Key.Escape && vm.Filter.Length > 0)
        {
            vm.ClearFilterCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            vm.OpenFirstMatchCommand.Execute(null);
            e.Handled = true;
        }
    }
}
