using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Wizards.External;

public partial class AddExternalView : UserControl
{
    /// <summary>
    /// Loads the markup, then hooks the rail and row builders, the view model's focus requests
    /// and the view-side inputs (<see cref="Wire"/>).
    /// </summary>
    public AddExternalView()
    {
        InitializeComponent();
        Wire();
    }
}
