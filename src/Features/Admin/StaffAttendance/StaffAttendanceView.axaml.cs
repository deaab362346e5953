/*
 * Avalonia user control whose only code loads its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZalvoVo.Desktop.Features.Admin.StaffAttendance;

public partial class StaffAttendanceView : UserControl
{
    /// <summary>
    /// Populates this instance from its XAML.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
