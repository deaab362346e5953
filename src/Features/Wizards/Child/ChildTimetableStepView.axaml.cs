/*
 * Avalonia user control whose content comes entirely from its paired markup file.
 */
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Wizards.Child;

public partial class ChildTimetableStepView : UserControl
{
    /// <summary>
    /// InitializeComponent loads that markup; without it the control shows nothing.
    /// </summary>
    public ChildTimetableStepView() => InitializeComponent();
}
