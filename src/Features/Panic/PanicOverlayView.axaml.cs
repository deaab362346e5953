using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Auth;
using ZalvoVo.Desktop.Core.Ui;

namespace ZalvoVo.Desktop.Features.Panic
{
    /// <summary>
    /// The panic alert: in the user's window, and - as soon as the screen is locked or another
    /// layer covers the window - as a copy in the OverlayLayer above it.
    /// </summary>
    public partial class PanicOverlayView : UserControl
    {
        public static readonly StyledProperty<bool> OverLockProperty =
            AvaloniaProperty.Register<PanicOverlayView, bool>(nameof(OverLock));
        public bool OverLock { get => GetValue(OverLockProperty); set => SetValue(OverLockProperty, value); }

        private PanicOverlayViewModel? _vm;
        private bool _attached;
        private bool _canWatch;

        // Whoever changes this state later passes it in through this property.
        public bool CanWatch
        {
            get => _canWatch;
            // Unchanged values skip re-evaluation.
            set { if (_canWatch == value) return; _canWatch = value; Reevaluate(); }
        }

        // false: a copy without its own watcher - no Copy delegate, no attention request.
        public bool Watch { get; set; } = true;

        public PanicOverlayView()
        {
            InitializeComponent();
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == OverLockProperty)
            {
                var over = change.GetNewValue<bool>();
                Classes.Set("over-lock", over);
                // Leaving the lock screen unfolds, since outside it a folded view would show
                // nothing.
                if (!over) SetFolded(false);
            }
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            _attached = true;
            if (Watch)
            {
                DataContext = PanicWatcher.Current.Overlay;
                var auth = Svc.Auth;
                if (auth != null) auth.PropertyChanged += OnAuthChanged;
                Svc.Reauth.Locked += OnLockChanged;
                Svc.Reauth.Unlocked += OnLockChanged;
                Svc.Reauth.SuppressAutoLock = SuppressAutoLock;
                var top = TopLevel.GetTopLevel(this);
                WatchLayer(top != null ? OverlayLayer.GetOverlayLayer(top) : null);
            }
            Hook(DataContext as PanicOverlayViewModel);
            Reevaluate();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            _attached = false;
            // Unhooking first also drops this view's clipboard delegate and attention handler from
            // the model.
            Hook(null);
            if (Watch)
            {
                var auth = Svc.Auth;
                if (auth != null) auth.PropertyChanged -= OnAuthChanged;
                Svc.Reauth.Locked -= OnLockChanged;
                Svc.Reauth.Unlocked -= OnLockChanged;
                // Cleared only while the delegate is still this one, so a handler set by another
                // view is left in place.
                if (Svc.Reauth.SuppressAutoLock == SuppressAutoLock)
                    Svc.Reauth.SuppressAutoLock = null;
                HideTopCopy();
                WatchLayer(null);
                PanicWatcher.Current.Stop();
            }
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            // Before attachment the attach handler does the hooking.
            if (_attached) Hook(DataContext as PanicOverlayViewModel);
        }

        // While the alarm is active, the program does not lock by itself.
        private static bool SuppressAutoLock() => PanicWatcher.Current.Overlay.IsActive;

        private void OnAuthChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Reevaluate();

        // Starts or stops the watcher according to CanWatch and the current user.
        private void Reevaluate()
        {
            if (!Watch || !_attached) return;
            // Auth and lock notifications may arrive off the UI thread; the work is re-posted to
            // it.
            if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            { Avalonia.Threading.Dispatcher.UIThread.Post(Reevaluate); return; }
            var watcher = PanicWatcher.Current;

            // A different identity: the watcher must not keep running under the previous user - stop it.
            if (watcher.IsRunning && watcher.WatchingUserId is { } watchingUser
                && Svc.Auth?.UserId is { } liveUser && watchingUser != liveUser) watcher.Stop();
            if (CanWatch && PanicWatcher.AppliesToCurrentUser) watcher.Start();
            else if (watcher.IsRunning) watcher.Stop();
        }

