using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Auth;

/// <summary>The sign-in card's setup-code journey: code, then password, then done.</summary>
public partial class SetupCodeView : UserControl
{
    public SetupCodeView() => InitializeComponent();
}
