using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Wizards.External;

/// <summary>
/// Clickable vertical stepper of the "External" wizard: each step is a button with a dot
/// (number or check), a line to the next step and a title/caption. The current/done/jump
/// styles are bound by class.
/// </summary>
public partial class AddExternalView : UserControl
{
    // -- Stepper step -----------------------------------------------------------------------

    private static Button BuildRailStep()
    {
        var button = new Button();
        button.Classes.Add("railstep");
        // Every binding here resolves against the button's DataContext.
        button.BindClass("jump", new Binding("CanJump"), null);
        button.Bind(Button.CommandProperty, new Binding("JumpCommand"));
        button.Bind(ToolTip.TipProperty, new Binding("JumpTip"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("28,*"),
            RowDefinitions = new RowDefinitions("Auto,*"),
        };
        button.Content = grid;

        // Dot: the number while the step is not done, a check after.
        var dot = new Border();
        grid.Children.Add(dot);
        dot.Classes.Add("dot");
        dot.BindClass("done", new Binding("IsDone"), null);
        dot.BindClass("current", new Binding("IsCurrent"), null);

        var dotContent = new Panel();
        dot.Child = dotContent;

        var number = new TextBlock();
        dotContent.Children.Add(number);
        number.Bind(TextBlock.TextProperty, new Binding("Number"));
        number.Bind(Visual.IsVisibleProperty, new Binding("ShowNumber"));

        var check = new MaterialIcon
        {
            Kind = MaterialIconKind.Check,
            Width = 15,
            Height = 15,
        };
        dotContent.Children.Add(check);
        // A dynamic resource lets the brush change when the theme's resources change.
        check.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TealBrightBrush"));
        // The check shows exactly when the number is hidden, because both are driven by the same
        // ShowNumber flag.
        check.Bind(Visual.IsVisibleProperty, new Binding("!ShowNumber"));

        // Line to the next step.
        var line = new Border();
        grid.Children.Add(line);
        Grid.SetRow(line, 1);
        line.Classes.Add("railline");
        line.BindClass("done", new Binding("IsDone"), null);
        // HasLine is false on the last step, so that step draws no trailing line.
        line.Bind(Visual.IsVisibleProperty, new Binding("HasLine"));
        line.Margin = new Thickness(0, 4, 0, 0);
        line.VerticalAlignment = VerticalAlignment.Stretch;

        // Title + caption.
        var texts = new StackPanel();
        grid.Children.Add(texts);
        Grid.SetColumn(texts, 1);
        // Spanning both rows lets the text block set the step's height. The line's row then
        // stretches to fill whatever space is left below the dot.
        Grid.SetRowSpan(texts, 2);
        // The bottom margin of 14 is the gap between steps, and the line also spans it.
        texts.Margin = new Thickness(12, 5, 0, 14);
        texts.Spacing = 2;

        var title = new TextBlock();
        texts.Children.Add(title);
        title.Classes.Add("railtitle");
        title.BindClass("current", new Binding("IsCurrent"), null);
        title.BindClass("done", new Binding("IsDone"), null);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var subtitle = new TextBlock();
        texts.Children.Add(subtitle);
        subtitle.Classes.Add("caption");
        subtitle.Classes.Add("muted");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Value"));
        subtitle.Bind(Visual.IsVisibleProperty, new Binding("HasValue"));
        // Keeping the caption on one trimmed line stops long captions from making a step taller.
        subtitle.TextTrimming = TextTrimming.CharacterEllipsis;
        subtitle.TextWrapping = TextWrapping.NoWrap;

        return button;
    }
}
