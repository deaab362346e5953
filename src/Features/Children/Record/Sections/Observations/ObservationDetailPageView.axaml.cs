using Avalonia.Controls;
using Avalonia.Input;
using ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;


namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Observations;

public partial class ObservationDetailPageView : UserControl
{
    private const double StackBelow = 700;

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        // Under 700 wide, the side panel drops to row 1 and both panels span both columns.
        bool stack = e.NewSize.Width < StackBelow;
        Grid.SetColumn(SideColumn, stack ? 0 : 1);
        Grid.SetRow(SideColumn, stack ? 1 : 0);
        Grid.SetColumnSpan(MainColumn, stack ? 2 : 1);
        Grid.SetColumnSpan(SideColumn, stack ? 2 : 1);
        // The 16 gap moves from the left edge to the top edge to match.
        SideColumn.Margin = stack ? new Avalonia.Thickness(0, 16, 0, 0) : new Avalonia.Thickness(16, 0, 0, 0);
    }

    // Esc dismisses the viewer, arrows page.
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys pass through untouched unless the viewer is open, so arrows still reach other
        // controls then.
        if (DataContext is not ObservationDetailPageViewModel vm || !vm.IsViewerOpen) return;
        switch (e.Key)
        {
            case Key.Escape:
                vm.CloseViewerCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Left:
                vm.PreviousPhotoCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Right:
                vm.NextPhotoCommand.Execute(null);
                e.Handled = true;
                break;
        }
    }
}
