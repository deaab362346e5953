/*
 * Builds the panic overlay's whole visual tree in code and runs once, taking a service provider
 * for localized text. It first adds class-based styles to the view, then stacks three layers on a
 * root panel: a full-screen alert layer with a card, a hidden-by-default host for a compact top
 * bar, and a degraded-watch banner. Nearly all changing state comes from bindings against the
 * inherited DataContext (IsActive, Heading, Alerts, Notice flags, IsConfirming, IsMuted) or from
 * dynamic resource brushes, so nothing here needs rebuilding when that state changes. Adding the
 * "over-lock" class to the view swaps which footer parts show, through the lock-only and
 * unlocked-only styles. Named parts go into a NameScope that is attached and completed only after
 * every part exists.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using ZalvoVo.Desktop.Core.Localization;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Panic
{
	public partial class PanicOverlayView : UserControl
	{
		/// <summary>
		/// Creates every style and control for the view, sets the root as Content and attaches the
		/// name scope; the serviceProvider is passed through to every SetLocalized call so
		/// localized text can resolve.
		/// </summary>
		private void BuildLayout(IServiceProvider serviceProvider)
		{
			// Collects the named parts while the tree is built; it is attached to the view and
			// completed only at the end, after every Register call.
			var nameScope = new NameScope();

			// Styles apply to this view's descendants by class, so each control only adds a class
			// name; brushes come from dynamic resources so they follow resource changes.
			Styles.Add(new Style(x => x.OfType<Border>().Class("panic-avatar"))
			{
				Setters =
				{
					new Setter(Layoutable.WidthProperty, 52.0),
					new Setter(Layoutable.HeightProperty, 52.0),
					new Setter(Border.CornerRadiusProperty, new CornerRadius(26.0)),
					new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ErrTintBrush")),
				}
			});
			// Targets a TextBlock that is the direct child of an avatar border, centering its text
			// inside the 52 by 52 circle (radius 26 is half the size).
			Styles.Add(new Style(x => x.OfType<Border>().Class("panic-avatar").Child().OfType<TextBlock>())
			{
				Setters =
				{
					new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("ErrBrush")),
					new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
					new Setter(TextBlock.FontSizeProperty, 18.0),
					new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
					new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
				}
			});
			Styles.Add(new Style(x => x.OfType<TextBlock>().Class("panic-title"))
			{
				Setters =
				{
					new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("ErrBrush")),
					new Setter(TextBlock.FontSizeProperty, 30.0),
					new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
					new Setter(TextBlock.LetterSpacingProperty, 1.5),
				}
			});
			Styles.Add(new Style(x => x.OfType<TextBlock>().Class("panic-name"))
			{
				Setters =
				{
					new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrightBrush")),
					new Setter(TextBlock.FontSizeProperty, 19.0),
					new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
					new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
				}
			});
			// The font family string is a fallback list; the first installed face is used, ending
			// with the generic monospace.
			Styles.Add(new Style(x => x.OfType<TextBlock>().Class("panic-coords"))
			{
				Setters =
				{
					new Setter(TextBlock.FontFamilyProperty, new FontFamily("Consolas,Menlo,DejaVu Sans Mono,monospace")),
					new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrightBrush")),
					new Setter(TextBlock.FontSizeProperty, 14.0),
				}
			});
			Styles.Add(new Style(x => x.OfType<Border>().Class("panic-bar"))
			{
				Setters =
				{
					new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Canvas2Brush")),
					new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("ErrBrush")),
					new Setter(Border.BorderThicknessProperty, new Thickness(2.0)),
					new Setter(Border.CornerRadiusProperty, new CornerRadius(14.0)),
					new Setter(Decorator.PaddingProperty, new Thickness(16.0, 10.0, 10.0, 10.0)),
				}
			});
			// lock-only controls are hidden by default anywhere inside this view.
			Styles.Add(new Style(x => x.OfType<PanicOverlayView>().Descendant().Is<Control>().Class("lock-only"))
			{
				Setters = { new Setter(Visual.IsVisibleProperty, false) }
			});
			// Same specificity as the previous style but added later and scoped to the over-lock
			// class, so when the view has that class it wins and lock-only parts show.
			Styles.Add(new Style(x => x.OfType<PanicOverlayView>().Class("over-lock").Descendant().Is<Control>().Class("lock-only"))
			{
				Setters = { new Setter(Visual.IsVisibleProperty, true) }
			});
			// With over-lock set, the unlocked-only wrappers hide, so the footer shows only the
			// lock footer.
			Styles.Add(new Style(x => x.OfType<PanicOverlayView>().Class("over-lock").Descendant().Is<Control>().Class("unlocked-only"))
			{
				Setters = { new Setter(Visual.IsVisibleProperty, false) }
			});

			// Children of a Panel overlap and draw in add order, so the full host sits underneath,
			// the bar host above it, and the degraded banner added last draws on top.
			var root = new Panel();
			Content = root;

			// Holds the full-screen alert layer; registered by name with the other hosts.
			var fullHost = new Panel { Name = "FullHost" };
			nameScope.Register("FullHost", fullHost);
			root.Children.Add(fullHost);

			var alertLayer = new Grid { Name = "AlertLayer" };
			nameScope.Register("AlertLayer", alertLayer);
			BindResource(alertLayer, Panel.BackgroundProperty, "ScrimBrush");
			// The layer, scrim included, shows only while IsActive is true.
			alertLayer.Bind(Visual.IsVisibleProperty, new Binding("IsActive"));
			// Cycle keeps Tab focus looping inside the alert layer instead of moving to controls
			// behind the scrim.
			KeyboardNavigation.SetTabNavigation(alertLayer, KeyboardNavigationMode.Cycle);
			fullHost.Children.Add(alertLayer);

			// A 55% opaque error-tinted fill stretched over the scrim, under the card.
			var veil = new Border { Opacity = 0.55 };
			BindResource(veil, Border.BackgroundProperty, "ErrTintBrush");
			alertLayer.Children.Add(veil);

			// The card is centered and capped at 780 wide; the margins keep it off the window
			// edges when the window is small.
			var card = new Border
			{
				MaxWidth = 780.0,
				Margin = new Thickness(32.0, 28.0, 32.0, 28.0),
				Padding = new Thickness(0.0),
				BorderThickness = new Thickness(2.0),
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
			};
			card.Classes.Add("card");
			card.Classes.Add("raised");
			BindResource(card, Border.BorderBrushProperty, "ErrBrush");
			alertLayer.Children.Add(card);

			// Rows: header, warning banner, status banner, alert list, footer; only the list row
			// is star-sized, so it takes the leftover height and scrolls, while the auto rows keep
			// their natural size.
			var cardGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto") };
			card.Child = cardGrid;

			// Columns are badge, text (star, so long titles wrap) and the silence button; the
			// header stays in row 0 because no row is set.
			var header = new Grid
			{
				ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
				Margin = new Thickness(28.0, 24.0, 24.0, 12.0),
			};
			cardGrid.Children.Add(header);

			var badge = new Border
			{
				Width = 56.0,
				Height = 56.0,
				CornerRadius = new CornerRadius(16.0),
				VerticalAlignment = VerticalAlignment.Top,
			};
			BindResource(badge, Border.BackgroundProperty, "ErrTintBrush");
			// The warning glyph is 30 inside a 56 square badge, tinted with ErrBrush on an
			// ErrTintBrush fill.
			var badgeIcon = CreateIcon(MaterialIconKind.Warning, 30.0);
			BindResource(badgeIcon, TemplatedControl.ForegroundProperty, "ErrBrush");
			badge.Child = badgeIcon;
			header.Children.Add(badge);

			var headerText = new StackPanel
			{
				Margin = new Thickness(16.0, 0.0, 12.0, 0.0),
				VerticalAlignment = VerticalAlignment.Center,
				Spacing = 4.0,
			};
			Grid.SetColumn(headerText, 1);
			header.Children.Add(headerText);

			var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
			title.Classes.Add("panic-title");
			// Heading is bound here and again on the bar title, so both views show the same text.
			title.Bind(TextBlock.TextProperty, new Binding("Heading"));
			headerText.Children.Add(title);

			var instructions = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold };
			instructions.Classes.Add("body");
			SetLocalized(instructions, TextBlock.TextProperty, "panic.overlay.instructions", serviceProvider);
			headerText.Children.Add(instructions);

			// Same command as the bar's silence button, so either toggles the one shared silence
			// state.
			var silenceButton = new Button
			{
				Name = "SilenceButton",
				VerticalAlignment = VerticalAlignment.Top,
			};
			nameScope.Register("SilenceButton", silenceButton);
			Grid.SetColumn(silenceButton, 2);
			silenceButton.Classes.Add("secondary");
			silenceButton.Bind(Button.CommandProperty, new Binding("ToggleSilenceCommand"));
			SetLocalized(silenceButton, ToolTip.TipProperty, "panic.overlay.silence_tip", serviceProvider);
			// Content comes from a fresh CreateSilenceContent call, because one control cannot sit
			// under two buttons at once.
			silenceButton.Content = CreateSilenceContent();
			header.Children.Add(silenceButton);

			var warningBanner = new Border { Margin = new Thickness(28.0, 0.0, 24.0, 12.0) };
			Grid.SetRow(warningBanner, 1);
			warningBanner.Classes.Add("banner");
			warningBanner.Classes.Add("warn");
			// IsNotNull shows the banner for any non-null CheckProblem, so an empty string still shows
			// an empty banner.
			warningBanner.Bind(Visual.IsVisibleProperty, new Binding("CheckProblem") { Converter = ObjectConverters.IsNotNull });
			cardGrid.Children.Add(warningBanner);

			var warningGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
			warningBanner.Child = warningGrid;

			var warningIcon = CreateIcon(MaterialIconKind.AlertCircle, 18.0);
			warningIcon.VerticalAlignment = VerticalAlignment.Center;
			BindResource(warningIcon, TemplatedControl.ForegroundProperty, "WarnBrush");
			warningGrid.Children.Add(warningIcon);

			var warningText = new TextBlock
			{
				Margin = new Thickness(10.0, 0.0, 0.0, 0.0),
				TextWrapping = TextWrapping.Wrap,
				VerticalAlignment = VerticalAlignment.Center,
			};
			Grid.SetColumn(warningText, 1);
			warningText.Classes.Add("body");
			warningText.Bind(TextBlock.TextProperty, new Binding("CheckProblem"));
			warningGrid.Children.Add(warningText);

			// Row 2, under the warning banner; it shows only while HasNotice is true.
			var statusBanner = new Border { Margin = new Thickness(28.0, 0.0, 24.0, 12.0) };
			Grid.SetRow(statusBanner, 2);
			statusBanner.Classes.Add("banner");
			// Each of ok, err and warn is added or removed as its bound boolean changes, so the
			// banner's look follows the notice kind.
			statusBanner.BindClass("ok", new Binding("NoticeIsSuccess"), null!);
			statusBanner.BindClass("err", new Binding("NoticeIsError"), null!);
			statusBanner.BindClass("warn", new Binding("NoticeIsWarning"), null!);
			statusBanner.Bind(Visual.IsVisibleProperty, new Binding("HasNotice"));
			cardGrid.Children.Add(statusBanner);

			var statusGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
			statusBanner.Child = statusGrid;

			// A SelectableTextBlock lets the user select and copy the notice text.
			var statusText = new SelectableTextBlock
			{
				TextWrapping = TextWrapping.Wrap,
				VerticalAlignment = VerticalAlignment.Center,
			};
			statusText.Classes.Add("body");
			statusText.Bind(TextBlock.TextProperty, new Binding("Notice"));
			statusGrid.Children.Add(statusText);

			var dismissStatusButton = new Button
			{
				Margin = new Thickness(8.0, 0.0, 0.0, 0.0),
				VerticalAlignment = VerticalAlignment.Center,
			};
			Grid.SetColumn(dismissStatusButton, 1);
			dismissStatusButton.Classes.Add("icon");
			dismissStatusButton.Bind(Button.CommandProperty, new Binding("DismissNoticeCommand"));
			SetLocalized(dismissStatusButton, ToolTip.TipProperty, "common.close", serviceProvider);
			dismissStatusButton.Content = CreateIcon(MaterialIconKind.Close, 16.0);
			statusGrid.Children.Add(dismissStatusButton);

			// Horizontal scrolling is off, so the list gets the scroller's width and long alert
			// text wraps instead of widening the card.
			var alertsScroller = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
			Grid.SetRow(alertsScroller, 3);
			cardGrid.Children.Add(alertsScroller);

			var alertsList = new ItemsControl { Margin = new Thickness(24.0, 0.0, 24.0, 8.0) };
			alertsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Alerts"));
			// Each PanicAlertItem gets a control from BuildAlertItem; both lambda arguments are
			// ignored because the item reaches the control as its DataContext.
			alertsList.ItemTemplate = new FuncDataTemplate<PanicAlertItem>((_, _) => BuildAlertItem());
			alertsScroller.Content = alertsList;

			// The footer's three children overlap in row 4; visibility styles and bindings decide
			// which one shows.
			var footer = new Panel();
			Grid.SetRow(footer, 4);
			cardGrid.Children.Add(footer);

			// The footer note binds IsVisible to a negated IsConfirming, and a binding outranks
			// style setters, so the unlocked-only class goes on this wrapper panel for the lock
			// styles to take effect.
			var footerNotePanel = new Panel();
			footerNotePanel.Classes.Add("unlocked-only");
			footer.Children.Add(footerNotePanel);

			var footerNote = new Border
			{
				BorderThickness = new Thickness(0.0, 1.0, 0.0, 0.0),
				Padding = new Thickness(28.0, 12.0, 24.0, 16.0),
			};
			BindResource(footerNote, Border.BorderBrushProperty, "EdgeSoftBrush");
			// The negated binding makes the footer note and the confirm box exclusive: exactly one
			// shows, according to IsConfirming.
			footerNote.Bind(Visual.IsVisibleProperty, new Binding("!IsConfirming"));
			footerNotePanel.Children.Add(footerNote);

			var footerText = new TextBlock { TextWrapping = TextWrapping.Wrap };
			footerText.Classes.Add("caption");
			SetLocalized(footerText, TextBlock.TextProperty, "panic.overlay.footer", serviceProvider);
			footerNote.Child = footerText;

			// Same wrapper reason as the footer note: the confirm box binds IsVisible to
			// IsConfirming, so the lock styles act on this panel instead.
			var confirmPanel = new Panel();
			confirmPanel.Classes.Add("unlocked-only");
			footer.Children.Add(confirmPanel);

			// Named and registered so it can be found through the view's name scope; it shows only
			// while IsConfirming is true.
			var confirmBox = new Border
			{
				Name = "ConfirmBox",
				Margin = new Thickness(24.0, 4.0, 24.0, 20.0),
			};
			nameScope.Register("ConfirmBox", confirmBox);
			confirmBox.Classes.Add("banner");
			confirmBox.Classes.Add("err");
			confirmBox.Bind(Visual.IsVisibleProperty, new Binding("IsConfirming"));
			confirmPanel.Children.Add(confirmBox);

			var confirmGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
			confirmBox.Child = confirmGrid;

			var confirmText = new StackPanel
			{
				Spacing = 4.0,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0.0, 0.0, 16.0, 0.0),
			};
			confirmGrid.Children.Add(confirmText);

			var confirmTitle = new TextBlock { TextWrapping = TextWrapping.Wrap };
			confirmTitle.Classes.Add("h3");
			SetLocalized(confirmTitle, TextBlock.TextProperty, "panic.resolve.confirm_title", serviceProvider);
			confirmText.Children.Add(confirmTitle);

			var confirmMessage = new TextBlock { TextWrapping = TextWrapping.Wrap };
			confirmMessage.Classes.Add("body");
			confirmMessage.Bind(TextBlock.TextProperty, new Binding("ConfirmBody"));
			confirmText.Children.Add(confirmMessage);

			var confirmButtons = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 10.0,
				VerticalAlignment = VerticalAlignment.Center,
			};
			Grid.SetColumn(confirmButtons, 1);
			confirmGrid.Children.Add(confirmButtons);

			// The cancel button is named and registered; the resolve button next to it is not.
			var confirmCancel = new Button { Name = "ConfirmCancel" };
			nameScope.Register("ConfirmCancel", confirmCancel);
			confirmCancel.Classes.Add("secondary");
			SetLocalized(confirmCancel, ContentControl.ContentProperty, "common.cancel", serviceProvider);
			// Cancel and confirm each run their own command; the buttons keep no state of their
			// own.
			confirmCancel.Bind(Button.CommandProperty, new Binding("CancelResolveCommand"));
			confirmButtons.Children.Add(confirmCancel);

			var confirmResolve = new Button();
			confirmResolve.Classes.Add("danger");
			SetLocalized(confirmResolve, ContentControl.ContentProperty, "panic.resolve.confirm_button", serviceProvider);
			confirmResolve.Bind(Button.CommandProperty, new Binding("ConfirmResolveCommand"));
			confirmButtons.Children.Add(confirmResolve);

			// Shown only when the view has over-lock, through the lock-only styles; it has no
			// binding of its own.
			var lockFooter = new Border
			{
				BorderThickness = new Thickness(0.0, 1.0, 0.0, 0.0),
				Padding = new Thickness(28.0, 12.0, 24.0, 16.0),
			};
			lockFooter.Classes.Add("lock-only");
			BindResource(lockFooter, Border.BorderBrushProperty, "EdgeSoftBrush");
			footer.Children.Add(lockFooter);

			var lockGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
			lockFooter.Child = lockGrid;

			var lockIcon = CreateIcon(MaterialIconKind.LockOutline, 18.0);
			lockIcon.VerticalAlignment = VerticalAlignment.Center;
			BindResource(lockIcon, TemplatedControl.ForegroundProperty, "DimBrush");
			lockGrid.Children.Add(lockIcon);

			var lockText = new TextBlock
			{
				Margin = new Thickness(10.0, 0.0, 16.0, 0.0),
				TextWrapping = TextWrapping.Wrap,
				VerticalAlignment = VerticalAlignment.Center,
			};
			Grid.SetColumn(lockText, 1);
			lockText.Classes.Add("caption");
			SetLocalized(lockText, TextBlock.TextProperty, "panic.lock.footer", serviceProvider);
			lockGrid.Children.Add(lockText);

			var lockShowUnlock = new Button { VerticalAlignment = VerticalAlignment.Center };
			Grid.SetColumn(lockShowUnlock, 2);
			lockShowUnlock.Classes.Add("primary");
			// A Click handler instead of a command binding, so this action runs in the view's
			// OnShowUnlock.
			lockShowUnlock.Click += OnShowUnlock;
			SetLocalized(lockShowUnlock, ToolTip.TipProperty, "panic.lock.show_unlock_tip", serviceProvider);
			lockShowUnlock.Content = CreateLabeledContent(MaterialIconKind.LockOpenOutline, "panic.lock.show_unlock", serviceProvider);
			lockGrid.Children.Add(lockShowUnlock);

			// Starts hidden, so only the full host shows at first; the bar inside also needs
			// IsActive to be true before it appears.
			var barHost = new Panel { Name = "BarHost", IsVisible = false };
			nameScope.Register("BarHost", barHost);
			root.Children.Add(barHost);

			var bar = new Border
			{
				MaxWidth = 760.0,
				Margin = new Thickness(16.0, 16.0, 16.0, 0.0),
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Top,
			};
			bar.Classes.Add("panic-bar");
			// Bound to the same IsActive as the alert layer, so the bar also hides when the alert
			// ends, even while its host stays visible.
			bar.Bind(Visual.IsVisibleProperty, new Binding("IsActive"));
			barHost.Children.Add(bar);

			// Columns are icon, text (star, so it wraps), silence button and the show-alert
			// button.
			var barGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
			bar.Child = barGrid;

			var barIcon = CreateIcon(MaterialIconKind.Warning, 22.0);
			barIcon.VerticalAlignment = VerticalAlignment.Center;
			BindResource(barIcon, TemplatedControl.ForegroundProperty, "ErrBrush");
			barGrid.Children.Add(barIcon);

			var barText = new StackPanel
			{
				Margin = new Thickness(12.0, 0.0, 16.0, 0.0),
				VerticalAlignment = VerticalAlignment.Center,
			};
			Grid.SetColumn(barText, 1);
			barGrid.Children.Add(barText);

			var barTitle = new TextBlock
			{
				FontWeight = FontWeight.Bold,
				FontSize = 15.0,
				TextWrapping = TextWrapping.Wrap,
			};
			barTitle.Bind(TextBlock.TextProperty, new Binding("Heading"));
			BindResource(barTitle, TextBlock.ForegroundProperty, "ErrBrush");
			barText.Children.Add(barTitle);

			var barSubtitle = new TextBlock { TextWrapping = TextWrapping.Wrap };
			barSubtitle.Classes.Add("caption");
			// The subtitle shows the bound Names value under the heading.
			barSubtitle.Bind(TextBlock.TextProperty, new Binding("Names"));
			barText.Children.Add(barSubtitle);

			var barSilenceButton = new Button
			{
				Margin = new Thickness(0.0, 0.0, 8.0, 0.0),
				VerticalAlignment = VerticalAlignment.Center,
			};
			Grid.SetColumn(barSilenceButton, 2);
			barSilenceButton.Classes.Add("secondary");
			barSilenceButton.Bind(Button.CommandProperty, new Binding("ToggleSilenceCommand"));
			SetLocalized(barSilenceButton, ToolTip.TipProperty, "panic.overlay.silence_tip", serviceProvider);
			// A second, separate silence content tree; its icons and label bind to the same
			// IsMuted and SilenceLabel as the header button.
			barSilenceButton.Content = CreateSilenceContent();
			barGrid.Children.Add(barSilenceButton);

			var showAlertButton = new Button { VerticalAlignment = VerticalAlignment.Center };
			Grid.SetColumn(showAlertButton, 3);
			showAlertButton.Classes.Add("danger");
			// Handled by the view's OnShowAlert rather than a bound command.
			showAlertButton.Click += OnShowAlert;
			showAlertButton.Content = CreateLabeledContent(MaterialIconKind.Check, "panic.lock.show_alert", serviceProvider);
			barGrid.Children.Add(showAlertButton);

			// Added to root after both hosts, so it draws above the full overlay and the bar. It
			// does not follow IsActive and shows whenever ShowDegradedBanner is true.
			var degradedBanner = new Border
			{
				MaxWidth = 600.0,
				Margin = new Thickness(16.0, 10.0, 84.0, 0.0),
				HorizontalAlignment = HorizontalAlignment.Right,
				VerticalAlignment = VerticalAlignment.Top,
			};
			// Shown only when ShowDegradedBanner is true.
			degradedBanner.Bind(Visual.IsVisibleProperty, new Binding("ShowDegradedBanner"));
			// The outer border supplies background and RadiusMd corners; the inner one takes the
			// err banner styling.
			BindResource(degradedBanner, Border.BackgroundProperty, "Canvas2Brush");
			BindResource(degradedBanner, Border.CornerRadiusProperty, "RadiusMd");
			root.Children.Add(degradedBanner);

			var degradedInner = new Border();
			degradedInner.Classes.Add("banner");
			degradedInner.Classes.Add("err");
			degradedBanner.Child = degradedInner;

			var degradedGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
			degradedInner.Child = degradedGrid;

			var degradedIcon = CreateIcon(MaterialIconKind.AlertCircle, 20.0);
			degradedIcon.VerticalAlignment = VerticalAlignment.Center;
			BindResource(degradedIcon, TemplatedControl.ForegroundProperty, "ErrBrush");
			degradedGrid.Children.Add(degradedIcon);

			var degradedText = new TextBlock
			{
				Margin = new Thickness(10.0, 0.0, 12.0, 0.0),
				TextWrapping = TextWrapping.Wrap,
				VerticalAlignment = VerticalAlignment.Center,
			};
			Grid.SetColumn(degradedText, 1);
			degradedText.Classes.Add("body");
			SetLocalized(degradedText, TextBlock.TextProperty, "panic.watch.degraded", serviceProvider);
			degradedGrid.Children.Add(degradedText);

			var retryHealthButton = new Button { VerticalAlignment = VerticalAlignment.Center };
			Grid.SetColumn(retryHealthButton, 2);
			retryHealthButton.Classes.Add("secondary");
			// The retry button runs CheckNowCommand from the DataContext.
			retryHealthButton.Bind(Button.CommandProperty, new Binding("CheckNowCommand"));
			SetLocalized(retryHealthButton, ContentControl.ContentProperty, "panic.watch.check_now", serviceProvider);
			degradedGrid.Children.Add(retryHealthButton);

			// Attaching the scope to the view lets the registered names be looked up from it;
			// Complete runs last, after all five hosts and parts are registered.
			NameScope.SetNameScope(this, nameScope);
			nameScope.Complete();
		}

		/// <summary>
		/// Builds a button body of bell icons and a label; every binding resolves against the
		/// DataContext inherited from the button that hosts it.
		/// </summary>
		private static StackPanel CreateSilenceContent()
		{
			var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8.0 };

			var silenceIcon = CreateIcon(MaterialIconKind.BellOff, 18.0);
			// Paired with the next icon through opposite IsMuted bindings, so exactly one of
			// the two icons shows.
			silenceIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsMuted"));
			content.Children.Add(silenceIcon);

			var unsilenceIcon = CreateIcon(MaterialIconKind.Bell, 18.0);
			unsilenceIcon.Bind(Visual.IsVisibleProperty, new Binding("IsMuted"));
			content.Children.Add(unsilenceIcon);

			var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
			// SilenceLabel is bound rather than localized here, so the DataContext supplies the
			// wording for the muted and unmuted states.
			label.Bind(TextBlock.TextProperty, new Binding("SilenceLabel"));
			content.Children.Add(label);

			return content;
		}

		/// <summary>
		/// Returns an 18 unit icon and a localized label side by side with 8 spacing; for example
		/// the bar's show-alert button uses the Check icon with the panic.lock.show_alert key.
		/// </summary>
		private static StackPanel CreateLabeledContent(MaterialIconKind kind, string key, IServiceProvider serviceProvider)
		{
			var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8.0 };
			content.Children.Add(CreateIcon(kind, 18.0));

			var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
			SetLocalized(label, TextBlock.TextProperty, key, serviceProvider);
			content.Children.Add(label);

			return content;
		}

		/// <summary>
		/// Width and height are set to the same value, so each icon is square, for example 18 by 18
		/// for button icons.
		/// </summary>
		private static MaterialIcon CreateIcon(MaterialIconKind kind, double size)
		{
			return new MaterialIcon { Kind = kind, Width = size, Height = size };
		}

		/// <summary>
		/// Binds through a DynamicResourceExtension, so the property is looked up by key from the
		/// resources in scope and updates if that resource changes.
		/// </summary>
		private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
		{
			target.Bind(property, new DynamicResourceExtension(key));
		}

		/// <summary>
		/// Asks a TExtension built from the key for a value; if it returns a binding the property
		/// follows it, otherwise the plain value is set once and does not update.
		/// </summary>
		private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
		{
			object value = new TExtension(key).ProvideValue(serviceProvider);
			// The IBinding check picks Bind for a live localized value and SetValue for a fixed
			// one, so both kinds of result work.
			if (value is IBinding binding)
			{
				target.Bind(property, binding);
			}
			else
			{
				target.SetValue(property, value);
			}
		}
	}
}
