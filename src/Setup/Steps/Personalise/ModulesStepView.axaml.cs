using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Services;
using ZalvoVo.Desktop.Services.Ioa;

namespace ZalvoVo.Desktop.Setup.Steps.Personalise;

public partial class ModulesStepView : UserControl
{
    public ModulesStepView()
    {
        // Loads the AXAML; its compiled bindings expect a ModulesStepViewModel DataContext.
        InitializeComponent();
    }
}
