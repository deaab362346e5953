using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Wizards.Terminal;

public partial class AddTerminalView : UserControl
{
    public AddTerminalView()
    {
        // Loads the XAML layout; without it the location list never appears.
        InitializeComponent();
    }
}
