/*
 * Code-behind for a setup step view that passes each new grid width to its view model.
 */
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Setup.Engine
{
    internal partial class DemoChoiceStepView : UserControl
    {
        public DemoChoiceStepView()
        {
            InitializeComponent();
            // If DataContext is not a DemoChoiceStepViewModel, the resize is ignored.
            Grid.SizeChanged += (_, e) =>
                (DataContext as DemoChoiceStepViewModel)?.FitTo(e.NewSize.Width);
        }
    }
}
