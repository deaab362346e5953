/*
 * Builds two code-only row controls for the staff wizard. One is a slot column with a centred
 * title over two toggle buttons. The other is a summary grid row pairing a label with a value. All
 * bindings give only a path, so they resolve against whatever DataContext the returned control
 * inherits. Each call returns a fresh control tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace ZalvoVo.Desktop.Features.Wizards.Staff;

public partial class AddStaffView : UserControl
{
    /// <summary>
    /// The title and both toggle buttons stack vertically, eight pixels apart.
    /// </summary>
    private static StackPanel CreateSlot()
    {
        var host = new StackPanel { Spacing = 8, Margin = new(3, 0, 3, 0) };

        host.Children.Add(new TextBlock
        {
            Classes = { "section" },
            [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Title"),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Height = 18
        });

        // The icon's visibility uses the same flag as IsChecked, so the icon shows only while the
        // button is checked and the button is empty otherwise.
        host.Children.Add(new ToggleButton
        {
            Classes    = { "slot" },
            [!ToggleButton.IsCheckedProperty] = new Avalonia.Data.Binding("IsForm1"),
            [!ToolTip.TipProperty] = new Avalonia.Data.Binding("Form1Tip"),
            Content    = new Material.Icons.Avalonia.MaterialIcon
            {
                Kind   = Material.Icons.MaterialIconKind.FileDocument,
                Width  = 20,
                Height = 20,
                [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("IsForm1")
            }
        });

        // Same pattern as the first button, but for the second form's flag and tooltip.
        host.Children.Add(new ToggleButton
        {
            Classes    = { "slot" },
            [!ToggleButton.IsCheckedProperty] = new Avalonia.Data.Binding("IsForm2"),
            [!ToolTip.TipProperty] = new Avalonia.Data.Binding("Form2Tip"),
            Content    = new Material.Icons.Avalonia.MaterialIcon
            {
                Kind   = Material.Icons.MaterialIconKind.FileDocument,
                Width  = 20,
                Height = 20,
                [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("IsForm2")
            }
        });

        return host;
    }

    private static Grid BuildSummary()
    {
        // The value sits in the star-sized second column, so it takes whatever width the 120-pixel
        // label column leaves.
        var valueText = new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "sumvalue" }, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Value")
        };
        // Adds "muted" while Muted is true and removes it when false.
        valueText.BindClass("muted", new Avalonia.Data.Binding("Muted"), null);

        return new Grid
        {
            Margin = new(0, 0, 0, 10),
            ColumnDefinitions = new ColumnDefinitions { new(new GridLength(120)), new(GridLength.Star) },
            Children =
            {
                new TextBlock
                {
                    // The label sets no Grid.Column, so it falls into column 0.
                    Classes = { "sumlabel" }, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Label")
                },
                valueText
            }
        };
    }
}
