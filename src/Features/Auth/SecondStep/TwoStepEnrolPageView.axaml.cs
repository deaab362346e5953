/*
 * Code-behind that only loads the enrolment page's markup-defined layout.
 */
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Auth.SecondStep;

public partial class TwoStepEnrolPageView : UserControl
{
    public TwoStepEnrolPageView() => InitializeComponent();
}
