using Avalonia.Controls;

namespace ZalvoVo.Desktop.Views.Shell;

/// <summary>
/// Code-behind for the centered "can't reach Eltador" card.
/// Required because Avalonia uses partial classes -- the XAML defines the visual tree, this half
/// wires it.
/// </summary>
public partial class OfflineView : UserControl
{
    /// <summary>
    /// Loads the compiled XAML tree; without it the control stays empty.
    /// </summary>
    public OfflineView()
    {
        InitializeComponent();
    }
}
