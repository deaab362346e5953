/*
 * Builds in code the filter chip strip for a panic history view: a horizontal panel to hold the
 * chips, and a button template that takes its command, label, count and active styling from
 * bindings on each chip's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace ZalvoVo.Desktop.Features.Panic;

public partial class PanicHistoryView : UserControl
{
    private const double NarrowBelow = 860;

    /// <summary>
    /// A StackPanel keeps every chip on one row and does not wrap them.
    /// </summary>
    private static Panel BuildChipsPanel() => new StackPanel { Orientation = Orientation.Horizontal };

    /// <summary>A filter chip: its label and count; the active one is marked.</summary>
    private static Control BuildChipTemplate()
    {
        var chip = new Button
        {
            Classes = { "chip" },
            [!Button.CommandProperty] = new Binding("SelectCommand"),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new TextBlock { [!TextBlock.TextProperty] = new Binding("Label") },
                    new TextBlock { Classes = { "count" }, [!TextBlock.TextProperty] = new Binding("Count") },
                },
            },
        };
        // Adds the "active" style class while IsActive is true and removes it when IsActive turns
        // false.
        chip.BindClass("active", new Binding("IsActive"), null!);
        return chip;
    }
}
