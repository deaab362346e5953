/*
 * Builds the Tuesday and Wednesday cells of the staff attendance grid as Avalonia stack panels
 * created in code. Each cell binds to a sub-object of its data context named by the day prefix, so
 * "Tue" yields paths such as Tue.In and Tue.IsLate.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace ZalvoVo.Desktop.Features.Admin.StaffAttendance
{
    public partial class StaffAttendanceView : UserControl
    {
        private static class DayCellTemplates
        {
            public static Control BuildTuesdayCell() => BuildDayCell("Tue");

            public static Control BuildWednesdayCell() => BuildDayCell("Wed");

            // Check-in time (flagged late) above the check-out time, which shows only when present.
            private static Control BuildDayCell(string day)
            {
                var panel = new StackPanel
                {
                    Margin = new Thickness(10, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The paths are relative to the panel's data context, so the row object must
                // expose a member named exactly like the day argument.
                panel.Bind(ToolTip.TipProperty, new Binding($"{day}.Tip"));

                var inText = new TextBlock();
                panel.Children.Add(inText);
                inText.Classes.Add("wk");
                // Adds the "late" class while IsLate is true and removes it otherwise.
                inText.BindClass("late", new Binding($"{day}.IsLate"), null);
                inText.Bind(TextBlock.TextProperty, new Binding($"{day}.In"));

                var outText = new TextBlock();
                panel.Children.Add(outText);
                outText.Classes.Add("wk");
                outText.Classes.Add("out");
                outText.Bind(TextBlock.TextProperty, new Binding($"{day}.Out"));
                // Hides the whole check-out line when HasOut is false.
                outText.Bind(Visual.IsVisibleProperty, new Binding($"{day}.HasOut"));

                return panel;
            }
        }
    }
}
