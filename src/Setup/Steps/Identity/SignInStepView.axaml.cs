using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZalvoVo.Desktop.Setup.Steps.Identity;

/// <summary>
/// The setup account step: a silent launch gate, then the cloud sign-in panel,
/// a confirmation once the account is connected, or an offline card with a
/// retry.
/// </summary>
public partial class SignInStepView : UserControl
{
    public SignInStepView()
    {
        // Loads the XAML layout; the panels and their bindings exist only after this call.
        InitializeComponent();
    }
}
