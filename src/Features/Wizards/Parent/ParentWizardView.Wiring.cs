/*
 * Connects the parent wizard view's item controls to templates built in code and sends events that
 * only the view sees (focus leaving a contact field, Enter and Esc, the copy buttons, resizing) to
 * the view model held in _vm. Wire builds the templates once and attaches every handler. The _vm
 * field is swapped whenever DataContext changes, and the FocusRequested subscription moves with
 * it. Every handler checks _vm for null, so events that arrive before a model is set do nothing.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace ZalvoVo.Desktop.Features.Wizards.Parent;

public partial class ParentWizardView
{
    /// <summary>
    /// The current view model, or null until DataContext holds a ParentWizardViewModel; it is kept
    /// so the previous model's FocusRequested can be unhooked.
    /// </summary>
    private ParentWizardViewModel? _vm;

    /// <summary>
    /// Hooks the item builders of the other pieces, the view model's focus requests, and what
    /// only the view sees: fields left, Enter and Esc, copying, the width.
    /// </summary>
    private void Wire()
    {
        NarrowRail.ItemsPanel = new FuncTemplate<Panel?>(() => StepRailPanelTemplate.Build());
        NarrowRail.ItemTemplate = StepRailItemTemplate;
        ResultsList.ItemTemplate = new FuncDataTemplate<ParentChildOption>((_, _) => ItemTemplates.BuildPersonRow());
        LinkedChips.ItemTemplate = new FuncDataTemplate<ParentChildOption>((_, _) => BuildMemberChip());
        // The item argument is ignored and every card is built the same way: null! is passed to
        // the builder and the result is cast to Control.
        BrandList.ItemTemplate = new FuncDataTemplate<ParentBrandOption>((_, _) => (Control)ItemBuilders.BuildBrandCard(null!));
        ReviewList.ItemTemplate = new FuncDataTemplate<ParentSummaryRow>((_, _) => (Control)ItemBuilders.BuildReviewRow(null!));
        // InlineReview shares the very same template instance as ReviewList, so the two lists show
        // review rows alike.
        InlineReview.ItemTemplate = ReviewList.ItemTemplate;
        AccountList.ItemTemplate = new FuncDataTemplate<ParentSummaryRow>((_, _) => ItemTemplates.BuildSummaryRow());
        InstructionList.ItemTemplate = new FuncDataTemplate<ParentInstruction>((_, _) => ItemTemplates.BuildStepRow());
        CodeFirst.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)ItemBuilders.BuildCodePanel(null!));
        CodeFirst.ItemTemplate = new FuncDataTemplate<string>((_, _) => (Control)ItemBuilders.BuildCodeChip(null!));
        CodeSecond.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)ItemBuilders.BuildCodePanel(null!));
        CodeSecond.ItemTemplate = new FuncDataTemplate<string>((_, _) => (Control)ItemBuilders.BuildCodeChip(null!));

        // Each box's Tag is cast to string and passed to Touch as the field key, so a box without
        // a string Tag would throw on that cast.
        foreach (var box in new[] { NameBox, EmailBox, PhoneBox })
            box.LostFocus += (s, _) => _vm?.Touch((string)((Control)s!).Tag!);
        CopyCodeButton.Click += (_, _) => Copy(_vm?.SetupCode, message: false);
        CopyMessageButton.Click += (_, _) => Copy(_vm?.MessageText, message: true);
        // The breakpoint is 900: a width of 899 gives IsWide false, and 900 or more gives true. A
        // resize that happens before a model is set is dropped.
        SizeChanged += (_, e) => { if (_vm is not null) _vm.IsWide = e.NewSize.Width >= 900; };
        DataContextChanged += (_, _) =>
        {
            // Unhooking before the swap stops a replaced model from still calling
            // JumpAfterStepChange on this view.
            if (_vm is not null) _vm.FocusRequested -= JumpAfterStepChange;
            _vm = DataContext as ParentWizardViewModel;
            if (_vm is not null) _vm.FocusRequested += JumpAfterStepChange;
        };
        // Tunnel routing lets this handler see Enter and Esc before the focused child, such as a
        // TextBox, can consume them.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>Enter links the first result in the search box and moves on elsewhere; Esc goes back.</summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys pass through untouched when there is no model or the wizard isn't showing.
        if (_vm is null || !_vm.ShowWizard) return;
        if (e.Key == Key.Escape)
        {
            _vm.Escape();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // Inside the search box, Enter links the top result instead of advancing. Either way
            // the key is marked handled, so it goes no further.
            if (SearchBox.IsKeyboardFocusWithin) _vm.LinkFirstResult();
            else _vm.NextCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Null or empty text, or a top level with no clipboard, ends the copy without calling
    /// NoteCopied. NoteCopied only runs after SetTextAsync completes, and message tells the model
    /// which button copied.
    /// </summary>
    private async void Copy(string? text, bool message)
    {
        if (string.IsNullOrEmpty(text) || TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard) return;
        await clipboard.SetTextAsync(text);
        _vm?.NoteCopied(message);
    }
}
