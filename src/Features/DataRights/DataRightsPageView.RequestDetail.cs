/*
 * Builds the detail card for a data rights request entirely in code, as a tree of Avalonia
 * controls whose plain binding paths resolve against whatever DataContext the card inherits where
 * the caller places it. The card stacks a header, a status pill, a four-row grid of facts, the
 * sent message, an optional latest reply, a closed note and a support button, with dividers
 * between some groups. Every fixed label goes through SetLocalized, which asks the localization
 * markup extension for a value using the caller's service provider. The support button alone binds
 * past the item, to the DataContext of the nearest ancestor UserControl.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using ZalvoVo.Desktop.Core.Localization;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.DataRights;

/// <summary>
/// Data rights requests. Every request keeps its reference number, which the
/// detail card shows with a button to copy it.
/// </summary>
public partial class DataRightsPageView : UserControl
{
	private const double RowTitleFontSize = 16;

	/// <summary>
	/// Builds the detail card for the selected request.
	/// </summary>
	internal Control BuildRequestDetail(IServiceProvider services)
	{
		// Only padding is set here; the "card" class and the other style classes below leave the
		// rest of the look to styles defined elsewhere.
		var card = new Border { Padding = new Thickness(20) };
		card.Classes.Add("card");

		var body = new StackPanel { Spacing = 16 };
		card.Child = body;

		// Header: icon tile, title and subtitle.
		var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
		body.Children.Add(header);

		var tile = new Border
		{
			Width = 40,
			Height = 40,
			VerticalAlignment = VerticalAlignment.Top,
		};
		tile.Classes.Add("tile");
		header.Children.Add(tile);

		var tileIcon = new MaterialIcon();
		// Binding to KindProperty needs the Icon value to resolve to a MaterialIconKind; the tile
		// only sizes and frames the icon.
		tileIcon.Bind(MaterialIcon.KindProperty, new Binding("Icon"));
		tileIcon.Width = 20;
		tileIcon.Height = 20;
		tile.Child = tileIcon;

		var headings = new StackPanel
		{
			Margin = new Thickness(12, 0, 0, 0),
			VerticalAlignment = VerticalAlignment.Center,
			Spacing = 2,
		};
		// The tile keeps the default column 0, so the Auto column takes the 40-wide tile and the
		// star column gives the headings the rest of the width.
		Grid.SetColumn(headings, 1);
		header.Children.Add(headings);

		var title = new TextBlock();
		title.Classes.Add("h3");
		title.Bind(TextBlock.TextProperty, new Binding("Title"));
		headings.Children.Add(title);

		var subtitle = new TextBlock();
		subtitle.Classes.Add("caption");
		subtitle.Bind(TextBlock.TextProperty, new Binding("Legal"));
		headings.Children.Add(subtitle);

		// Status pill.
		var pill = new Border();
		pill.Classes.Add("pill");
		// Each flag toggles its own class independently, so two true flags give the pill two
		// classes at once, and all false leaves only the base "pill" style.
		pill.BindClass("teal", new Binding("IsTeal"), null);
		pill.BindClass("ok", new Binding("IsOk"), null);
		pill.BindClass("warn", new Binding("IsWarn"), null);
		pill.BindClass("err", new Binding("IsErr"), null);
		body.Children.Add(pill);

		var pillText = new TextBlock();
		pillText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
		pill.Child = pillText;

		body.Children.Add(CreateDivider());

		// Facts: reference, sent, due, reply.
		var facts = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("Auto,*"),
			RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
		};
		body.Children.Add(facts);

		// The label takes the row index passed in and stays in column 0; rows 0 to 3 match the
		// four Auto row definitions, so adding a fact means adding a row definition too.
		facts.Children.Add(CreateFactLabel("data-rights.detail.reference", 0, services));

		var referenceRow = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 4,
			Margin = new Thickness(0, 0, 0, 12),
		};
		// Each value cell sets row and column itself; the 12 bottom margin on rows 0 to 2 makes
		// the gap between facts, and the reply row in row 3 has none because nothing follows it.
		Grid.SetRow(referenceRow, 0);
		Grid.SetColumn(referenceRow, 1);
		facts.Children.Add(referenceRow);

		var reference = new SelectableTextBlock();
		// Font and brush come through DynamicResourceExtension rather than a fixed value, so they
		// follow a resource change such as a theme switch after the card is built.
		reference.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("MonoFont"));
		reference.FontSize = 13;
		reference.VerticalAlignment = VerticalAlignment.Center;
		reference.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrightBrush"));
		reference.Bind(TextBlock.TextProperty, new Binding("ReferenceText"));
		reference.TextWrapping = TextWrapping.Wrap;
		referenceRow.Children.Add(reference);

		var copyButton = new Button
		{
			Padding = new Thickness(5),
			VerticalAlignment = VerticalAlignment.Center,
		};
		copyButton.Classes.Add("icon");
		// The handler is wired on every call, so each card built gets its own subscription on its
		// own button.
		copyButton.Click += CopyRef_Click;
		// Tag holds the raw Reference, while the text block shows ReferenceText.
		copyButton.Bind(Control.TagProperty, new Binding("Reference"));
		// With HasReference false the whole button is hidden, and the horizontal StackPanel then
		// holds only the text.
		copyButton.Bind(Visual.IsVisibleProperty, new Binding("HasReference"));
		SetLocalized(copyButton, ToolTip.TipProperty, "data-rights.detail.copy_ref", services);
		copyButton.Content = new MaterialIcon
		{
			Kind = MaterialIconKind.ContentCopy,
			Width = 16,
			Height = 16,
		};
		referenceRow.Children.Add(copyButton);

		facts.Children.Add(CreateFactLabel("data-rights.detail.sent", 1, services));

		var sent = new TextBlock
		{
			FontSize = 13,
			Margin = new Thickness(0, 0, 0, 12),
		};
		Grid.SetRow(sent, 1);
		Grid.SetColumn(sent, 1);
		sent.Bind(TextBlock.TextProperty, new Binding("SentLong"));
		facts.Children.Add(sent);

		facts.Children.Add(CreateFactLabel("data-rights.detail.due", 2, services));

		var dueStack = new StackPanel
		{
			Margin = new Thickness(0, 0, 0, 12),
			Spacing = 1,
		};
		// Due date and countdown caption share grid row 2 by stacking inside one panel, which
		// carries the row margin for both lines.
		Grid.SetRow(dueStack, 2);
		Grid.SetColumn(dueStack, 1);
		facts.Children.Add(dueStack);

		var due = new TextBlock { FontSize = 13 };
		due.Bind(TextBlock.TextProperty, new Binding("DueLong"));
		dueStack.Children.Add(due);

		var dueCaption = new TextBlock();
		dueCaption.Classes.Add("caption");
		dueCaption.Bind(TextBlock.TextProperty, new Binding("DueHint"));
		// The caption line only appears when ShowCountdown is true, so an empty caption takes no
		// space.
		dueCaption.Bind(Visual.IsVisibleProperty, new Binding("ShowCountdown"));
		dueStack.Children.Add(dueCaption);

		facts.Children.Add(CreateFactLabel("data-rights.detail.reply", 3, services));

		var reply = new TextBlock { FontSize = 13 };
		Grid.SetRow(reply, 3);
		Grid.SetColumn(reply, 1);
		reply.Bind(TextBlock.TextProperty, new Binding("ReplyText"));
		facts.Children.Add(reply);

		body.Children.Add(CreateDivider());

		// What the person sent.
		var sentSection = new StackPanel { Spacing = 6 };
		body.Children.Add(sentSection);

		var sentLabel = new TextBlock();
		sentLabel.Classes.Add("dlabel");
		SetLocalized(sentLabel, TextBlock.TextProperty, "data-rights.detail.what_you_sent", services);
		sentSection.Children.Add(sentLabel);

		var message = new SelectableTextBlock
		{
			FontSize = 13,
			LineHeight = 19,
			TextWrapping = TextWrapping.Wrap,
		};
		message.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("DimBrush"));
		message.Bind(TextBlock.TextProperty, new Binding("Details"));
		sentSection.Children.Add(message);

		// Latest reply.
		var replySection = new StackPanel { Spacing = 6 };
		// The label and reply box sit inside this section, so HasReply false hides the heading
		// together with the reply text rather than leaving an empty box.
		replySection.Bind(Visual.IsVisibleProperty, new Binding("HasReply"));
		body.Children.Add(replySection);

		var replyLabel = new TextBlock();
		replyLabel.Classes.Add("dlabel");
		SetLocalized(replyLabel, TextBlock.TextProperty, "data-rights.detail.latest_reply", services);
		replySection.Children.Add(replyLabel);

		var replyBox = new Border();
		replyBox.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Canvas3Brush"));
		replyBox.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("RadiusMd"));
		replyBox.Padding = new Thickness(12, 10, 12, 10);
		replySection.Children.Add(replyBox);

		var latestReply = new SelectableTextBlock
		{
			FontSize = 13,
			LineHeight = 19,
			TextWrapping = TextWrapping.Wrap,
		};
		latestReply.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrightBrush"));
		latestReply.Bind(TextBlock.TextProperty, new Binding("ReplyPreview"));
		replyBox.Child = latestReply;

		// Notes.
		var closedNote = new TextBlock();
		closedNote.Classes.Add("caption");
		// The closed note's text is always localized and set, but it shows only while IsClosed is
		// true.
		closedNote.Bind(Visual.IsVisibleProperty, new Binding("IsClosed"));
		SetLocalized(closedNote, TextBlock.TextProperty, "data-rights.detail.closed_note", services);
		body.Children.Add(closedNote);

		// Open support, driven by the page's view model.
		var supportButton = new Button { HorizontalAlignment = HorizontalAlignment.Left };
		supportButton.Classes.Add("secondary");
		// FindAncestor walks up to the nearest UserControl and reads its DataContext; until that
		// ancestor is found the fallback false keeps the button hidden.
		supportButton.Bind(Visual.IsVisibleProperty, new Binding("DataContext.CanOpenSupport")
		{
			RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
			FallbackValue = false,
		});
		// The fallback null leaves the button with no command while the ancestor's DataContext
		// cannot be reached.
		supportButton.Bind(Button.CommandProperty, new Binding("DataContext.OpenSupportCommand")
		{
			RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
			FallbackValue = null,
		});
		body.Children.Add(supportButton);

		var supportContent = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 8,
		};
		supportButton.Content = supportContent;

		supportContent.Children.Add(new MaterialIcon
		{
			Kind = MaterialIconKind.OpenInNew,
			Width = 16,
			Height = 16,
		});

		var supportText = new TextBlock();
		SetLocalized(supportText, TextBlock.TextProperty, "data-rights.detail.open_support", services);
		// Binding to the parent Button's Foreground lets the text follow the colours that the
		// "secondary" button style applies in its different states.
		supportText.Bind(TextBlock.ForegroundProperty, new Binding("Foreground")
		{
			RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) },
		});
		supportContent.Children.Add(supportText);

		return card;
	}

	/// <summary>
	/// A bare Border with the "divider" class; its size and colour come only from styles.
	/// </summary>
	private static Border CreateDivider()
	{
		var divider = new Border();
		divider.Classes.Add("divider");
		return divider;
	}

	/// <summary>
	/// Used for the four fact labels: row 2 with the due key places the label beside the due stack,
	/// which sits in the same row.
	/// </summary>
	private static TextBlock CreateFactLabel(string key, int row, IServiceProvider services)
	{
		var label = new TextBlock();
		Grid.SetRow(label, row);
		label.Classes.Add("dlabel");
		SetLocalized(label, TextBlock.TextProperty, key, services);
		return label;
	}

	private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider services)
	{
		// ProvideValue may return a binding or a plain value, so both cases are handled: a binding
		// is attached to the property, and anything else is stored once with SetValue.
		var value = new TExtension(key).ProvideValue(services);
		if (value is IBinding binding)
			target.Bind(property, binding);
		else
			target.SetValue(property, value);
	}
}
