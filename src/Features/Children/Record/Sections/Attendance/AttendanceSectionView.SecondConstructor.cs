/*
 * Gives the attendance section control a parameterless constructor that builds its markup-defined
 * content.
 */
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Attendance;

public partial class AttendanceSectionView : UserControl
{
    public AttendanceSectionView() => InitializeComponent();
}
