/*
 * Builds a rounded status chip whose background and label text follow the StatusBrush and
 * StatusText properties of the view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ZalvoVo.Desktop.Core.Hardware;
using ZalvoVo.Desktop.Core.Hardware.Reporting;
using Material.Icons;

namespace ZalvoVo.Desktop.Features.ParentHome;

public partial class ParentHomePageView : UserControl
{
    private static Control BuildStatusChip()
    {
        var chip = new Border();
        chip.Classes.Add("chip");
        // These bindings name no source, so they resolve against the DataContext the chip inherits
        // once it is added to the view's tree.
        chip.Bind(Border.BackgroundProperty, new Binding("StatusBrush"));

        var label = new TextBlock
        {
            FontSize = 12d,
            FontWeight = FontWeight.SemiBold
        };
        label.Classes.Add("ink");
        label.Bind(TextBlock.TextProperty, new Binding("StatusText"));

        chip.Child = label;
        return chip;
    }
}
