/*
 * Gives the attendance view a parameterless constructor.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZalvoVo.Desktop.Features.Admin.Attendance;

public partial class AdminAttendanceView : UserControl
{
    public AdminAttendanceView()
    {
        // Loads the XAML markup and builds its controls.
        InitializeComponent();
    }
}
