using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace ZalvoVo.Desktop.Features.Wizards.External;

public partial class AddExternalView
{
    private AddExternalViewModel? _vm;

    /// <summary>
    /// Hooks the rail and row builders of the other pieces, the view model's focus requests, and
    /// what only the view sees: fields left, Enter in the search box, copying the code.
    /// </summary>
    private void Wire()
    {
        RailList.ItemTemplate = new FuncDataTemplate<RailStep>((_, _) => BuildRailStep());
        ResultsList.ItemTemplate = new FuncDataTemplate<ChildPick>((_, _) => BuildPickButton());
        NameBox.LostFocus += (_, _) => _vm?.NameBlurred();
        EmailBox.LostFocus += (_, _) => _vm?.EmailBlurred();
        CopyCodeButton.Click += OnCopyCode;
        DataContextChanged += (_, _) =>
        {
            if (_vm is not null) _vm.FocusRequested -= FocusElement;
            _vm = DataContext as AddExternalViewModel;
            if (_vm is not null) _vm.FocusRequested += FocusElement;
        };
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>Enter in the search box takes the top match; elsewhere on the form it moves on.</summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || _vm is not { ShowForm: true }) return;
        if (SearchBox.IsKeyboardFocusWithin) _vm.PickTopMatch();
        else _vm.NextCommand.Execute(null);
        e.Handled = true;
    }

    private async void OnCopyCode(object? sender, RoutedEventArgs e)
    {
        if (_vm?.SetupCode is not { } code || TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard) return;
        await clipboard.SetTextAsync(code);
        _vm.MarkCopied();
    }
}
