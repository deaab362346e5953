using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Children.AboutMe;

/// <summary>The About Me card of the child record.</summary>
public partial class AboutMeCardView : UserControl
{
    public AboutMeCardView() => InitializeComponent();
}
