using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Wizards.External;

public partial class AddExternalView : UserControl
{
    /// <summary>
    /// Loads the markup, which declares only template resources and no visible content.
    /// </summary>
    public AddExternalView() => InitializeComponent();
}
