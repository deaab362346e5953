using Avalonia.Controls;

namespace ZalvoVo.Desktop.Setup.Steps.Identity;

public partial class ConfirmSettingStepView : UserControl
{
}
