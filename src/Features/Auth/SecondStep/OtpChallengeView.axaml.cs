/*
 * Avalonia user control whose only code loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZalvoVo.Desktop.Features.Auth.SecondStep;

public partial class OtpChallengeView : UserControl
{
    /// <summary>
    /// Without this call the control would show none of its markup.
    /// </summary>
    public OtpChallengeView() => InitializeComponent();
}