        private void Hook(PanicOverlayViewModel? vm)
        {
            if (vm == _vm) return;
            if (_vm != null)
            {
                _vm.PropertyChanged -= OnVmChanged;
                if (Watch)
                {
                    _vm.AttentionRequested -= OnAttention;
                    // Cleared only if the delegate is still this view's own, so one set by another
                    // view survives.
                    if (_vm.CopyToClipboard == CopyAsync) _vm.CopyToClipboard = null;
                }
            }
            _vm = vm;
            if (_vm != null)
            {
                _vm.PropertyChanged += OnVmChanged;
                if (Watch)
                {
                    _vm.AttentionRequested += OnAttention;
                    _vm.CopyToClipboard = CopyAsync;
                }
            }
            // Edge tracking restarts from the new model's state, so a model that is already active
            // does not count as newly active here.
            _wasActive = _vm?.IsActive ?? false;
            _wasConfirming = _vm?.IsConfirming ?? false;
            UpdateTopCopy();
        }

        private bool _wasActive, _wasConfirming;

        private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_vm == null) return;
            if (e.PropertyName == nameof(PanicOverlayViewModel.IsActive))
            {
                var active = _vm.IsActive;
                if (active && !_wasActive) OnBecameActive();
                // An ended alarm is unfolded so the next one opens in full view.
                if (!active) SetFolded(false);
                _wasActive = active;
                UpdateTopCopy();
            }
            else if (e.PropertyName == nameof(PanicOverlayViewModel.IsConfirming))
            {
                var confirming = _vm.IsConfirming;
                if (confirming != _wasConfirming && Watch)
                {
                    // During the confirmation the focus is on cancel, afterwards back on the silence button.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        var host = FocusHost();
                        if (host == null) return;
                        var target = confirming ? host.ConfirmCancel : host.SilenceButton;
                        if (target.IsEffectivelyVisible && target.IsEffectivelyEnabled)
                            target.Focus();
                    }, Avalonia.Threading.DispatcherPriority.Loaded);
                }
                _wasConfirming = confirming;
            }
        }

        private void OnBecameActive()
        {
            if (!Watch) return;
            // An active alarm puts the focus on the silence button of the window that takes the keys.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Checked again because the alarm may have ended before this posted action runs.
                if (_vm?.IsActive != true) return;
                var host = FocusHost();
                if (host != null && host.SilenceButton.IsEffectivelyVisible && host.SilenceButton.IsEffectivelyEnabled)
                    host.SilenceButton.Focus();
            }, Avalonia.Threading.DispatcherPriority.Loaded);
        }

        // The window that holds the focus: without a copy, this window itself; with a copy, that
        // copy, except above the lock screen.
        private PanicOverlayView? FocusHost() => _topCopy == null ? this : _topCopy is { OverLock: false } top ? top : null;

        private void OnAttention()
        {
            PanicAttention.Request(TopLevel.GetTopLevel(this));
            // An attention request unfolds the copy so the full alert shows above the lock.
            _topCopy?.SetFolded(false);
        }

        // Text to this window's clipboard; false if that fails.
        private async Task<bool> CopyAsync(string text)
        {
            try
            {
                if (TopLevel.GetTopLevel(this) is { Clipboard: { } clip })
                {
                    await clip.SetTextAsync(text);
                    return true;
                }
            }
            catch (Exception ex) { Log.Warn("panic: could not copy the map link (" + ex.GetType().Name + ")"); }
            return false;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // When the view is folded into the bar, keys pass through untouched.
            if (e.Handled || _vm?.IsActive != true || !FullHost.IsVisible) return;
            // Escape during the confirmation cancels it.
            if (e.Key == Key.Escape && _vm.IsConfirming)
            { _vm.CancelResolveCommand.Execute(null); e.Handled = true; return; }
            // Outside the lock screen the overlay catches Enter and Escape.
            if (!OverLock && e.Key is (Key.Enter or Key.Escape)) e.Handled = true;
        }

        private void OnLockChanged()
        {
            if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            { Avalonia.Threading.Dispatcher.UIThread.Post(OnLockChanged); return; }
            // Locking cancels a confirmation in progress.
            if (Svc.Reauth.IsLocked && _vm is { IsConfirming: true })
                _vm.CancelResolveCommand.Execute(null);
            UpdateTopCopy();
        }

        // -------- What the lock screen may show --------

        // A copy of this window as a layer in the OverlayLayer.
        private const int TopCopyZIndex = int.MaxValue; // above the lock screen's prompt (PromptHost)
        private OverlayLayer? _layer;
        private ScaleHost? _topHost;
        private PanicOverlayView? _topCopy;

        private void WatchLayer(OverlayLayer? layer)
        {
            if (layer == _layer) return;
            if (_layer != null)
            {
                _layer.Children.CollectionChanged -= OnLayerChildrenChanged;
                _layer.PropertyChanged -= OnLayerChanged;
            }
            _layer = layer;
            if (_layer != null)
            {
                _layer.Children.CollectionChanged += OnLayerChildrenChanged;
                _layer.PropertyChanged += OnLayerChanged;
            }
        }

        /// <summary>
        /// Posted rather than run inline, so Children is not changed from inside its own change
        /// notification, since ShowTopCopy and HideTopCopy add and remove the host.
        /// </summary>
        private void OnLayerChildrenChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
            => Avalonia.Threading.Dispatcher.UIThread.Post(UpdateTopCopy);

        private void OnLayerChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        { if (e.Property == BoundsProperty) SizeTopHost(); }

        /// <summary>
        /// The copy's own host is excluded; otherwise showing the copy would count as covering the
        /// layer and keep it shown after everything else has gone.
        /// </summary>
        private bool LayerIsCovered() => _layer != null && _layer.Children.Any(c => c != _topHost && c.IsVisible);

        // The copy appears as soon as the alarm is active and the screen is locked or the layer
        // visibly shows something else; otherwise it disappears.
        private void UpdateTopCopy()
        {
            if (!Watch) return;
            // The top level may not be reachable at attach time, so finding the layer is retried
            // here.
            if (_attached && _layer == null && TopLevel.GetTopLevel(this) is { } tl)
                WatchLayer(OverlayLayer.GetOverlayLayer(tl));
            var locked = Svc.Reauth.IsLocked;
            if (_attached && _vm is { IsActive: true } && (locked || LayerIsCovered()))
            {
                ShowTopCopy();
                // Set on every update, since the lock can change while the copy stays shown.
                if (_topCopy != null) _topCopy.OverLock = locked;
            }
            else HideTopCopy();
        }

        private void ShowTopCopy()
        {
            if (_topHost != null || _vm == null) return;
            if (_layer == null) { Log.Warn("panic: no overlay layer to show the alert above the lock screen"); return; }
            // The copy shares this view model but has Watch off, so it adds no auth or lock
            // handlers, no clipboard delegate, no attention handler, and never makes a copy of its
            // own.
            _topCopy = new PanicOverlayView { Watch = false, OverLock = Svc.Reauth.IsLocked, DataContext = _vm };
            _topHost = new ScaleHost { Child = _topCopy, ZIndex = TopCopyZIndex };
            SizeTopHost();
            _layer.Children.Add(_topHost);
            // An alarm that was already running now puts the focus on the copy.
            OnBecameActive();
        }

        private void HideTopCopy()
        {
            if (_topHost == null) return;
            // Read before removal, because afterwards the copy no longer holds focus.
            var hadFocus = _topCopy?.IsKeyboardFocusWithin == true;
            _layer?.Children.Remove(_topHost);
            _topHost = null;
            _topCopy = null;
            // If the copy had the focus, this window takes it back.
            if (hadFocus) OnBecameActive();
        }

        private void SizeTopHost()
        {
            if (_topHost == null || _layer == null) return;
            // Before the layer has been measured its width is 0; the top level's bounds are used
            // instead. If both are empty the size is set later from OnLayerChanged.
            var b = _layer.Bounds is { Width: > 0 } lb ? lb : (TopLevel.GetTopLevel(this)?.Bounds ?? default);
            if (b.Width <= 0 || b.Height <= 0) return;
            _topHost.Width = b.Width;
            _topHost.Height = b.Height;
        }

        internal void SetFolded(bool folded)
        {
            FullHost.IsVisible = !folded;
            // The bar exists only over the lock screen; folded outside it, neither part shows.
            BarHost.IsVisible = folded && OverLock;
        }

        private void OnShowUnlock(object? sender, RoutedEventArgs e) => SetFolded(true);
        private void OnShowAlert(object? sender, RoutedEventArgs e) => SetFolded(false);
    }
}
