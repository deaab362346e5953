/*
 * Builds the visual content of one tab slot for the person detail view: a centered title above two
 * toggle buttons. Every value comes from string-path bindings resolved against the slot's
 * DataContext, so the tree holds no state of its own. Each button's checked state writes back
 * two-way to its own flag, and its lightbulb icon is visible only while that same flag is true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Features.People.Detail;

/// <summary>
/// Conteúdo de uma tab do <see cref="PersonDetailView"/>: título e dois botões de alternância
/// ligados ao estado da tab.
/// </summary>
public partial class PersonDetailView : UserControl
{
    /// <summary>
    /// Static, and it creates a new control tree on each call, so every tab gets its own instance.
    /// </summary>
    private static Control BuildTabSlot()
    {
        // Both buttons bind IsEnabled to the same CanToggle flag, so they are enabled or disabled
        // together. The icon brush is a dynamic resource, so it follows later changes to the
        // OnTealBrush resource.
        return new StackPanel {
            Spacing = 8, Margin = new Thickness(4, 0, 4, 0),
            Children = {
                new TextBlock { Classes = { "section" }, [!TextBlock.TextProperty] = new Binding("Title"), HorizontalAlignment = HorizontalAlignment.Center, Height = Gap },

                new ToggleButton {
                    Classes = { "slot" },
                    [!ToggleButton.IsCheckedProperty] = new Binding("IsOpen", BindingMode.TwoWay),
                    [!IsEnabledProperty] = new Binding("CanToggle"),
                    [!ToolTip.TipProperty] = new Binding("CellTip"),
                    Content = new MaterialIcon {
                        Kind = MaterialIconKind.LightbulbOutline,
                        Width = 20, Height = 20,
                        [!IsVisibleProperty] = new Binding("IsOpen"),
                        [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("OnTealBrush"),
                    },
                },

                new ToggleButton {
                    Classes = { "slot" },
                    [!ToggleButton.IsCheckedProperty] = new Binding("ReservesSpace", BindingMode.TwoWay),
                    [!IsEnabledProperty] = new Binding("CanToggle"),
                    [!ToolTip.TipProperty] = new Binding("EmptyTip"),
                    Content = new MaterialIcon {
                        Kind = MaterialIconKind.LightbulbOutline,
                        Width = 20, Height = 20,
                        [!IsVisibleProperty] = new Binding("ReservesSpace"),
                        [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("OnTealBrush"),
                    },
                },
            },
        };
    }
}
