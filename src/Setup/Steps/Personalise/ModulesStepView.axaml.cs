/*
 * Code-behind for an Avalonia user control whose constructor only loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Setup.Steps.Personalise;

public partial class ModulesStepView : UserControl
{
    public ModulesStepView()
    {
        // Loads the markup, so named child controls exist only after this call.
        InitializeComponent();
    }
}
