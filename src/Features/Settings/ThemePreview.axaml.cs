using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace ZalvoVo.Desktop.Features.Settings;

/// <summary>
/// A small miniature of the ZalvoVo UI, drawn with the theme brushes it finds
/// through DynamicResource lookups.
/// </summary>
public partial class ThemePreview : UserControl
{
    public ThemePreview()
    {
        // Loads the markup; its brushes are dynamic, so theme switches repaint without rebuilding.
        InitializeComponent();
    }
}
