using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ZalvoVo.Desktop.Setup.AppConfig;
using ZalvoVo.Desktop.UI.Services;

namespace ZalvoVo.Desktop.Setup.Steps.Device;

public partial class RegionStepView : UserControl
{
    /// <summary>
    /// Accepts any item type; Label is looked up by name on each item at runtime.
    /// </summary>
    private static readonly IDataTemplate WeekdayHeaderTemplate = new FuncDataTemplate<object>((_, _) =>
        new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Label"),
            FontSize = 13.5
        });

    private static readonly ITemplate<Panel?> SingleRowPanelTemplate = new FuncTemplate<Panel?>(() =>
    {
        var grid = new UniformGrid();
        // Template priority lets styles or local values override Rows; one row keeps every header
        // on a single line in equal-width columns.
        grid.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
        return grid;
    });

    private static readonly IDataTemplate DayCellTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var border = new Border();
        border.Classes.Add("day");
        // These classes follow IsToday and IsWeekend, so styles can target day.today and
        // day.weekend.
        border.BindClass("today", new Binding("IsToday"), null);
        border.BindClass("weekend", new Binding("IsWeekend"), null);
        border.Child = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("DayNumberText")
        };
        return border;
    });
}
