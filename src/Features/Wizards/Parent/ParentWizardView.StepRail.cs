/*
 * Builds, in code, the look of each step in the parent wizard's step rail: a button holding a
 * round dot (number or check mark) and a title, then a connector line. Every part is driven by
 * bindings to the step item's properties. The item template and a wrap-panel template are kept as
 * static fields. The constructor loads the markup and then calls Wire.
 */
namespace ZalvoVo.Desktop.Features.Wizards.Parent;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Material.Icons;
using Material.Icons.Avalonia;

public partial class ParentWizardView : UserControl
{
    /// <summary>
    /// The template ignores its data argument. Bindings resolve against each item's DataContext, so
    /// any item exposing IsCurrent, GoCommand, IsReachable, IsDone, Number, ShowNumber, ShowCheck,
    /// Title and IsLast works here.
    /// </summary>
    private static readonly IDataTemplate StepRailItemTemplate =
        new FuncDataTemplate<object>((_, _) => BuildStepRailItem());

    private static readonly ITemplate<Panel> StepRailPanelTemplate =
        new FuncTemplate<Panel>(() => new WrapPanel());

    public ParentWizardView()
    {
        InitializeComponent();
        // Wire is called only after InitializeComponent has loaded the markup.
        Wire();
    }

    private static Control BuildStepRailItem()
    {
        var root = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };

        var stepButton = new Button
        {
            Padding = new Thickness(8, 6, 8, 6)
        };
        stepButton.Classes.Add("pw-rail");
        stepButton.BindClass("current", new Binding("IsCurrent"), null);
        stepButton.Bind(Button.CommandProperty, new Binding("GoCommand"));
        // When IsReachable is false the button is disabled, so GoCommand cannot be invoked for
        // that step.
        stepButton.Bind(InputElement.IsEnabledProperty, new Binding("IsReachable"));

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };

        var dot = new Border
        {
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(12)
        };
        dot.Classes.Add("pw-dot");
        dot.BindClass("done", new Binding("IsDone"), null);
        dot.BindClass("current", new Binding("IsCurrent"), null);

        // A plain Panel overlays the number and the check in the same cell; ShowNumber and
        // ShowCheck decide which one is visible.
        var dotContent = new Panel();

        var number = new TextBlock();
        number.Bind(TextBlock.TextProperty, new Binding("Number"));
        number.Bind(Visual.IsVisibleProperty, new Binding("ShowNumber"));
        dotContent.Children.Add(number);

        var check = new MaterialIcon
        {
            Kind = MaterialIconKind.Check
        };
        check.Bind(Visual.IsVisibleProperty, new Binding("ShowCheck"));
        dotContent.Children.Add(check);

        dot.Child = dotContent;
        content.Children.Add(dot);

        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Classes.Add("pw-railtitle");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        content.Children.Add(title);

        stepButton.Content = content;
        root.Children.Add(stepButton);

        var line = new Border();
        line.Classes.Add("pw-hline");
        line.BindClass("done", new Binding("IsDone"), null);
        // The leading "!" negates IsLast, so the final step draws no trailing connector line.
        line.Bind(Visual.IsVisibleProperty, new Binding("!IsLast"));
        root.Children.Add(line);

        return root;
    }
}
