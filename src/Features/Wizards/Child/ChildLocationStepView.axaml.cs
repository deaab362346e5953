/*
 * Avalonia user control for a child wizard step, with behavior defined in markup.
 */
namespace ZalvoVo.Desktop.Features.Wizards.Child;

using Avalonia.Controls;

public partial class ChildLocationStepView : UserControl
{
    public ChildLocationStepView()
    {
        // Loads the paired markup; without this call the control stays empty.
        InitializeComponent();
    }
}
