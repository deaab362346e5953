/*
 * Builds, in code, the control for one step of the wizard's side rail: a button whose content is a
 * grid holding a round step marker and a column with title and value text. Every visual state
 * comes from string bindings resolved against the item's DataContext, so the same tree serves any
 * step object exposing IsCurrent, IsDone, CanJump, JumpCommand, Number and the other bound names.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Wizards.Child;

public partial class AddChildView : UserControl
{
    /// <summary>
    /// Returns a new tree on each call, so no controls are shared between rail items.
    /// </summary>
    private static Control BuildRailItem()
    {
        var button = new Button();
        button.Classes.Add("railitem");
        // BindClass adds the style class while the bound value is true and removes it otherwise.
        button.BindClass("current", new Binding("IsCurrent"), null);
        button.BindClass("done", new Binding("IsDone"), null);
        // A step whose CanJump is false is shown disabled.
        button.Bind(InputElement.IsEnabledProperty, new Binding("CanJump"));
        button.Bind(Button.CommandProperty, new Binding("JumpCommand"));
        button.Bind(ToolTip.TipProperty, new Binding("JumpTip"));
        button.Bind(AutomationProperties.NameProperty, new Binding("Title"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        button.Content = grid;

        var dot = new Border();
        dot.Classes.Add("stepdot");
        // The dot repeats the button's class bindings so styles can target it directly.
        dot.BindClass("current", new Binding("IsCurrent"), null);
        dot.BindClass("done", new Binding("IsDone"), null);
        grid.Children.Add(dot);

        var dotPanel = new Panel();
        dot.Child = dotPanel;

        var number = new TextBlock();
        number.Bind(TextBlock.TextProperty, new Binding("Number"));
        // Number and check share one Panel and overlap; their visibility bindings decide which
        // appears.
        number.Bind(Visual.IsVisibleProperty, new Binding("ShowNumber"));
        dotPanel.Children.Add(number);

        var check = new MaterialIcon
        {
            Kind = MaterialIconKind.Check
        };
        check.Bind(Visual.IsVisibleProperty, new Binding("IsDone"));
        dotPanel.Children.Add(check);

        var texts = new StackPanel
        {
            Margin = new Thickness(12, 3, 0, 0)
        };
        // Column 1 is the star column, so the texts take the width left after the Auto-sized dot.
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);

        var title = new TextBlock();
        title.Classes.Add("railtitle");
        title.Classes.Add("oneline");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        texts.Children.Add(title);

        var value = new TextBlock();
        value.Classes.Add("railvalue");
        value.Classes.Add("oneline");
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        value.Bind(Visual.IsVisibleProperty, new Binding("HasValue"));
        // The tooltip repeats Value so the full text can be read on hover.
        value.Bind(ToolTip.TipProperty, new Binding("Value"));
        texts.Children.Add(value);

        return button;
    }
}
