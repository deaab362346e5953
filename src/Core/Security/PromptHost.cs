using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace ZalvoVo.Desktop.Core.Security;

/// <summary>
/// Puts a <see cref="ReauthPromptViewModel"/> on the window's overlay layer above everything else
/// and waits for its <see cref="ReauthPromptViewModel.Result"/>.
///
/// While the prompt is up, the window's own content and the other overlay children are blocked,
/// the previous focus is remembered, and the state below is restored when the prompt closes.
///
/// Calls from other threads are moved onto the UI thread via Dispatcher.UIThread.InvokeAsync.
/// </summary>
internal static class PromptHost
{
    /// <summary>
    /// The prompt's place in the overlay layer: above everything else but a layer child put above
    /// it on purpose (the panic alarm over the lock screen), which is neither hidden nor blocked.
    /// </summary>
    private const int PromptZIndex = int.MaxValue - 1;

    public static async Task<bool> ShowAsync(ReauthPromptViewModel vm, Window window)
    {
        // Re-enters on the UI thread and awaits the inner task's result, not just the dispatch.
        if (!Dispatcher.UIThread.CheckAccess())
            return await Dispatcher.UIThread.InvokeAsync(() => ShowAsync(vm, window));
        var layer = window is null ? null : OverlayLayer.GetOverlayLayer(window);
        // Without a window or overlay layer the prompt counts as not confirmed.
        if (window is null || layer is null)
        {
            Log.Warn("reauth: no window to show the prompt on — refusing");
            return false;
        }

        var view = new ReauthPromptView
        {
            DataContext = vm,
            // Above everything else regardless of insertion order.
            ZIndex = PromptZIndex,
            // Size it to the layer's bounds by hand, falling back to the window's.
            Width  = layer.Bounds.Width  > 0 ? layer.Bounds.Width  : window.Bounds.Width,
            Height = layer.Bounds.Height > 0 ? layer.Bounds.Height : window.Bounds.Height,
        };
        void OnLayerBounds(object? s, AvaloniaPropertyChangedEventArgs e)
        {
            // PropertyChanged fires for every property, so only bounds changes resize the prompt.
            if (e.Property != Visual.BoundsProperty) return;
            view.Width = layer.Bounds.Width;
            view.Height = layer.Bounds.Height;
        }
        layer.PropertyChanged += OnLayerBounds;

        // Remember focus, close any popups/ComboBoxes that are open, clear focus, and stop the
        // window's own content from taking clicks.
        var focusedBefore = window.FocusManager?.GetFocusedElement();
        ClosePopups(window);
        window.FocusManager?.ClearFocus();
        var host = window.Content as InputElement;
        // With no InputElement content there is nothing to disable, and it is treated as enabled.
        var hostWasEnabled = host?.IsEnabled ?? true;
        if (host is not null) host.IsEnabled = false;

        // For the other overlay children, record their current input flags and restore exactly that
        // state when the prompt closes, rather than assuming every control was enabled/hit-testable.
        var others = new Dictionary<InputElement, (bool Enabled, bool HitTest)>();
        void BlockOther(Control? c)
        {
            // Only the first sighting is recorded, so a control that appears again cannot
            // overwrite its saved original flags with the disabled ones.
            if (ReferenceEquals(c, view) || c is not InputElement input || others.ContainsKey(input) || c.ZIndex > PromptZIndex)
                return;
            others[input] = (input.IsEnabled, input.IsHitTestVisible);
            input.IsEnabled = false;
            input.IsHitTestVisible = false;
        }
        foreach (var c in layer.Children.ToList())
            BlockOther(c);
        void OnLayerChanged(object? s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems is null)
                return;
            foreach (var obj in e.NewItems)
                BlockOther(obj as Control);
        }
        layer.Children.CollectionChanged += OnLayerChanged;
        // Added after subscribing, so OnLayerChanged also sees the prompt itself. BlockOther's
        // ReferenceEquals check keeps it enabled.
        layer.Children.Add(view);

