/*
 * Builds one day's marker as a vertical stack: a small label over a fixed-size dot area. Every
 * value comes from bindings against the marker's DataContext, so each call returns a fresh,
 * unshared control that a list can reuse for every day item. The label shows DayLabel, and three
 * overlaid ellipses each appear only when their own flag is true.
 */
namespace ZalvoVo.Desktop.Features.ParentHome;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
public partial class ParentHomePageView : UserControl
{
    private static Control BuildDayMarker()
    {
        var column = new StackPanel();
        column.Spacing = 4;
        column.HorizontalAlignment = HorizontalAlignment.Center;

        var label = new TextBlock();
        column.Children.Add(label);
        label.Classes.Add("sub");
        // The "today" class is added or removed as IsToday changes, so styles can highlight the
        // current day.
        label.BindClass("today", new Binding("IsToday"), null);
        label.FontSize = 10;
        label.FontWeight = FontWeight.SemiBold;
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.Bind(TextBlock.TextProperty, new Binding("DayLabel"));

        // The fixed 8×8 host keeps each column the same height even when every dot is hidden,
        // because a Panel layers its children in the same space.
        var dotHost = new Panel();
        column.Children.Add(dotHost);
        dotHost.Width = 8;
        dotHost.Height = 8;
        dotHost.HorizontalAlignment = HorizontalAlignment.Center;

        var filledDot = new Ellipse();
        dotHost.Children.Add(filledDot);
        filledDot.Width = 7;
        filledDot.Height = 7;
        filledDot.Bind(Shape.FillProperty, new Binding("DotBrush"));
        filledDot.Bind(Visual.IsVisibleProperty, new Binding("HasFilledDot"));

        var outlineDot = new Ellipse();
        dotHost.Children.Add(outlineDot);
        outlineDot.Width = 7;
        outlineDot.Height = 7;
        outlineDot.Bind(Shape.StrokeProperty, new Binding("DotOutlineBrush"));
        outlineDot.StrokeThickness = 1;
        outlineDot.Bind(Visual.IsVisibleProperty, new Binding("HasOutlineDot"));

        // Uses the same DotBrush as the filled dot, so only the visibility flags and the size tell
        // the two apart.
        var smallDot = new Ellipse();
        dotHost.Children.Add(smallDot);
        smallDot.Width = 5;
        smallDot.Height = 5;
        smallDot.Bind(Shape.FillProperty, new Binding("DotBrush"));
        smallDot.Bind(Visual.IsVisibleProperty, new Binding("HasSmallDot"));

        return column;
    }
}
