/*
 * Avalonia user control whose constructor builds its content from the paired XAML markup.
 */
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Wizards.Terminal
{
    public partial class AddTerminalView : UserControl
    {
        public AddTerminalView() { InitializeComponent(); }
    }
}
