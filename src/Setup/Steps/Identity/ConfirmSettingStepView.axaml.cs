/*
 * Shows the confirm-setting step and, when its view model turns ShowWrongHelp on, scrolls the
 * WrongHelp control into view.
 */
using Avalonia.Controls;
using Avalonia.Threading;

namespace ZalvoVo.Desktop.Setup.Steps.Identity;

public partial class ConfirmSettingStepView : UserControl
{
    private ConfirmSettingStepViewModel? _vm;
    
    private Control WrongHelp => this.FindControl<Control>("WrongHelp")!;

    public ConfirmSettingStepView()
    {
        // The layout is built in code (ConfirmSettingStepView.Layout.cs).
        BuildLayout(null!, this);
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        // Detaching from the previous view model first stops a replaced one from still triggering
        // scrolls and avoids a double subscription when the same one is set again.
        if (_vm != null) _vm.PropertyChanged -= OnVmChanged;
        _vm = DataContext as ConfirmSettingStepViewModel;
        if (_vm != null) _vm.PropertyChanged += OnVmChanged;
        base.OnDataContextChanged(e);
    }

    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Scrolls the "trouble" box into view when it opens.
        if (e.PropertyName == nameof(ConfirmSettingStepViewModel.ShowWrongHelp) && _vm?.ShowWrongHelp == true)
        {
            // Background priority runs the scroll after pending layout, so the newly shown box
            // already has its position.
            Dispatcher.UIThread.Post(() => WrongHelp.BringIntoView(), DispatcherPriority.Background);
        }
    }
}
