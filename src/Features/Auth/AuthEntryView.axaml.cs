using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Auth;

/// <summary>The sign-in card's first step: email and password, or staff sign-in with Google.</summary>
public partial class AuthEntryView : UserControl
{
    public AuthEntryView() => InitializeComponent();
}
