/*
 * Builds the controls for the staff wizard's step rail and its pickable chips in code, as
 * templates that create fresh controls for every bound item. Controls are wired only by binding
 * paths, so a rail item must expose IsCurrent, IsDone, GoCommand, IsReachable, Number, ShowNumber,
 * ShowTick, Title, Summary and HasSummary, and a chip item must expose Text and PickCommand.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Wizards.Staff;

public partial class AddStaffView : UserControl
{
    #region Templates

    /// <summary>
    /// The item argument is ignored; bindings resolve against the DataContext the items control
    /// gives the generated button.
    /// </summary>
    private static readonly IDataTemplate StepRailItemTemplate =
        new FuncDataTemplate<object>((_, _) => BuildStepRailItem());

    /// <summary>
    /// Chips run left to right and wrap onto a new row when the width runs out.
    /// </summary>
    private static readonly ITemplate<Panel?> ChipPanelTemplate =
        new FuncTemplate<Panel?>(() => new WrapPanel());

    private static readonly IDataTemplate ChipTemplate =
        new FuncDataTemplate<object>((_, _) => BuildChip());

    private static Control BuildStepRailItem()
    {
        var button = new Button { Margin = new Thickness(0, 0, 0, 2) };
        button.Classes.Add("railstep");
        // The "current" and "done" classes follow IsCurrent and IsDone, letting styles mark the
        // step's state.
        button.BindClass("current", new Binding("IsCurrent"), null!);
        button.BindClass("done", new Binding("IsDone"), null!);
        button.Bind(Button.CommandProperty, new Binding("GoCommand"));
        // The step stays disabled while IsReachable is false, so its GoCommand cannot be clicked.
        button.Bind(InputElement.IsEnabledProperty, new Binding("IsReachable"));

        // Column 0 sizes to the dot, column 1 takes the remaining width for the text.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        button.Content = grid;

        var dot = new Border { VerticalAlignment = VerticalAlignment.Top };
        dot.Classes.Add("stepdot");
        grid.Children.Add(dot);

        // Number and check share one Panel cell so they draw in the same spot; ShowNumber and
        // ShowTick choose which one is visible.
        var dotPanel = new Panel();
        dot.Child = dotPanel;

        var number = new TextBlock();
        number.Bind(TextBlock.TextProperty, new Binding("Number"));
        number.Bind(Visual.IsVisibleProperty, new Binding("ShowNumber"));
        dotPanel.Children.Add(number);

        var check = new MaterialIcon
        {
            Kind = MaterialIconKind.Check,
            Width = 14,
            Height = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A dynamic resource lets the tick pick up a replaced OkBrush at runtime.
        check.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("OkBrush"));
        check.Bind(Visual.IsVisibleProperty, new Binding("ShowTick"));
        dotPanel.Children.Add(check);

        var text = new StackPanel
        {
            Margin = new Thickness(10, 3, 0, 0),
            Spacing = 1
        };
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var title = new TextBlock();
        title.Classes.Add("steptitle");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        text.Children.Add(title);

        var summary = new TextBlock();
        summary.Classes.Add("stepsummary");
        summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
        // An invisible summary takes no layout space, so steps without one stay compact.
        summary.Bind(Visual.IsVisibleProperty, new Binding("HasSummary"));
        text.Children.Add(summary);

        return button;
    }

    private static Control BuildChip()
    {
        var chip = new Button();
        chip.Classes.Add("chip");
        chip.Bind(ContentControl.ContentProperty, new Binding("Text"));
        chip.Bind(Button.CommandProperty, new Binding("PickCommand"));
        return chip;
    }

    #endregion
}
