/*
 * Code-behind for a reauthentication prompt that, while its view model is live rather than a
 * preview, keeps keyboard focus and the Escape and Enter keys inside the view. It subscribes to
 * the model's PropertyChanged only when live. It runs a focus pass after load, when Kind changes,
 * and when CanSubmit turns from false to true. Each pass is posted at Input priority so it runs
 * after the triggering change has been processed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.ComponentModel;
using System.Linq;

namespace ZalvoVo.Desktop.Core.Security;

public partial class ReauthPromptView : UserControl
{
    /// <summary>
    /// Null when the DataContext is not a ReauthPromptViewModel, which makes the view behave as not
    /// live.
    /// </summary>
    private ReauthPromptViewModel? _vm;
    private bool _couldSubmit;   // arms focus only on the false→true edge

    public ReauthPromptView()
    {
        InitializeComponent();
        // Presses that land on the view itself (outside the card) go no further.
        AddHandler(PointerPressedEvent,
            (_, e) => { if (ReferenceEquals(e.Source, this)) e.Handled = true; },
            RoutingStrategies.Bubble);
    }

    private bool IsLive => _vm is { IsPreview: false };

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach from the previous model first so a replaced context no longer posts focus passes.
        if (_vm is not null) _vm.PropertyChanged -= OnVmChanged;
        _vm = DataContext as ReauthPromptViewModel;
        // Seeding from the new model means a model that can already submit does not count as an
        // edge.
        _couldSubmit = _vm?.CanSubmit ?? false;
        if (_vm is { IsPreview: false })
        {
            _vm.PropertyChanged += OnVmChanged;
        }
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Preview instances never take focus.
        if (!IsLive) return;
        Dispatcher.UIThread.Post(FocusFirst, DispatcherPriority.Input);
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        base.OnUnloaded(e);
        if (_vm is not null) _vm.PropertyChanged -= OnVmChanged;
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ReauthPromptViewModel.Kind))
        {
            Dispatcher.UIThread.Post(FocusFirst, DispatcherPriority.Input);
        }
        else if (e.PropertyName == nameof(ReauthPromptViewModel.CanSubmit))
        {
            bool now = _vm?.CanSubmit ?? false;
            // Example: CanSubmit going false to true posts one focus pass, while true to true or
            // true to false posts none; the stored value is updated either way.
            if (now && !_couldSubmit)
                Dispatcher.UIThread.Post(FocusFirst, DispatcherPriority.Input);
            _couldSubmit = now;
        }
    }

    private void FocusFirst()
    {
        // A posted pass can run after unload or a context switch, so liveness is checked again
        // here.
        if (!IsLive || VisualRoot is null) return;
        var order = new Control?[]
        {
            this.FindControl<TextBox>("PassphraseBox"),
            this.FindControl<TextBox>("NewBox"),
            this.FindControl<Button>("ConfirmButton"),
            this.FindControl<Button>("CancelButton"),
            this.FindControl<Button>("SignOutButton"),
            this.FindControl<Border>("Card"),
        };
        // Keep a text box the user already focused inside the prompt.
        var current = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
        // A text box outside this view does not count, so focus is pulled back into the prompt.
        if (current is TextBox box && box.IsEffectivelyVisible && box.IsEffectivelyEnabled && IsInside(box))
            return;
        // Example: with PassphraseBox hidden and NewBox visible and enabled, NewBox is chosen;
        // Card is the last fallback.
        var target = order.FirstOrDefault(c => c is { IsEffectivelyVisible: true, IsEffectivelyEnabled: true, Focusable: true });
        if (target?.Focus() != true)
            // Nothing focusable: clear focus so a stale control can't keep Enter.
            TopLevel.GetTopLevel(this)?.FocusManager?.ClearFocus();
    }

    private bool IsInside(Control c)
    {
        // Walks up visual parents until it reaches this view or runs out of ancestors.
        for (Visual? v = c; v is not null; v = v.GetVisualParent())
            if (ReferenceEquals(v, this)) return true;
        return false;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape cancels when allowed and is always swallowed while live.
        if (e.Key == Key.Escape)
        {
            var vm = _vm; if (vm is { IsPreview: false })
            {
                // While live, Escape is marked handled even when cancelling is not allowed.
                if (vm.CanCancel) vm.CancelCommand.Execute(null);
                e.Handled = true;
            }
            else base.OnKeyDown(e);
        }
        // Enter submits unless a button has focus (buttons own Enter).
        else if (e.Key == Key.Enter && e.Source is not Button)
        {
            var vm = _vm; if (vm is { IsPreview: false })
            {
                // Submits only when the confirm action is shown and the command allows it, but
                // Enter is still consumed.
                if (vm.ShowConfirm && vm.SubmitCommand.CanExecute(null))
                    vm.SubmitCommand.Execute(null);
                e.Handled = true;
            }
            else base.OnKeyDown(e);
        }
        else base.OnKeyDown(e);
    }
}
