/*
 * Avalonia user control that only loads its paired markup layout.
 */
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Setup.Engine;

internal partial class DemoDoorsStepView : UserControl
{
    /// <summary>
    /// Builds the control's contents from the AXAML file when constructed.
    /// </summary>
    public DemoDoorsStepView() => InitializeComponent();
}