        vm.Opened();
        // The finally block undoes all blocking whether Result completes, faults or is cancelled.
        try { return await vm.Result; }
        finally
        {
            vm.Closed();
            layer.Children.CollectionChanged -= OnLayerChanged;
            layer.Children.Remove(view);
            layer.PropertyChanged -= OnLayerBounds;
            // Restores each control's recorded flags, so controls that were already disabled stay
            // disabled.
            foreach (var (c, (e, h)) in others)
            {
                c.IsEnabled = e;
                c.IsHitTestVisible = h;
            }
            if (host is not null) host.IsEnabled = hostWasEnabled;
            var cover = _cover;
            if (cover != null && !vm.ScreenLock)
            {
                // With a cover active (and the prompt not a screen lock) focus is not restored
                // now, because the content is still hidden. Instead focusedBefore goes into the
                // cover's state, replacing a null focus or one inside the removed prompt, so the
                // cover's undo refocuses it.
                if (cover.Focused is null ||
                    (cover.Focused is Visual focusedVisual &&
                     focusedVisual.GetVisualAncestors().Contains(view)))
                    cover.Focused = focusedBefore;
            }
            else if (CanRefocus(focusedBefore))
                focusedBefore!.Focus();
        }
    }

    /// <summary>Shared cover/focus state for the in-process prompt overlay.</summary>
    private static CoverState? _cover;

    /// <summary>
    /// Hide the window's content and every overlay child other than our prompt (so nothing behind it
    /// can be seen), remember which element had focus, and clear focus. Restored when the returned
    /// disposable is disposed.
    /// </summary>
    public static IDisposable Cover(Window window)
    {
        // Off the UI thread or without a window, nothing is hidden and the returned disposable
        // does nothing.
        if (window is null || !Dispatcher.UIThread.CheckAccess()) return Undo.None;
        var state = new CoverState { Focused = window.FocusManager?.GetFocusedElement() };
        _cover = state;
        ClosePopups(window);
        var hidden = new List<Visual>();
        void Hide(Visual? v)
        {
            // Already-hidden visuals are not recorded, so undo never shows something that was
            // hidden before the cover.
            if (v is null || v is ReauthPromptView || !v.IsVisible || v.ZIndex > PromptZIndex) return;
            v.IsVisible = false;
            hidden.Add(v);
        }
        Hide(window.Content as Visual);
        var layer = OverlayLayer.GetOverlayLayer(window);
        void OnLayerChanged(object? s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems is null) return;
            foreach (var obj in e.NewItems) Hide(obj as Visual);
        }
        if (layer is not null)
        {
            foreach (var c in layer.Children.ToList()) Hide(c);
            layer.Children.CollectionChanged += OnLayerChanged;
        }
        window.FocusManager?.ClearFocus();
        return new Undo(() =>
        {
            // A later Cover call may have replaced _cover, so only this call's own state is
            // cleared.
            if (ReferenceEquals(_cover, state)) _cover = null;
            if (layer is not null)
                layer.Children.CollectionChanged -= OnLayerChanged;
            foreach (var v in hidden) v.IsVisible = true;
            if (CanRefocus(state.Focused))
                state.Focused!.Focus();
        });
    }

    private sealed class CoverState { public IInputElement? Focused; }

    /// <summary>Disposable that runs its restore action once; later disposals do nothing.</summary>
    private sealed class Undo : IDisposable
    {
        public static readonly IDisposable None = new Undo(() => { });
        private Action? _action;
        public Undo(Action action) => _action = action;
        /// <summary>
        /// Exchange takes the action exactly once, even if Dispose runs concurrently, so repeated
        /// disposals do nothing.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _action, null)?.Invoke();
    }

    /// <summary>
    /// Refocus only an element that is still attached to a top level, visible and enabled.
    /// </summary>
    private static bool CanRefocus(IInputElement? e) =>
        e is InputElement input
        && input.IsEffectivelyVisible
        && input.IsEffectivelyEnabled
        && TopLevel.GetTopLevel(input) is not null;

    /// <summary>
    /// Close open popups so their child visual trees are hidden too: since our prompt is layered above
    /// the window, a Popup or ComboBox in the window would otherwise stay rendered on top of it.
    /// </summary>
    private static void ClosePopups(Window window)
    {
        try
        {
            var roots = new List<Visual>();
            if (window.Content is Visual content) roots.Add(content);
            var layer = OverlayLayer.GetOverlayLayer(window);
            // Skip our own prompt: a Popup hosted in it must stay shown.
            if (layer is not null) roots.AddRange(layer.Children.Where(c => c is not ReauthPromptView));
            foreach (var root in roots)
            {
                // Visual and logical descendants are both searched. Distinct keeps a popup found
                // both ways from being handled twice.
                var popups = root.GetVisualDescendants()
                    .OfType<Popup>()
                    .Concat(root.GetLogicalDescendants().OfType<Popup>())
                    .Distinct()
                    .ToList();
                foreach (var popup in popups)
                    if (popup.IsOpen) popup.IsOpen = false;
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"reauth: could not close popups: {ex.GetType().Name}");
        }
    }
}
