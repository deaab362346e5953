/*
 * Supplies static cell templates for a weekday attendance grid: Monday, Thursday and Friday cells
 * come from CreateDayCell, while Tuesday and Wednesday cells are delegated to DayCellTemplates.
 * Each template builds a fresh control per cell, and its bindings read that cell's row item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;

namespace ZalvoVo.Desktop.Features.Admin.StaffAttendance;

public partial class StaffAttendanceView : UserControl
{
    public StaffAttendanceView()
    {
        // Loads the view's XAML markup into this instance when it is constructed.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// The lambda ignores both arguments, so the row item reaches the cell only through DataContext
    /// bindings, never through the factory.
    /// </summary>
    public static FuncDataTemplate<object> MondayCellTemplate { get; } =
        new((_, _) => CreateDayCell("Mon"));

    public static FuncDataTemplate<object> TuesdayCellTemplate { get; } =
        new((_, _) => DayCellTemplates.BuildTuesdayCell());

    public static FuncDataTemplate<object> WednesdayCellTemplate { get; } =
        new((_, _) => DayCellTemplates.BuildWednesdayCell());

    public static FuncDataTemplate<object> ThursdayCellTemplate { get; } =
        new((_, _) => CreateDayCell("Thu"));

    public static FuncDataTemplate<object> FridayCellTemplate { get; } =
        new((_, _) => CreateDayCell("Fri"));

    /// <summary>
    /// Bindings resolve against the cell's DataContext, so each row item needs a property named
    /// after the day, exposing Tip, IsLate, In, Out and HasOut.
    /// </summary>
    private static Control CreateDayCell(string day)
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(10, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Bind(ToolTip.TipProperty, new Binding($"{day}.Tip"));

        var inText = new TextBlock();
        panel.Children.Add(inText);
        inText.Classes.Add("wk");
        // Adds the "late" style class to the In line while IsLate is true and removes it
        // otherwise.
        inText.BindClass("late", new Binding($"{day}.IsLate"), null);
        inText.Bind(TextBlock.TextProperty, new Binding($"{day}.In"));

        var outText = new TextBlock();
        panel.Children.Add(outText);
        outText.Classes.Add("wk");
        outText.Classes.Add("out");
        outText.Bind(TextBlock.TextProperty, new Binding($"{day}.Out"));
        // Hides the Out line when HasOut is false, leaving only the In time visible.
        outText.Bind(Visual.IsVisibleProperty, new Binding($"{day}.HasOut"));

        return panel;
    }
}
