/*
 * Builds the view's controls when it is created without arguments.
 */
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Hr.Absence;

public partial class HrAbsenceView : UserControl
{
    public HrAbsenceView()
    {
        // Loads the controls declared in the view's XAML.
        InitializeComponent();
    }
}
