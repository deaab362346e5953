using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace ZalvoVo.Desktop.Features.Consent.Admin;

public partial class ConsentAdminNewView : UserControl
{
    /// <summary>
    /// Kept so detach removes the handlers from the same TopLevel they were added to.
    /// </summary>
    private TopLevel? _top;

    public ConsentAdminNewView()
    {
        InitializeComponent();
        PeopleList.ItemTemplate = new FuncDataTemplate<RecipientCandidate>((_, _) => BuildPickButton());
        SelectedList.ItemTemplate = new FuncDataTemplate<RecipientCandidate>((_, _) => BuildRecipientRow());
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        _top = TopLevel.GetTopLevel(this);
        // On the TopLevel, shortcuts fire wherever focus sits in the window. This Bubble handler
        // only sees keys no other control has marked handled.
        _top?.AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Bubble);
        _top?.AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        // Focus on open, so Ctrl+F/Ctrl+Enter work without first clicking in
        // the form (a fresh create dialog otherwise has no key focus).
        global::Avalonia.Threading.Dispatcher.UIThread.Post(
            () => TitleBox.Focus(), global::Avalonia.Threading.DispatcherPriority.Background);
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        _top?.RemoveHandler(KeyDownEvent, OnKeyDown);
        _top?.RemoveHandler(KeyDownEvent, OnPreviewKeyDown);
        _top = null;
        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// Meta counts as Ctrl so Cmd shortcuts work on macOS.
    /// </summary>
    private static bool Ctrl(KeyEventArgs e) =>
        e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);

    // Tunnel phase. Ctrl+Enter is handled here, BEFORE any focused control sees
    // it: in the multiline notes box a plain Enter newlines, so Ctrl+Enter is
    // the dedicated "send" gesture there.
    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not ConsentAdminNewViewModel vm)
            return;
        if (Ctrl(e) && e.Key == Key.Enter)
        {
            if (vm.SendCommand.CanExecute(null))
                vm.SendCommand.Execute(null);
            // Handled even when Send can't run, so Ctrl+Enter never reaches the notes box as a
            // newline.
            e.Handled = true;
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Handled || DataContext is not ConsentAdminNewViewModel vm)
            return;

        // Ctrl+F — jump to the people search box and select its text.
        if (Ctrl(e) && e.Key == Key.F)
        {
            PeopleSearchBox.Focus();
            PeopleSearchBox.SelectAll();
            e.Handled = true;
            return;
        }

        // Escape = Cancel, unless a send is still running.
        if (e.Key == Key.Escape && !vm.SendCommand.IsRunning)
        {
            // An Escape during a running send skips this block and stays unhandled.
            if (vm.CancelCommand.CanExecute(null))
                vm.CancelCommand.Execute(null);
            e.Handled = true;
        }
    }
}
