using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace ZalvoVo.Desktop.Features.Support.Mine;

// The "My tickets" detail pane. Conversation area stays
// stuck to the newest message ("sticky bottom"): the view auto-scrolls only while the user is
// pinned to the bottom; scrolling up to read history detaches it, and a
// "new message below" pill shows. Enter sends; copy buttons put a message on the clipboard.
public partial class SupportMineView : UserControl
{
	// The side panel shows only from this width.
	private const double SidePanelFrom = 900;
	// "Pinned to the bottom" when within this many px of it.
	private const double StickyWithin = 48;
	// Empty-state illustration shows only with enough vertical room.
	private const double EmptyIconFrom = 400;

	private SupportMineViewModel? _vm;
	private Window? _window;
	private bool _attached;
	private bool _pinnedToBottom = true;

	public SupportMineView()
	{
		InitializeComponent();

		// Enter sends; Shift+Enter still inserts a newline.
		Composer.AddHandler(InputElement.KeyDownEvent, OnComposerKeyDown, RoutingStrategies.Tunnel);

		Scroller.ScrollChanged += OnScrollChanged;
		// Bubble width follows the conversation column, not the window (74% of it).
		Scroller.SizeChanged += (_, e) =>
			Resources["SupportBubbleMaxWidth"] = Math.Clamp((e.NewSize.Width - 40) * 0.74, 240, 600);
		JumpButton.Click += (_, _) => ScrollToEnd(force: true);

		// Side panel only on wide views, see ApplyWidth.
		SizeChanged += (_, e) => ApplyWidth(e.NewSize.Width);

		// The illustration drops out on a short window so the two-line title still fits.
		EmptyState.SizeChanged += (_, e) => EmptyIcon.IsVisible = e.NewSize.Height >= EmptyIconFrom;
	}

	protected override void OnDataContextChanged(EventArgs e)
	{
		base.OnDataContextChanged(e);
		// Unsubscribe and deactivate the previous view model first, or it keeps scrolling and
		// focusing this view after being replaced.
		if (_vm is not null)
		{
			_vm.ScrollToEndRequested -= OnScrollToEndRequested;
			_vm.FocusComposerRequested -= FocusComposer;
			_vm.Deactivate();
		}

		_vm = DataContext as SupportMineViewModel;
		if (_vm is null) return;
		_vm.ScrollToEndRequested += OnScrollToEndRequested;
		_vm.FocusComposerRequested += FocusComposer;
		// Activate only when already attached; otherwise OnAttachedToVisualTree does it, so
		// activation happens once.
		if (_attached) _vm.Activate(IsWindowActive);
	}

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		_attached = true;
		_window = TopLevel.GetTopLevel(this) as Window;
		if (_window is not null) _window.Activated += OnWindowActivated;
		_vm?.Activate(IsWindowActive);

		// Every re-attach starts pinned at the newest message, whatever the reading position was
		// before.
		_pinnedToBottom = true;
		ScrollToEnd(force: true);
		FocusComposer();
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnDetachedFromVisualTree(e);
		_attached = false;
		if (_window is not null) _window.Activated -= OnWindowActivated;
		_window = null;
		_vm?.Deactivate();
	}

	// No window counts as active.
	private bool IsWindowActive() => _window?.IsActive ?? true;

	private void OnWindowActivated(object? sender, EventArgs e) => _vm?.OnWindowActivated();

	// Content is capped at ContentMaxWidth (1180 by default); the side panel shows only from SidePanelFrom.
	private void ApplyWidth(double available)
	{
		var max = this.TryFindResource("ContentMaxWidth", ActualThemeVariant, out var v) && v is double m
			? m : 1180;
		// With the default cap, 1400 available gives 1180 and the side panel shows; 850 hides it.
		var width = Math.Min(available, max);
		// Skips zero sizes reported before layout, so the panel is not hidden by them.
		if (width <= 0) return;

		Root.Width = width;
		SidePanel.IsVisible = width >= SidePanelFrom;
	}

	private void OnComposerKeyDown(object? sender, KeyEventArgs e)
	{
		if (e.Key != Key.Enter || e.KeyModifiers.HasFlag(KeyModifiers.Shift)) return;

		// Enter is marked handled even when sending is not possible, so the composer never gets a
		// newline from plain Enter.
		e.Handled = true;
		if (_vm?.SendCommand.CanExecute(null) == true) _vm.SendCommand.Execute(null);
	}

	// Posted so the focus lands after layout; the caret goes to the end of any draft text.
	private void FocusComposer()
	{
		Dispatcher.UIThread.Post(() =>
		{
			Composer.Focus();
			Composer.CaretIndex = Composer.Text?.Length ?? 0;
		}, DispatcherPriority.Background);
	}

	// A forced request scrolls regardless of the reading position.
	private void OnScrollToEndRequested(bool force)
	{
		if (force) _pinnedToBottom = true;
		// When detached, nothing scrolls; the pill is refreshed instead.
		if (_pinnedToBottom) ScrollToEnd(false);
		else UpdateJumpButton();
	}

	private void ScrollToEnd(bool force)
	{
		if (force) _pinnedToBottom = true;
		// After the new item is measured and laid out.
		Dispatcher.UIThread.Post(() => Scroller.ScrollToEnd(), DispatcherPriority.Background);
	}

	/// <summary>
	/// Clamped at 0 for short content: extent 500, viewport 600, offset 0 gives -100, read as 0.
	/// </summary>
	private double DistanceFromBottom =>
		Math.Max(0, Scroller.Extent.Height - Scroller.Viewport.Height - Scroller.Offset.Y);

	private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
	{
		// Growth is checked first so that new content arriving while pinned never re-evaluates the
		// pin from the offset. A taller extent alone would push the distance past StickyWithin and
		// unpin the view.
		if ((e.ExtentDelta.Y != 0 || e.ViewportDelta.Y != 0) && _pinnedToBottom)
		{
			// Content grew (or the viewport did): stay pinned to the newest message.
			Scroller.ScrollToEnd();
		}
		else if (e.OffsetDelta.Y != 0)
		{
			// The user scrolled: pinned again only when back within StickyWithin of the bottom.
			_pinnedToBottom = DistanceFromBottom <= StickyWithin;
		}
		UpdateJumpButton();
	}

	// Pill shows when there's something newer below and we've detached from the bottom.
	private void UpdateJumpButton() =>
		JumpButton.IsVisible = Scroller.IsVisible && !_pinnedToBottom && DistanceFromBottom > 144;

	// Copies the whole message body.
	private async void OnCopyMessage(object? sender, RoutedEventArgs e)
	{
		// This is an async void handler, so failures are logged here rather than escaping to the
		// dispatcher.
		try
		{
			if ((sender as Control)?.DataContext is not SupportChatMessage msg) return;
			var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
			if (clipboard is null) return;

			await clipboard.SetTextAsync(msg.Body);
			Core.Svc.Toast?.Show(Core.Localization.Loc.T("support-mine.copied"), Core.Ui.ToastKind.Success);
		}
		catch (Exception ex)
		{
			Core.Log.Warn($"support-mine copy failed: {ex.Message}");
		}
	}
}
