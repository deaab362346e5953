/*
 * Builds the terminal wizard view with a transparent background, then loads its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZalvoVo.Desktop.Features.Wizards.Terminal;

public partial class AddTerminalView : UserControl
{
    public AddTerminalView()
    {
        // Transparent rather than null keeps empty areas hit-testable; the XAML loaded next may
        // replace it.
        Background = global::Avalonia.Media.Brushes.Transparent;
        AvaloniaXamlLoader.Load(this);
    }
}
