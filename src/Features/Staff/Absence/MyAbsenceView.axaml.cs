using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalvoVo.Desktop.Core.Services;

namespace ZalvoVo.Desktop.Features.Staff.Absence;

public partial class MyAbsenceView : UserControl
{
    public MyAbsenceView()
    {
        // Builds the XAML-defined controls; named controls stay null until this runs.
        InitializeComponent();
    }
}
