namespace ZalvoVo.Desktop.Setup.Steps.Device;

/// <summary>
/// Text size (UI scale) with a live preview, a high-contrast toggle and a
/// reduce-motion toggle.
/// </summary>
public partial class AccessibilityStepView : Avalonia.Controls.UserControl {

    /// <summary>
    /// Sets no DataContext; bindings expect an inherited SetupViewModel.
    /// </summary>
    public AccessibilityStepView()
    {
        InitializeComponent();
    }
}
