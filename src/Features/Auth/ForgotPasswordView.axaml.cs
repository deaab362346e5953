using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Auth;

/// <summary>The sign-in card's password reset: email, code, new password, done.</summary>
public partial class ForgotPasswordView : UserControl
{
    public ForgotPasswordView() => InitializeComponent();
}
