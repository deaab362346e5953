using Avalonia.Controls;

namespace ZalvoVo.Desktop.Setup.Steps.Personalise;

/// <summary>
/// "Who sees what" — the privacy facts, the lock and one acknowledgement
/// tick. Code-behind only initialises components.
/// </summary>
public partial class PrivacyStepView : UserControl
{
    public PrivacyStepView()
    {
        // Builds the markup's controls; its bindings expect a PrivacyStepViewModel DataContext.
        InitializeComponent();
    }
}
