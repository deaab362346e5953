using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Admin.SignInDomains;

public partial class SignInDomainsView : UserControl
{
    public SignInDomainsView() => InitializeComponent();
}
