/*
 * Avalonia user control whose constructor builds its content from the paired XAML markup.
 */
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Setup.Steps.Personalise;

public partial class SummaryStepView : UserControl
{
    public SummaryStepView()
    {
        InitializeComponent();
    }
}
