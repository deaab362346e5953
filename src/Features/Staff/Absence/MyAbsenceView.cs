/*
 * Builds in code the item panels and templates for two selectable rows: kind buttons with an icon
 * and label, and text-only chip buttons. Each row wraps its items in a WrapPanel, and each item
 * becomes a button bound to the item's IsSelected, Select and Label.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.Staff.Absence;

public partial class MyAbsenceView : UserControl
{
    // -- Kind row ---------------------------------------------------------
    private static readonly FuncTemplate<Panel?> KindItemsPanel = new(() => new WrapPanel());

    /// <summary>
    /// Both template parameters are ignored, so bindings resolve against the DataContext of each
    /// generated button.
    /// </summary>
    private static readonly FuncDataTemplate<object> KindItemTemplate = new((_, _) =>
    {
        var kindButton = new Button { Classes = { "kind" } };
        // The "active" style class follows IsSelected, so the selected look comes from styles
        // rather than code.
        kindButton.BindClass("active", new Binding("IsSelected"), null!);
        kindButton.Bind(Button.CommandProperty, new Binding("Select"));

        var kindPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
        };

        var kindIcon = new MaterialIcon
        {
            Width = 18,
            Height = 18,
        };
        kindIcon.Bind(MaterialIcon.KindProperty, new Binding("Icon"));

        var kindText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        kindText.Classes.Add("body");
        kindText.Bind(TextBlock.TextProperty, new Binding("Label"));
        kindPanel.Children.Add(kindIcon);
        kindPanel.Children.Add(kindText);
        kindButton.Content = kindPanel;

        return kindButton;
    });

    // -- Chip row ---------------------------------------------------------
    private static readonly FuncTemplate<Panel?> ChipItemsPanel = new(() => new WrapPanel());

    private static readonly FuncDataTemplate<object> ChipItemTemplate = new((_, _) =>
    {
        var chipButton = new Button { Classes = { "chip" } };
        chipButton.BindClass("active", new Binding("IsSelected"), null!);
        chipButton.Bind(Button.CommandProperty, new Binding("Select"));

        // The label is the button's whole content, with no icon.
        chipButton.Bind(ContentControl.ContentProperty, new Binding("Label"));

        return chipButton;
    });
}
