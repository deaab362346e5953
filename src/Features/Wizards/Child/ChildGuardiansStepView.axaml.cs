using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

namespace ZalvoVo.Desktop.Features.Wizards.Child;

public partial class ChildGuardiansStepView : UserControl
{
    public ChildGuardiansStepView()
    {
        InitializeComponent();

        // Ctrl+F focuses the guardian search.
        KeyBindings.Add(new KeyBinding
        {
            Gesture = new KeyGesture(Key.F, KeyModifiers.Control),
            Command = new CommunityToolkit.Mvvm.Input.RelayCommand(FocusSearch)
        });

        // Enter in the box links (only when the search is down to a single match). A key binding of the
        // box, as key bindings run before any KeyDown and the wizard's own Enter would move on;
        // Enter is taken even without a view model, so the TextBox never receives it.
        SearchBox.KeyBindings.Add(new KeyBinding
        {
            Gesture = new KeyGesture(Key.Enter),
            Command = new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
                (DataContext as ChildGuardiansStepViewModel)?.PickSingleMatch())
        });

        // Focuses the search when the step appears.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(FocusSearch);
    }

    private void FocusSearch()
    {
        // The box sits in the panel shown only when IsReady, so focus is skipped while loading or
        // on error.
        if (SearchBox.IsEffectivelyVisible)
            SearchBox.Focus();
    }
}
