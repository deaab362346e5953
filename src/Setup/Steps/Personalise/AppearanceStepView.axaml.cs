using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZalvoVo.Desktop.Setup.Steps.Personalise;

public partial class AppearanceStepView : UserControl
{
    public AppearanceStepView()
    {
        // Builds the layout in code (AppearanceStepView.Layout.cs).
        BuildLayout();
    }
}
