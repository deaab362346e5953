using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Auth.SecondStep;

/// <summary>
/// The main body of the normal-mode MFA challenge. It holds the checking view, the check-failed
/// card and the sign-out confirmation, and centres each card inside the ScrollViewer.
/// </summary>
public partial class SecondStepHostView : UserControl
{
    public SecondStepHostView()
    {
        // Loads the paired XAML; without it the view shows nothing.
        InitializeComponent();
    }
}
