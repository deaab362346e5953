/*
 * Code-behind for the appearance setup view; the constructor loads its markup.
 */
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Setup.Steps.Personalise;

public partial class AppearanceStepView : UserControl
{
    public AppearanceStepView() => InitializeComponent();
}
