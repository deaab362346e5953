/*
 * Builds in code the visuals for a wizard's step rail. Each step is a button that shows a status
 * dot (a number or a check mark), a title and a summary, all bound to properties of the step item
 * it displays.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Wizards.Terminal;

public partial class AddTerminalView : UserControl {
	private static readonly FuncTemplate<Panel?> StepRailPanel = new(() => new StackPanel { Spacing = 2 });
	/// <summary>
	/// Both template arguments are ignored, so each item gets a fresh control tree whose content
	/// comes only from bindings resolved against the item.
	/// </summary>
	private static readonly FuncDataTemplate<object> StepRailItem = new((_, _) => BuildRailStep());
	private static readonly FuncTemplate<Panel?> WrapItemsPanel = new(() => new WrapPanel());

	private static Control BuildRailStep() {
		var step = new Button();
		step.Classes.Add("railstep");
		// The "current" class follows IsCurrent, so styles can set the highlighted step apart.
		step.BindClass("current", new Binding("IsCurrent"), null);
		step.Bind(Button.CommandProperty, new Binding("GoCommand"));
		// Hit testing and focus both follow IsReachable, so a step that cannot be selected ignores
		// clicks and Tab while the button stays enabled.
		step.Bind(InputElement.IsHitTestVisibleProperty, new Binding("IsReachable"));
		step.Bind(InputElement.FocusableProperty, new Binding("IsReachable"));

		var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
		step.Content = grid;

		var dot = new Border();
		grid.Children.Add(dot);
		dot.Classes.Add("dot");
		dot.BindClass("current", new Binding("IsCurrent"), null);
		dot.BindClass("done", new Binding("IsDone"), null);

		var dotContent = new Panel();
		dot.Child = dotContent;

		var number = new TextBlock();
		// The number and the check share one Panel, so they overlap in the same spot; ShowNumber
		// and IsDone decide which is visible.
		dotContent.Children.Add(number);
		number.Bind(TextBlock.TextProperty, new Binding("Number"));
		number.Bind(Visual.IsVisibleProperty, new Binding("ShowNumber"));

		var check = new MaterialIcon();
		dotContent.Children.Add(check);
		check.Kind = MaterialIconKind.Check;
		check.Bind(Visual.IsVisibleProperty, new Binding("IsDone"));

		var texts = new StackPanel();
		grid.Children.Add(texts);
		// Column 1 is the star column, so the texts take the width left beside the Auto-sized dot.
		Grid.SetColumn(texts, 1);
		texts.Margin = new Thickness(12, 0, 0, 0);
		texts.Spacing = 1;
		texts.VerticalAlignment = VerticalAlignment.Center;

		var title = new TextBlock();
		texts.Children.Add(title);
		title.Classes.Add("body");
		title.Classes.Add("oneline");
		title.FontWeight = FontWeight.SemiBold;
		title.Bind(TextBlock.TextProperty, new Binding("Title"));

		var summary = new TextBlock();
		texts.Children.Add(summary);
		summary.Classes.Add("caption");
		summary.Classes.Add("oneline");
		// The "!" negates the bound value, so "faint" applies only when HasSummary is false.
		summary.BindClass("faint", new Binding("!HasSummary"), null);
		summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
		// The tooltip repeats the summary, so its full text can be read on hover.
		summary.Bind(ToolTip.TipProperty, new Binding("Summary"));

		return step;
	}
}
