using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core.Localization;
using Material.Icons;
using Material.Icons.Avalonia;

namespace ZalvoVo.Desktop.Core.Security;

/// <summary>The "Screen Lock" settings page: verification method, auto-lock,
/// lock-now and the lock rules, with a preview of the unlock prompt.</summary>
public partial class ScreenLockPageView : UserControl
{
    // Below this width the settings and preview stack into a single column.
    private const double SideBySideMinWidth = 860;

    public ScreenLockPageView()
    {
        InitializeComponent();
        SizeChanged += (_, e) => Arrange(e.NewSize.Width);
    }

    private void Arrange(double width)
    {
        // If PreviewColumn is renamed in the XAML, this returns quietly and the layout stops
        // switching.
        if (this.FindControl<StackPanel>("PreviewColumn") is not { } previewColumn) return;
        // At exactly 860 the two columns stay side by side.
        var sideBySide = width >= SideBySideMinWidth;
        Grid.SetColumn(previewColumn, sideBySide ? 1 : 0);
        Grid.SetRow(previewColumn, sideBySide ? 0 : 1);
        // The 18-unit gap moves from the left to the top, so it stays between settings and
        // preview.
        previewColumn.Margin = sideBySide
            ? new Thickness(18, 0, 0, 0)
            : new Thickness(0, 18, 0, 0);
    }
}
