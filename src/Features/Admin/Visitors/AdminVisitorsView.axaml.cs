/*
 * Turns keyboard shortcuts into actions on the admin visitors view model. A tunnel-phase KeyDown
 * handler intercepts Ctrl/Meta+F, Enter in named text boxes and Escape in the search box, then
 * marks them handled.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace ZalvoVo.Desktop.Features.Admin.Visitors;

public partial class AdminVisitorsView : UserControl
{
    public AdminVisitorsView()
    {
        InitializeComponent();
        // Tunnel routing lets this view see keys before the focused TextBox handles Enter or
        // Escape itself.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    private AdminVisitorsViewModel? Vm => DataContext as AdminVisitorsViewModel;

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        var vm = Vm;
        // Without a matching DataContext, every key passes through untouched.
        if (vm is null) return;

        // Ctrl+F → focus search (only on Log Viewer tab)
        if ((e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
            && e.Key == Key.F
            && vm.IsLogTab)
        {
            this.FindControl<TextBox>("SearchBox")?.Focus();
            e.Handled = true;
            return;
        }

        // Enter in badge / watch-value TextBoxes → submit
        if (e.Key == Key.Enter && e.Source is TextBox tb)
        {
            // If the command cannot run, Enter stays unhandled and reaches the TextBox.
            if (tb.Name == "NewBadgeBox" && vm.AddBadgeCommand.CanExecute(null))
            {
                vm.AddBadgeCommand.Execute(null);
                e.Handled = true;
                return;
            }
            if (tb.Name == "WatchValueBox" && vm.AddWatchCommand.CanExecute(null))
            {
                vm.AddWatchCommand.Execute(null);
                e.Handled = true;
                return;
            }
        }

        // Esc in the search box → clear
        if (e.Key == Key.Escape && e.Source is TextBox stb && stb.Name == "SearchBox" && vm.Query.Length > 0)
        {
            // Guarded by a non-empty query, so Escape on an empty box stays unhandled for other
            // handlers.
            vm.Query = "";
            e.Handled = true;
        }
    }
}
