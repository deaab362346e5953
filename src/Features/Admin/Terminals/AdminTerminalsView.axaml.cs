using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Admin.Terminals;

public partial class AdminTerminalsView : UserControl
{
    public AdminTerminalsView() => InitializeComponent();
}
