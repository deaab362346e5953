using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZalvoVo.Desktop.Setup.Steps.Personalise;

public partial class AppearanceStepView : UserControl
{
    public AppearanceStepView()
    {
        // Loads the paired AXAML layout; without this call the control stays empty.
        InitializeComponent();
    }
}
