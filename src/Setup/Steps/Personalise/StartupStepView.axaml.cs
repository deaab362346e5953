/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Setup.Steps.Personalise;

public partial class StartupStepView : UserControl
{
    public StartupStepView()
    {
        InitializeComponent();
    }
}
